/*
 * The rules the installs rest on: the launch string's form, the shortcuts' folders and names from
 * the store's settings and an uninstall that finds nothing to remove.
 */
using System;
using System.IO;
using Dazzle;
using Dazzle.Install;
using Dazzle.Model;
using Dazzle.ResourceProvider;
using DummyProvider;
using Microsoft.Win32;
using Xunit;

namespace Tests.Install
{
    public class InstallRuleTests
    {
        private static InstallerJob Job(string rid, params string[] clientTypes)
        {
            string id = ResourceUtils.IdWithinProviderFromRID(rid);
            return new InstallerJob { CtxId = rid, ProgramName = id, IDForICALaunch = id, IDForRadeLaunch = id, ClientTypes = ClientTypes.Parse(string.Join(",", clientTypes)) };
        }

        [Fact]
        public void LaunchStringNamesTheStoreALaunchForEachKnownClientTypeInOrderAndTheResource()
        {
            // The android type adds nothing to the string, and offline streaming sets
            // preferOffline. The store id "s" in "-s s" comes from the rid's prefix.
            InstallerJob job = Job("s@@Paint", "radeOffline", "ica30", "application/android");
            bool preferOffline = false;
            Assert.True(XenAppInstaller.ConfigureTemplate(job, ref preferOffline));
            Assert.True(preferOffline);
            Assert.Equal("-s s -offlinerade s@@Paint -ica Paint -ObrotroID s@@Paint", Utils.ToArgList(job.LauncherProgramArgs));

            // preferOffline is still true from the case above and must come back false, so
            // ConfigureTemplate sets it both ways rather than only raising it. The content address
            // holds a space, so its argument is quoted.
            job = Job("s@@Doc", "radeOnline", "content");
            job.ContentAddress = "http://h/a b.pdf";
            Assert.True(XenAppInstaller.ConfigureTemplate(job, ref preferOffline));
            Assert.False(preferOffline);
            Assert.Equal("-s s -onlinerade Doc -content \"http://h/a b.pdf\" -ObrotroID s@@Doc", Utils.ToArgList(job.LauncherProgramArgs));
            // ContentInstaller builds the arguments afresh: the -onlinerade part that the template
            // call above put in is gone.
            Assert.True(ContentInstaller.ConfigureTemplate(job));
            Assert.Equal("-s s -content \"http://h/a b.pdf\" -ObrotroID s@@Doc", Utils.ToArgList(job.LauncherProgramArgs));

            job = Job("s@@Calc", "ica30");
            XenAppInstaller.ConfigureTemplate(job, ref preferOffline);
            Assert.Equal(XenAppInstaller.GetIcaLaunchString("s@@Calc", "Calc"), Utils.ToArgList(job.LauncherProgramArgs));
            // A job whose only client type is android gets false, since no known client type is
            // left to build a launch string from.
            Assert.False(XenAppInstaller.ConfigureTemplate(Job("s@@Maps", "application/android"), ref preferOffline));
        }

        [Fact]
        public void ShortcutFoldersAndNamesFollowTheStoresSettings()
        {
            IProvider store;
            // The sites key is open only while the store is created; later settings are read
            // through the key path passed to ReInit.
            using (RegistryKey sites = Registry.CurrentUser.CreateSubKey(@"Software\Tests\InstallSites"))
            {
                store = TestProviderFactory.Static.Create(null, sites, "Paths", "test:", "false");
            }
            LocalResource editor = new LocalResource(store, "paths@@editor", SubscriptionState.Unsubscribed, "Editor: 2", null, null, null, null, null, false, false, "Tools");
            editor.PublishedCategories.Add("Writing");
            // Replaces the store's Properties key with the given name/value pairs and reloads
            // them. Deleting first keeps a setting from one step from leaking into the next. Pairs
            // are read two at a time, so an odd count throws IndexOutOfRangeException.
            Action<object[]> settings = values =>
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Tests\InstallSites\paths\Properties", false);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Tests\InstallSites\paths\Properties"))
                {
                    for (int i = 0; i < values.Length; i += 2)
                    {
                        key.SetValue((string)values[i], values[i + 1]);
                    }
                }
                store.Settings.ReInit(@"Software\Tests\InstallSites\paths\Properties");
            };

            // With only StartMenuDir set, the menu path is that folder plus the resource's own
            // folder "Tools", and the desktop gets "Tools" alone. The colon is dropped from the
            // title, so "Editor: 2" becomes "Editor 2".
            settings(new object[] { "StartMenuDir", "Work" });
            Assert.Equal(Path.Combine("Work", "Tools"), ResourceUtils.RelativePathUnderProgramsMenu(editor));
            Assert.Equal("Tools", ResourceUtils.RelativePathUnderDesktop(editor));
            Assert.Equal("Editor 2", ResourceUtils.ShortcutName(editor, store.Settings.StartMenuNameFormatString));

            // UseCategoryAsStartMenuPath swaps the folder for the published category "Writing" on
            // both the menu and the desktop, and the desktop name format wraps the cleaned title.
            settings(new object[] { "StartMenuDir", "Work", "UseCategoryAsStartMenuPath", "true", "DesktopNameFormatString", "{0} (Work)" });
            Assert.Equal(Path.Combine("Work", "Writing"), ResourceUtils.RelativePathUnderProgramsMenu(editor));
            Assert.Equal("Writing", ResourceUtils.RelativePathUnderDesktop(editor));
            Assert.Equal("Editor 2 (Work)", ResourceUtils.ShortcutName(editor, store.Settings.DesktopNameFormatString));

            // With separate paths, the desktop uses DesktopRoot alone and ignores the start menu's
            // category setting. Only UseCategoryAsDesktopPath, below, appends "Writing" to it.
            settings(new object[] { "UseCategoryAsStartMenuPath", "true", "UseDifferentPathsforStartmenuAndDesktop", "true", "DesktopRoot", "Apps" });
            Assert.Equal("Apps", ResourceUtils.RelativePathUnderDesktop(editor));
            settings(new object[] { "UseDifferentPathsforStartmenuAndDesktop", "true", "UseCategoryAsDesktopPath", "true", "DesktopRoot", "Apps" });
            Assert.Equal(Path.Combine("Apps", "Writing"), ResourceUtils.RelativePathUnderDesktop(editor));
        }

        [Fact]
        public void UninstallFindsNothingWhereNoInstallWasDone()
        {
            // For a resource with no store that was never installed, Uninstall returns false
            // rather than throwing.
            Assert.False(InstallAPI.Uninstall(new LocalResource(null, "u@@A", SubscriptionState.Unsubscribed, "A", null, null, null, null, null, false, false, null)));
        }
    }
}
