/*
 * Launching (Dazzle.Launcher, Dazzle.LaunchUtils) through the start, SelfService.exe -launch ..., against the stand-in PNAgent
 * server with this file's data: one test per job. The session engine, offline player, meeting
 * client, rundll32.exe and content are copies of the recording stand-in (stubs/SessionEngine/record)
 * in the runs' home, whose records the tests read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Tests.PNAgent;
using Xunit;

namespace Tests.Launcher
{
    public sealed class LaunchJobTests : IDisposable
    {
        /// <summary>
        /// Answers to the logon prompt: a user name line, then a password line, matching the first
        /// user in data.xml.
        /// </summary>
        private const string Alice = "alice\nwonderland\n";
        private const string SettingsKey = @"Software\Obrotro\Dazzle";
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly PNAgentRun run;

        public LaunchJobTests()
        {
            Directory.CreateDirectory(folder);
            Package = Path.Combine(folder, "Paint.profile");
            File.WriteAllText(Package, "package");
            Record(Path.Combine(folder, "open-content"));
            string data = Path.Combine(folder, "data.xml");
            // Reports waits prepareSeconds=2 before its file is ready and Slow waits 600. Warmup
            // is marked for prelaunch, and session 7 holds Calc disconnected for the second user.
            // The tests below rely on each of these.
            File.WriteAllText(data, "<PNAgentServer><Config logonMethod=\"prompt\" startMenuDisplay=\"false\" desktopDisplay=\"false\"/>"
                + "<Users><User name=\"alice\" password=\"wonderland\"/><User name=\"carol\" password=\"c\"/></Users>"
                + "<Hosts><Host id=\"srv1\" address=\"127.0.0.1:1494\"/></Hosts><Applications>"
                + "<Application name=\"Calc\" title=\"Calculator\" clientTypes=\"ica30\" host=\"srv1\"/>"
                + "<Application name=\"Reports\" title=\"Reports\" clientTypes=\"ica30\" host=\"srv1\" prepareSeconds=\"2\"/>"
                + "<Application name=\"Slow\" title=\"Slow\" clientTypes=\"ica30\" host=\"srv1\" prepareSeconds=\"600\"/>"
                + "<Application name=\"Paint\" title=\"Paint\" clientTypes=\"rade\" radeOfflineMode=\"offline\" package=\"" + Package + "\" initialApp=\"Paint\"/>"
                + "<Application name=\"Handbook\" title=\"Handbook\" type=\"content\" clientTypes=\"content\" contentAddress=\"" + Path.Combine(folder, "open-content") + "\"/>"
                + "<Application name=\"Warmup\" title=\"Warm-up\" prelaunch=\"true\" clientTypes=\"ica30\" host=\"srv1\"/>"
                + "</Applications><Sessions><Session id=\"7\" user=\"carol\" application=\"Calc\" host=\"srv1\" state=\"disconnected\"/></Sessions></PNAgentServer>");
            run = new PNAgentRun(data);
            Engine = Record(Path.Combine(run.Home, "bin", "wfica"));
            // Points the engine path setting at the recording copy, so a launch leaves a record
            // instead of starting a session.
            run.SetRegistryValues("CurrentUser", SettingsKey, "ObrotroICAPath", Engine);
        }

        private string Package { get; set; }

        private string Engine { get; set; }

        /// <summary>A copy of the recording stand-in at path, executable.</summary>
        internal static string Record(string path)
        {
            // Overwrites any earlier copy and waits for chmod, so the file can be run as soon as
            // this returns. The other test classes use this too.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(LaunchJobTests).Assembly.Location), "record"), path, true);
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        /// <summary>Adds the store "w" and launches with args; returns the output lines.</summary>
        private string[] Launch(int expectedExitCode, string input, params string[] args)
        {
            // The store is added under the name W and is addressed afterwards by the lower-case id
            // w, as in "-s w".
            return run.SelfService(expectedExitCode, input, new[] { "-add", "W", run.Url, "-launch" }.Concat(args).ToArray());
        }

        [Fact]
        public void IcaLaunchWritesTheLaunchFileAndStartsTheEngineWithItUnderAProgressNotification()
        {
            Launch(0, Alice, "-s", "w", "-ica", "Calc", "-ObrotroID", "w@@Calc");
            // The record begins with the engine's name and its bracketed first argument, a launch
            // file in the data Temp folder, followed by that file's contents.
            string record = Assert.Single(run.Records());
            Assert.StartsWith("wfica [" + run.DataFile("Temp"), record);
            // The server's file is rewritten before the engine gets it. The encoding becomes UTF8,
            // the application section is named after its title with the host's address, and
            // Launcher=SSP is placed ahead of LaunchReference.
            Assert.Contains("[Encoding]\r\nInputEncoding=UTF8\r\n\r\n[WFClient]", record);
            Assert.Contains("[Calculator]\r\nLongCommandLine=\r\nAddress=127.0.0.1:1494\r\nInitialProgram=#Calc\r\n", record);
            Assert.Contains("Launcher=SSP\nLaunchReference=", record);
            // Progress notices are traced to standard error, which run.Error holds.
            Assert.Contains("[progress 1 shown] Contacting store...", run.Error);
            Assert.Contains("[progress 1 closed]", run.Error);
        }

        [Fact]
        public void BusyResourceIsAskedForAgainAfterRetryAfter()
        {
            // Reports is not ready for 2 seconds. The launcher waits the server's retry time, asks
            // again, and starts the engine once.
            Launch(0, Alice, "-s", "w", "-ica", "Reports");
            Assert.Contains("GetICAFileRetryLoop: retrying in 00:00:02", run.Error);
            Assert.Contains("InitialProgram=#Reports", Assert.Single(run.Records()));
        }

        [Fact]
        public void OfflineStreamedApplicationStartsTheOfflinePlayerWithARadFile()
        {
            // Also points the rad player setting at a second recording copy.
            run.SetRegistryValues("CurrentUser", SettingsKey, "ObrotroICAPath", Engine, "ObrotroRadeProg", Record(Path.Combine(run.Home, "bin", "player")));
            Directory.CreateDirectory(run.DataFile("Cache", "Rade"));
            // An offline launch reads the cached rad file named after the resource id. It needs no
            // store or logon, so this run has no -add and no input.
            File.WriteAllText(run.DataFile("Cache", "Rade", "w@@Paint.rad"), "[RADE]\r\nPackageLocation=" + Package + "\r\nInitialApp=Paint\r\nFriendlyName=Paint\r\nPackageRemoteLocation=//srv1/Paint\r\n");
            run.SelfService(0, "", "-launch", "-offlinerade", "w@@Paint", "-cmdline", "a.txt");
            string record = Assert.Single(run.Records());
            Assert.StartsWith("player [" + run.DataFile("Temp"), record);
            // The player gets a new rad file. It keeps the cached keys and adds BrowserName,
            // CommandLine from -cmdline, RemoveRadFile and LicenseType.
            Assert.Contains("[RADE]\nBrowserName=w@@Paint\r\nCommandLine=a.txt\r\nInitialApp=Paint\r\nPackageLocation=" + Package
                + "\r\nRemoveRadFile=yes\r\nFriendlyName=Paint\r\nLicenseType=Offline\r\nPackageRemoteLocation=//srv1/Paint\r\n", record);
        }

        [Fact]
        public void OnlineStreamedApplicationStartsTheOfflinePlayerWithTheStoresRadFile()
        {
            run.SetRegistryValues("CurrentUser", SettingsKey, "ObrotroICAPath", Engine, "ObrotroRadeProg", Record(Path.Combine(run.Home, "bin", "player")));
            // Online streaming takes the package location from the store's data, not from a cache,
            // and the extra command line is quoted after a space.
            Launch(0, Alice, "-s", "w", "-onlinerade", "Paint", "-cmdline", "a.txt");
            string record = Assert.Single(run.Records());
            Assert.Contains("PackageRemoteLocation=" + Package + "\nRemoveRadFile=yes\nExtraCmdLine= \"a.txt\"", record);
        }

        [Fact]
        public void ContentIsOpenedFromTheAddressItsSignOnUrlGives()
        {
            run.SetRegistryValues("CurrentUser", SettingsKey, "PublishUnsafeContent", 1);
            Launch(0, Alice, "-s", "w", "-content", "handbook", "-ssoUrl", run.Url + "Obrotro/PNAgent/content/Handbook");
            Assert.Equal("open-content\n", Assert.Single(run.Records()));
            // With the setting off, the same launch exits 1 with a message naming the address. The
            // store added above is still there, so this run has no -add.
            run.SetRegistryValues("CurrentUser", SettingsKey, "PublishUnsafeContent", 0);
            run.SelfService(1, "", "-launch", "-s", "w", "-content", "handbook", "-ssoUrl", run.Url + "Obrotro/PNAgent/content/Handbook");
            Assert.Contains("Opening published content is switched off: " + Path.Combine(folder, "open-content"), run.Error);
        }

        [Fact]
        public void MeetingClientStartsFromItsActiveVersionsFolder()
        {
            // The uninstall string points at version folder 1, which holds no client; only folder
            // 42, named by ActiveVersion, does. The record therefore shows the client starts from
            // the active version's folder, with the arguments after -cmdline.
            Record(Path.Combine(run.Home, "g2m", "42", "g2mstart.exe"));
            run.SetRegistryValues("CurrentUser", @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GoToMeeting", "UninstallString", Path.Combine(run.Home, "g2m", "1", "g2mstart.exe") + " /uninstall");
            run.SetRegistryValues("CurrentUser", @"Software\Obrotro\GotoMeeting", "ActiveVersion", 42);
            run.SelfService(0, "", "-launch", "-g2m", "-cmdline", "/join", "123");
            Assert.Equal("g2mstart.exe [/join] [123]\n", Assert.Single(run.Records()));
        }

        [Fact]
        public void FirstUseOfAFileTypeOffersOpenWithAndTheNextLaunchStarts()
        {
            Record(Path.Combine(run.Home, "bin", "rundll32.exe"));
            // FTAShortcut names the program that the default file type command runs. The .txt
            // class is mapped to this store's Calc, and the OpenWithProgIds entry is created with
            // no values.
            run.SetRegistryValues("CurrentUser", SettingsKey, "ObrotroICAPath", Engine, "EnableFTACheckOnFirstUse", 1, "EnabledDefaultFTAs", 1, "FTAShortcut", "/apps/Calc");
            run.SetRegistryValues("CurrentUser", @"Software\Classes\.txt", "", "Dazzle.w.Calc");
            run.SetRegistryValues("ClassesRoot", @".txt\OpenWithProgIds\txtfile");
            // The first use of the file type exits 1 and opens the Open With dialog on the file
            // through rundll32, instead of launching.
            Launch(1, Alice, "-s", "w", "-ica", "Calc", "-file", "/docs/a.txt");
            Assert.Equal("rundll32.exe [shell32.dll,OpenAs_RunDLL] [/docs/a.txt]\n", Assert.Single(run.Records()));
            // The choice is recorded on the .txt class, and the default command runs the shortcut
            // with the file as "%1".
            Assert.NotNull(run.RegistryValue(@"Software\Classes\.txt", "DazzleFTAChoice"));
            Assert.Equal("\"/apps/Calc\" \"%1\"", run.RegistryValue(@"Software\Classes\DazzleDefaultFTA.txt\shell\open\command", ""));

            // The second launch goes ahead, and the engine's second record carries the file as its
            // command line.
            run.SelfService(0, Alice, "-launch", "-s", "w", "-ica", "Calc", "-file", "/docs/a.txt");
            Assert.Contains("LongCommandLine=/docs/a.txt\r\nAddress=", run.Records()[1]);
        }

        [Fact]
        public void DisconnectedSessionHoldingTheApplicationIsReconnectedAndNotLaunchedAgain()
        {
            // The second user's disconnected session already holds Calc. The engine is started
            // once with a file for Calc, and the launch counts as a success without a new launch.
            Launch(0, "carol\nc\n", "-s", "w", "-ica", "Calc");
            Assert.Contains("InitialProgram=#Calc", Assert.Single(run.Records()));
            Assert.Contains("Reconnect found app. abort launch but treat as success", run.Error);

            // With SupportWorkspaceControl 0, no session reconnect is tried, and the engine is
            // started a second time.
            run.SetRegistryValues("CurrentUser", SettingsKey, "ObrotroICAPath", Engine, "SupportWorkspaceControl", 0);
            run.SelfService(0, "carol\nc\n", "-launch", "-s", "w", "-ica", "Calc");
            Assert.Equal(2, run.Records().Length);
            Assert.DoesNotContain("ReconnectUserSessions", run.Error);
        }

        [Fact]
        public void PrelaunchResourceIsLaunchedOnceJustInTimeAndAgainAtEachScheduledTime()
        {
            // Prelaunch needs both the user setting and the machine's Prelaunch key; State 1 is
            // used first.
            run.SetRegistryValues("CurrentUser", SettingsKey, "ObrotroICAPath", Engine, "PreLaunchIsEnabled", 1);
            run.SetRegistryValues("LocalMachine", @"SOFTWARE\Obrotro\ICA Client\Prelaunch", "Useroverride", "0", "State", "1");
            // -prelaunch prints one line per resource it prelaunches, and the file the engine gets
            // hides the status indicator.
            Assert.Equal(new[] { "added w", "prelaunched w@@Warmup" }, run.SelfService(0, Alice, "-add", "W", run.Url, "-prelaunch"));
            Assert.Contains("HideStatusIndicator=1\nInitialProgram=#Warmup", Assert.Single(run.Records()));
            // A second -prelaunch in state 1 prints nothing, so the just-in-time prelaunch happens
            // once.
            Assert.Empty(run.SelfService(0, Alice, "-prelaunch"));
            // State 2 with a schedule time ten seconds ahead makes the next -prelaunch start
            // Warmup again, which adds a second record.
            run.SetRegistryValues("LocalMachine", @"SOFTWARE\Obrotro\ICA Client\Prelaunch", "Useroverride", "0", "State", "2",
                "Schedule", DateTime.Now.AddSeconds(10).ToString("HH:mm:ss") + "|1:1:1:1:1:1:1");
            Assert.Equal(new[] { "prelaunched w@@Warmup" }, run.SelfService(0, Alice, "-prelaunch"));
            Assert.Equal(2, run.Records().Length);
        }

        [Fact]
        public void NoClientConfiguredIsReportedAsNoSuitableClient()
        {
            // Every earlier call on this key names the engine path; this one names none. The
            // launch then finds no client, exits 1 and starts nothing.
            run.SetRegistryValues("CurrentUser", SettingsKey);
            Launch(1, Alice, "-s", "w", "-ica", "Calc");
            Assert.Contains("No client on this computer can start this application.", run.Error);
            Assert.Empty(run.Records());
        }

        [Fact]
        public void StoreThatDoesNotAnswerInTimeIsReportedUnreachable()
        {
            // A one-second launch timeout against Slow's 600-second preparation gives the
            // unreachable message for the store W.
            run.SetRegistryValues("CurrentUser", SettingsKey, "ObrotroICAPath", Engine, "LaunchTimeoutSeconds", 1);
            Launch(1, Alice, "-s", "w", "-ica", "Slow");
            Assert.Contains("The store 'W' cannot be reached.", run.Error);
        }

        [Fact]
        public void RemovedApplicationIsReportedAndOfferedForRemoval()
        {
            // Gone is not in the server data, so the launch exits 1 and offers to remove the
            // resource by its id.
            Launch(1, Alice, "-s", "w", "-ica", "Gone", "-ObrotroID", "w@@Gone");
            Assert.Contains("'w@@Gone' is no longer available. Remove it from this computer?", run.Error);
        }

        [Fact]
        public void SessionEngineSessionsAreCountedDisconnectedAndLoggedOff()
        {
            // The CCM launch method keeps its session list in ccm-sessions.txt under the run's
            // home.
            run.SetRegistryValues("CurrentUser", SettingsKey, "ObrotroICAPath", Engine, "ICALaunchMethod", "CCM");
            Launch(0, Alice, "-s", "w", "-ica", "Calc");
            // The record's first bracketed argument is the launch file path, which the session
            // list names after the disconnect.
            string file = Assert.Single(run.Records()).Split('[', ']')[1];
            // One call runs three actions in order: a count, a disconnect, and a second count,
            // giving 1 then 0.
            Assert.Equal(new[] { "1", "0" }, run.SelfService(0, "", "-sessions", "-disconnect", "-sessions"));
            Assert.Equal("disconnected " + file + "\n", File.ReadAllText(Path.Combine(run.Home, "ccm-sessions.txt")));
            // Logging off removes the session and leaves the file empty.
            run.SelfService(0, "", "-logoff");
            Assert.Equal("", File.ReadAllText(Path.Combine(run.Home, "ccm-sessions.txt")));
        }

        public void Dispose()
        {
            // xUnit makes a new instance for each test and disposes it afterwards, so each test's
            // run is closed here.
            run.Dispose();
        }
    }
}
