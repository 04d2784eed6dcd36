/*
 * Subscribing and unsubscribing (Dazzle.Install behind the resources' Install) through the start,
 * SelfService.exe -subscribe/-unsubscribe, against the stand-in PNAgent server with this file's
 * data: one test per job. The session engine and the content are copies of the recording stand-in.
 */
using System;
using System.IO;
using System.Linq;
using Dazzle;
using Dazzle.Install;
using Tests.Launcher;
using Tests.PNAgent;
using Xunit;

namespace Tests.Install
{
    /// <summary>
    /// xUnit makes a new instance for each test. Each test therefore gets its own folder, data and
    /// run, and the store is added afresh every time.
    /// </summary>
    public sealed class InstallJobTests : IDisposable
    {
        /// <summary>
        /// These are the answers to the logon prompts, user name and then password, one per line.
        /// </summary>
        private const string Alice = "alice\nwonderland\n";
        /// <summary>
        /// This is the uninstall entry of Notepad. Its key is the resource id that joins the store
        /// key "w" and the application name with "@@".
        /// </summary>
        private const string Entry = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\w@@Notepad";
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string data;
        private readonly PNAgentRun run;

        public InstallJobTests()
        {
            Directory.CreateDirectory(folder);
            // The data names the icon notepad.png, so the file is copied into the data's folder
            // from beside the test assembly.
            string bin = Path.GetDirectoryName(typeof(InstallJobTests).Assembly.Location);
            File.Copy(Path.Combine(bin, "notepad.png"), Path.Combine(folder, "notepad.png"));
            data = Path.Combine(folder, "data.xml");
            WriteData("Notepad");
            run = new PNAgentRun(data);
            LaunchJobTests.Record(Path.Combine(run.Home, "bin", "wfica"));
            LaunchJobTests.Record(Path.Combine(folder, "open-content"));
            run.SetRegistryValues("CurrentUser", @"Software\Obrotro\Dazzle", "ObrotroICAPath", Path.Combine(run.Home, "bin", "wfica"),
                "EnableFTA", 1, "PublishUnsafeContent", 1);
            // The store is added once, before any test command, so each test starts with store "w"
            // known and nothing subscribed.
            run.SelfService(0, "", "-add", "W", run.Url);
        }

        /// <summary>
        /// The data file is rewritten in place with a new title. The refresh test can then change
        /// the application on the server between two runs.
        /// </summary>
        private void WriteData(string notepadTitle)
        {
            File.WriteAllText(data, "<PNAgentServer><Config logonMethod=\"prompt\" startMenuDisplay=\"true\" startMenuRootFolder=\"Work\" desktopDisplay=\"false\"/>"
                + "<Users><User name=\"alice\" password=\"wonderland\"/></Users><Hosts><Host id=\"srv1\" address=\"127.0.0.1:1494\"/></Hosts><Applications>"
                + "<Application name=\"Notepad\" title=\"" + notepadTitle + "\" clientTypes=\"ica30\" host=\"srv1\" icon=\"notepad.png\" iconForm=\"raw\""
                + " appInStartmenu=\"true\" startMenuFolder=\"Tools\" appOnDesktop=\"true\">"
                + "<FileType name=\"txtfile\" description=\"Text\" parameters=\"&quot;%1&quot;\" extensions=\".txt\"/></Application>"
                + "<Application name=\"Calc\" title=\"Calculator\" description=\"Sums KEYWORDS:mandatory\" clientTypes=\"ica30\" host=\"srv1\"/>"
                + "<Application name=\"Handbook\" title=\"Handbook\" type=\"content\" clientTypes=\"content\" contentAddress=\"" + Path.Combine(folder, "open-content") + "\"/>"
                + "</Applications></PNAgentServer>");
        }

        private string StartMenu(params string[] path)
        {
            // Path.Combine of no parts gives an empty string, so StartMenu() with no arguments
            // stands for the Programs folder itself.
            return run.HomeFile(".config", "Microsoft", "Windows", "Start Menu", "Programs", Path.Combine(path));
        }

        /// <summary>Lists the store "w", then runs the commands; returns the output lines.</summary>
        private string[] Run(int expectedExitCode, params string[] commands)
        {
            // Every call lists store "w" before its own commands, with the credentials piped in
            // for the logon prompt.
            return run.SelfService(expectedExitCode, Alice, new[] { "-list" }.Concat(commands).ToArray());
        }

        /// <summary>Runs the launch that shortcut starts, and returns what the stand-in recorded.</summary>
        private string LaunchFrom(string shortcut)
        {
            // The shortcut must target the SelfService.exe beside the test assembly. Its arguments
            // are split like a command line and run, and exactly one record must result.
            ShellLink link = ShellLink.Load(shortcut);
            Assert.Equal(Path.Combine(Path.GetDirectoryName(typeof(InstallJobTests).Assembly.Location), "SelfService.exe"), link.TargetPath);
            run.SelfService(0, Alice, Utils.Tokenize(link.Arguments));
            return Assert.Single(run.Records());
        }

        [Fact]
        public void SubscribeWritesTheEntryIconShortcutsAndFileTypesAndListsTheResourceSubscribed()
        {
            // The output holds a short "Subscribed" line from the subscribe step. The last full
            // Notepad line, from the second -list, must show the new state.
            string[] lines = Run(0, "-subscribe", "w@@Notepad", "-list");
            Assert.Contains("w@@Notepad\tSubscribed", lines);
            Assert.Equal("w@@Notepad\tNotepad\t\t\tNotRecommended\tSubscribed", lines.Last(l => l.StartsWith("w@@Notepad")));
            string launchString = run.RegistryValue(Entry, "LaunchString");
            Assert.Equal("-s w -ica Notepad -ObrotroID w@@Notepad", launchString);
            Assert.Equal("w@@Notepad", run.RegistryValue(Entry, "ObrotroID"));
            Assert.NotNull(run.RegistryValue(Entry, "Thumbprint"));
            Assert.Equal(new byte[] { 0, 0, 1, 0, 3, 0 }, File.ReadAllBytes(run.RegistryValue(Entry, "DisplayIcon")).Take(6));
            // The Start Menu shortcut sits under the root "Work" and the application's folder
            // "Tools", and the desktop copy under "Tools". Both must carry "-launch" plus the
            // entry's LaunchString, so shortcuts and entry agree.
            foreach (string shortcut in new[] { StartMenu("Work", "Tools", "Notepad.lnk"), run.HomeFile("Desktop", "Tools", "Notepad.lnk") })
            {
                Assert.Equal("-launch " + launchString, ShellLink.Load(shortcut).Arguments);
            }
            // ".txt" is expected to point at a program id built from the application and file-type
            // names. Its open command appends -cmdline with the quoted file.
            Assert.Equal("Dazzle.Notepad.txtfile", run.RegistryValue(@"Software\Classes\.txt", ""));
            Assert.EndsWith("SelfService.exe\" -launch " + launchString + " -cmdline \"%1\"", run.RegistryValue(@"Software\Classes\Dazzle.Notepad.txtfile\shell\open\command", ""));
        }

        [Fact]
        public void SubscribedApplicationLaunchesFromWhatItsInstallWrote()
        {
            Run(0, "-subscribe", "w@@Notepad");
            Assert.Contains("InitialProgram=#Notepad", LaunchFrom(run.HomeFile("Desktop", "Tools", "Notepad.lnk")));
        }

        [Fact]
        public void ContentResourceIsSubscribedAndLaunched()
        {
            Run(0, "-subscribe", "w@@Handbook");
            // A content resource's LaunchString uses "-content" with the address from the data,
            // where an application has "-ica".
            Assert.Equal("-s w -content " + Path.Combine(folder, "open-content") + " -ObrotroID w@@Handbook",
                run.RegistryValue(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\w@@Handbook", "LaunchString"));
            Assert.Equal("open-content\n", LaunchFrom(StartMenu("Work", "Handbook.lnk")));
        }

        [Fact]
        public void MandatoryResourceIsInstalledWithoutUninstallEntryAndCannotBeUnsubscribed()
        {
            // Exit code 1 is expected because the unsubscribe is refused. The last Calc line must
            // still show it Mandatory and Subscribed, with its description cut before the
            // keywords.
            string[] lines = Run(1, "-subscribe", "w@@Calc", "-unsubscribe", "w@@Calc", "-list");
            Assert.Contains("w@@Calc cannot be unsubscribed", run.Error);
            Assert.Equal("w@@Calc\tCalculator\tSums\t\tMandatory\tSubscribed", lines.Last(l => l.StartsWith("w@@Calc")));
            // Calc gets no uninstall entry; its LaunchString is expected under Native instead. Its
            // shortcut uses the title at the root "Work", since the data gives it no folder.
            Assert.False(run.KeyExists(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\w@@Calc"));
            Assert.Equal("-s w -ica Calc -ObrotroID w@@Calc", run.RegistryValue(@"Software\Obrotro\Dazzle\Native\w@@Calc", "LaunchString"));
            Assert.True(File.Exists(StartMenu("Work", "Calculator.lnk")));
        }

        [Fact]
        public void UnsubscribeRemovesWhatTheInstallWroteAndLeavesWhatOthersWrote()
        {
            // Another program's shortcut in the same folder, and another program id under ".txt",
            // are created before subscribing. Both must survive the unsubscribe.
            ShellLink other = new ShellLink { TargetPath = "/usr/bin/other", Arguments = "-x" };
            other.Save(StartMenu("Work", "Other.lnk"));
            run.SetRegistryValues("CurrentUser", @"Software\Classes\.txt\OpenWithProgIds", "Other.txt", "");
            Run(0, "-subscribe", "w@@Notepad");
            // The icon path is read while the entry still exists, because the unsubscribe removes
            // the entry that holds it.
            string icon = run.RegistryValue(Entry, "DisplayIcon");
            string[] lines = Run(0, "-unsubscribe", "w@@Notepad", "-list");
            Assert.Equal("w@@Notepad\tNotepad\t\t\tNotRecommended\tUnsubscribed", lines.Last(l => l.StartsWith("w@@Notepad")));
            Assert.False(run.KeyExists(Entry));
            Assert.False(File.Exists(icon));
            // The emptied "Tools" folders go: Programs keeps only "Work", "Work" keeps only
            // Other.lnk, and the desktop ends empty.
            Assert.Equal(new[] { StartMenu("Work") }, Directory.GetFileSystemEntries(StartMenu()));
            Assert.Equal(new[] { other.Location }, Directory.GetFileSystemEntries(StartMenu("Work")));
            Assert.Empty(Directory.GetFileSystemEntries(run.HomeFile("Desktop")));
            // The registry is stored as folders under .mono/registry. Only ".txt" is left under
            // classes, so the Notepad program id key is gone. ".txt" loses its default value but
            // keeps Other.txt.
            Assert.Equal(new[] { run.HomeFile(".mono", "registry", "CurrentUser", "software", "classes", ".txt") }, Directory.GetDirectories(run.HomeFile(".mono", "registry", "CurrentUser", "software", "classes")));
            Assert.Null(run.RegistryValue(@"Software\Classes\.txt", ""));
            Assert.Equal("", run.RegistryValue(@"Software\Classes\.txt\OpenWithProgIds", "Other.txt"));
            Assert.Null(run.RegistryValue(@"Software\Classes\.txt\OpenWithProgIds", "Dazzle.Notepad.txtfile"));
        }

        [Fact]
        public void ApplicationChangedOnTheServerIsReinstalledOnRefreshWhenTheStoreAsksForIt()
        {
            Run(0, "-subscribe", "w@@Notepad");
            WriteData("Editor");
            // The title is now "Editor", but without the store property the refresh reinstalls
            // nothing, and DisplayName stays "Notepad".
            Assert.DoesNotContain("reinstalled w@@Notepad", Run(0));
            Assert.Equal("Notepad", run.RegistryValue(Entry, "DisplayName"));

            // Once AutoReinstallModifiedApps is set, the next refresh reinstalls. The single
            // shortcut, the name and the program id all follow the new title. The third refresh
            // then reports nothing, since the install already matches.
            run.SetRegistryValues("CurrentUser", @"Software\Obrotro\Dazzle\Sites\w\Properties", "StartMenuDir", "Work", "PutShortcutsInStartMenu", "true",
                "AutoReinstallModifiedApps", "true");
            Assert.Contains("reinstalled w@@Notepad", Run(0));
            Assert.Equal("Editor", run.RegistryValue(Entry, "DisplayName"));
            Assert.Equal(new[] { StartMenu("Work", "Tools", "Editor.lnk") }, Directory.GetFiles(StartMenu(), "*.lnk", SearchOption.AllDirectories));
            Assert.Equal("Dazzle.Editor.txtfile", run.RegistryValue(@"Software\Classes\.txt", ""));
            Assert.DoesNotContain("reinstalled w@@Notepad", Run(0));
        }

        /// <summary>
        /// The run is disposed after each test.
        /// </summary>
        public void Dispose()
        {
            run.Dispose();
        }
    }
}
