/*
 * The rules the reset (Cleanup) rests on, through its action classes in this process (the test host's
 * own home and registry, test.runsettings): which shortcuts are left over from self-service, which
 * settings of a client installed for the user stay, and which file types go.
 */
using System;
using System.IO;
using System.Linq;
using Cleanup;
using Dazzle;
using Dazzle.Install;
using Microsoft.Win32;
using Xunit;

namespace Tests.Cleanup
{
    public sealed class CleanupRuleTests
    {
        [Fact]
        public void LeftoverShortcutsAreThoseStartingSelfServiceAStubOrTheOldAgentOthersStay()
        {
            // The shortcuts go into a "Reset" folder on the desktop, and only that folder is
            // listed afterwards. Other shortcuts on the desktop do not change the result. The
            // folder is deleted first, so nothing from a previous run remains.
            string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Reset");
            if (Directory.Exists(desktop))
            {
                Directory.Delete(desktop, true);
            }
            // Each of the five shortcuts is matched by a different field. Launch.lnk has a
            // self-service target with "-launch" arguments, Stub.lnk targets the common stub
            // folder, Icon.lnk has only an icon from the store folder and no target, and Agent.lnk
            // targets the old agent. Apps.lnk also targets self-service, but with other arguments.
            new ShellLink { TargetPath = "/opt/client/SelfService.exe", Arguments = "-launch -s w -ica A" }.Save(Path.Combine(desktop, "Launch.lnk"));
            new ShellLink { TargetPath = Path.Combine(Config.CommonStubDirectory, "A.exe") }.Save(Path.Combine(desktop, "Stub.lnk"));
            new ShellLink { IconLocation = Path.Combine(Config.AnthemStoreDirectory, "w@@A.ico") }.Save(Path.Combine(desktop, "Icon.lnk"));
            new ShellLink { TargetPath = @"C:\Program Files\Obrotro\ICA Client\pnagent.exe" }.Save(Path.Combine(desktop, "Agent.lnk"));
            new ShellLink { TargetPath = "/opt/client/SelfService.exe", Arguments = "-showMyApps" }.Save(Path.Combine(desktop, "Apps.lnk"));

            // The first four shortcuts are expected to go and Apps.lnk to stay. So a self-service
            // target alone does not make a shortcut a leftover; its arguments also count.
            SSPActions.RemoveSSPApps_Dirty();

            Assert.Equal(new[] { Path.Combine(desktop, "Apps.lnk") }, Directory.GetFiles(desktop));
        }

        [Fact]
        public void SettingsOfAClientInstalledForTheUserKeepTheInstallsOwn()
        {
            // The whole settings tree is removed first. The second argument is false, so a missing
            // tree raises no error. The test then starts from only the keys it creates.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Obrotro", false);
            // This uninstall entry under the current user stands for a client installed for this
            // user. With it present, the clean is expected to keep some of the install's own
            // values.
            Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObrotroOnlinePluginPackWeb").SetValue("DisplayName", "Receiver");
            RegistryKey dazzle = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Dazzle");
            // Of these three values only InstallDir is expected to survive. The other two go even
            // with the client installed for the user.
            foreach (string name in new[] { "InstallDir", "FirstRunInstallDate", "FTAShortcut" })
            {
                dazzle.SetValue(name, "1");
            }
            dazzle.CreateSubKey(@"Sites\w").SetValue("Name", "W");
            RegistryKey receiver = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Receiver");
            receiver.SetValue("EnableX1FTU", 1);
            receiver.SetValue("InstallVersion", "1");
            // The subkeys Sites\w and SR are expected to be gone afterwards. This holds just as
            // much for the values EnableX1FTU under one key and InstallVersion kept under the
            // other.
            receiver.CreateSubKey("SR").SetValue("Store", "w");

            // Both classes run before any check. The assertions therefore show only the combined
            // effect, not which call cleaned which key.
            SSPActions.CleanUserConfig();
            ReceiverCoreActions.CleanUserConfig();

            Assert.Equal(new[] { "InstallDir" }, Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Dazzle").GetValueNames());
            Assert.Empty(Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Dazzle").GetSubKeyNames());
            Assert.Equal(new[] { "InstallVersion" }, Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Receiver").GetValueNames());
            Assert.Empty(Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Receiver").GetSubKeyNames());
            // The uninstall entry lies outside the tree that the test deletes at its start, so it
            // is removed here.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObrotroOnlinePluginPackWeb");
        }

        [Fact]
        public void DefaultFileTypeAssociationGoesAndAnotherProgramOfTheTypeStays()
        {
            // Software\Classes is cleared, so the file-type tree holds only what the next three
            // lines write.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes", false);
            // Two registrations are written for ".pdf": one adds the program id Viewer.pdf, the
            // other makes /opt/reader the default. The DazzleFTAChoice value is then set by hand
            // on the extension key.
            Env.InstallUtils.CreateFileTypeAssociation(".pdf", "Viewer.pdf", "viewer \"%1\"", true);
            Env.InstallUtils.CreateDefaultFileTypeAssociation(".pdf", "/opt/reader");
            Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf", true).SetValue("DazzleFTAChoice", "1");

            SSPActions.CleanDefaultFTA();

            RegistryKey pdf = Registry.CurrentUser.OpenSubKey(@"Software\Classes\.pdf");
            // After the clean, ".pdf" keeps only its default value, and that value points back at
            // Viewer.pdf. Viewer.pdf also stays under OpenWithProgIds.
            Assert.Equal(new[] { "" }, pdf.GetValueNames());
            Assert.Equal("Viewer.pdf", pdf.GetValue(""));
            Assert.Equal(new[] { "Viewer.pdf" }, pdf.OpenSubKey("OpenWithProgIds").GetValueNames());
            // The subkey names are sorted because GetSubKeyNames gives no fixed order. Exactly two
            // keys may remain, so nothing written for the default program survives.
            Assert.Equal(new[] { ".pdf", "viewer.pdf" }, Registry.CurrentUser.OpenSubKey(@"Software\Classes").GetSubKeyNames().OrderBy(k => k));
        }
    }
}
