/*
 * The launcher's rules, run in this process: how Program.Launch takes its arguments, how the launch
 * file is rewritten for the session engine, and which one message a failed launch shows. The store is
 * an ICA store of the test's own in a state of its own; the engine is the recording stand-in in this
 * process's home.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Dazzle;
using Dazzle.LaunchUtils;
using Dazzle.Model;
using Microsoft.Win32;
using Xunit;
using LauncherProgram = Dazzle.Launcher.Program;

namespace Tests.Launcher
{
    public sealed class LauncherRuleTests : IDisposable
    {
        private const string SettingsKey = @"Software\Obrotro\Dazzle";
        private static readonly string Launched = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "launched");
        /// <summary>
        /// Collects the texts of message boxes traced during a launch.
        /// </summary>
        private readonly Messages messages = new Messages();
        private readonly State state = new State();
        private readonly Store store = new Store();

        public LauncherRuleTests()
        {
            // Both keys are cleared so that settings from an earlier test, here or in another
            // class, don't carry over. The false argument makes a missing key no error.
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Obrotro\Program Neighborhood Agent", false);
            Settings("ObrotroICAPath", LaunchJobTests.Record(Path.Combine(Environment.GetEnvironmentVariable("HOME"), "bin", "wfica")));
            Directory.CreateDirectory(Config.TempDirectory);
            // The folder is emptied so that LaunchFile finds only the file from this test's
            // launch.
            if (Directory.Exists(Launched))
            {
                Directory.Delete(Launched, true);
            }
            state.Providers.Add(store);
            // Trace.Listeners is shared by the whole process, so Dispose removes the listener
            // again.
            Trace.Listeners.Add(messages);
        }

        /// <summary>
        /// Writes each value as a string. An odd count throws IndexOutOfRangeException at the last
        /// name.
        /// </summary>
        private static void Settings(params string[] namesAndValues)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                for (int i = 0; i < namesAndValues.Length; i += 2)
                {
                    key.SetValue(namesAndValues[i], namesAndValues[i + 1]);
                }
            }
        }

        private LauncherProgram.LaunchStatus Launch(bool silent, params string[] args)
        {
            return LauncherProgram.Launch(state, args, silent, null, null, null);
        }

        /// <summary>The launch file the engine stand-in was started with.</summary>
        private static string LaunchFile()
        {
            // Polls every 100 ms, up to 100 times (about 10 s), for the engine's file. Single then
            // throws if none or more than one arrived, and GetFiles throws if the folder never
            // appeared.
            for (int i = 0; i < 100 && (!Directory.Exists(Launched) || Directory.GetFiles(Launched, "*.txt").Length == 0); i++)
            {
                Thread.Sleep(100);
            }
            return File.ReadAllText(Directory.GetFiles(Launched, "*.txt").Single());
        }

        [Fact]
        public void ArgumentsNameTheStoreResourceAndCommandLineAndAnUnknownOneFailsUnlessSilent()
        {
            // When not silent, an unknown argument fails the whole launch before the store is
            // asked, and only the invalid-command message is shown.
            Assert.Equal(LauncherProgram.LaunchStatus.Failed, Launch(false, "-s", "st", "-bogus", "-ica", "App"));
            Assert.Equal(new[] { "The application could not be started: the launch command is not valid." }, messages.Texts);
            Assert.Empty(store.Asked);

            // When silent, -bogus is skipped. -preLaunch marks the request as a prelaunch, and
            // -cmdline takes every argument after it, even "-s", quoting the one that holds a
            // space.
            Assert.Equal(LauncherProgram.LaunchStatus.Succeeded, Launch(true, "-bogus", "-s", "st", "-ica", "-preLaunch", "App", "-cmdline", "x", "y z", "-s"));
            Assert.Equal(new[] { "App prelaunch" }, store.Asked);
            // The prelaunch file gets HideStatusIndicator=1 ahead of InitialProgram, ending in a
            // bare \n.
            Assert.Contains("[App]\r\nLongCommandLine=x \"y z\" -s\r\nAddress=h:1494\r\nHideStatusIndicator=1\nInitialProgram=#App\r\n", LaunchFile());
        }

        [Fact]
        public void LaunchFileIsRewrittenForTheEngine()
        {
            // Both settings are on for this one rewrite, so session sharing is disabled and store
            // details are added.
            Settings("DisableSessionSharing", "1", "ObrotroReceiverAnalytics", "1");
            string file;
            // The local path is mapped to the client drive form \\Client\C:\... and written into
            // CommandLine. file comes back as a quoted path, hence the Trim below.
            string cmdline = ICALaunchUtils.GenerateLaunchFile("[Encoding]\r\nInputEncoding=ISO8859_1\r\n\r\n[WFClient]\r\nVersion=2\r\n\r\n[App]\r\nCommandLine=\r\n"
                + "Address=h:1494\r\nSessionsharingKey=K\r\nLaunchReference=R\r\n", @"C:\docs\a.txt", "http://st/", "SR1", out file);
            Assert.Equal(@"\\Client\C:\docs\a.txt", cmdline);
            // Generating the file also sets the agent key's Resource Cache value to the temp
            // folder.
            Assert.Equal(Config.TempDirectory, Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Program Neighborhood Agent").GetValue("Resource Cache"));
            // The rewrite changes the encoding to UTF8, adds StoreURL and StoreServiceRecordId
            // ahead of Address, renames the sharing key with a Disabled_ prefix, and puts
            // Launcher=SSP ahead of LaunchReference.
            Assert.Equal("[Encoding]\r\nInputEncoding=UTF8\r\n\r\n[WFClient]\r\nVersion=2\r\n\r\n[App]\r\nCommandLine=\\\\Client\\C:\\docs\\a.txt\r\n"
                + "StoreURL=http://st/\r\nStoreServiceRecordId=SR1\r\nAddress=h:1494\r\nDisabled_SessionsharingKey=K\r\nLauncher=SSP\nLaunchReference=R\r\n",
                File.ReadAllText(file.Trim('"')));
        }

        [Fact]
        public void FailedLaunchShowsTheMessageOfItsFirstResultInPriorityOrder()
        {
            // No player is set and -ica has no -s, so both launch types fail; the message shown is
            // the store one.
            Assert.Equal(LauncherProgram.LaunchStatus.Failed, Launch(false, "-offlinerade", "st@@B", "-ica", "App"));
            // Any existing file serves as the player path; the test assembly is used here.
            Settings("ObrotroRadeProg", typeof(LauncherRuleTests).Assembly.Location);
            // With a player set but no cached file for st@@B, the message is the not-downloaded
            // one.
            Launch(false, "-offlinerade", "st@@B");
            // Two failing offline entries give the generic message.
            Launch(false, "-offlinerade", "st@@B", "-offlinerade", "st@@C");
            Assert.Equal(new[]
            {
                "The store of this application is not set up on this computer.",
                "This application has not been downloaded to this computer yet.",
                "The application could not be started."
            }, messages.Texts);
        }

        [Fact]
        public void LaunchTypesAreTriedInTurnUntilOneSucceedsOrIsCancelled()
        {
            // The offline type fails for want of a player, and the launcher goes on to -ica, which
            // succeeds.
            Assert.Equal(LauncherProgram.LaunchStatus.Succeeded, Launch(false, "-offlinerade", "st@@B", "-s", "st", "-ica", "App"));
            // From here on, every request fails with a user cancel.
            store.Answer = name => { throw new CommsError(store, "Cancelled by user", CredentialsFailure.None); };
            // After the cancel on App, -ica Other is not tried, no message box appears, and the
            // launch returns Failed. Asked holds App once from each of the two launches.
            Assert.Equal(LauncherProgram.LaunchStatus.Failed, Launch(false, "-s", "st", "-ica", "App", "-ica", "Other"));
            Assert.Equal(new[] { "App", "App" }, store.Asked);
            Assert.Empty(messages.Texts);
        }

        public void Dispose()
        {
            Trace.Listeners.Remove(messages);
            // Removing the listener keeps later tests from adding to this list.
            Registry.CurrentUser.DeleteSubKeyTree(SettingsKey, false);
        }

        /// <summary>The texts of the message boxes shown (the message-box stand-in traces them).</summary>
        private sealed class Messages : TraceListener
        {
            public readonly List<string> Texts = new List<string>();

            /// <summary>
            /// Ignored, so only WriteLine calls are read.
            /// </summary>
            public override void Write(string message)
            {
            }

            /// <summary>
            /// Keeps the text between the first ": " and the last " -&gt; ", so "Message box: T
            /// -&gt; R" gives "T". A matching line without " -&gt; " makes Substring throw.
            /// </summary>
            public override void WriteLine(string message)
            {
                if (message.StartsWith("Message box"))
                {
                    string text = message.Substring(message.IndexOf(": ") + 2);
                    Texts.Add(text.Substring(0, text.LastIndexOf(" -> ")));
                }
            }
        }

        /// <summary>The program's state with the stores it is given and no resources.</summary>
        private sealed class State : IGlobalState
        {
            /// <summary>
            /// Handlers are dropped, since nothing here raises the event.
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

            public IList<IProvider> Providers { get; } = new List<IProvider>();
            public IEnumerable<IResource> Resources { get { return new IResource[0]; } }
            public IDispatcher Dispatcher { get { return null; } }
            public RefreshInProgress IsRefreshInProgress { get { return RefreshInProgress.None; } }
            public bool SecondaryDialogOpen { get; set; }
            public PassthroughHelper PassthroughHelper { get; } = new PassthroughHelper();

            public IResource GetResourceById(string rid)
            {
                return null;
            }

            public IProvider GetProviderById(string id)
            {
                // Matches the ID exactly; with the one store "st", any other id gives null.
                return Providers.FirstOrDefault(p => p.ID == id);
            }
        }

        /// <summary>An ICA store that answers each resource with a launch file naming it.</summary>
        private sealed class Store : IICAProvider
        {
            /// <summary>
            /// The names asked for, in order, with " prelaunch" added for prelaunch requests.
            /// </summary>
            public readonly List<string> Asked = new List<string>();
            /// <summary>
            /// Tests can replace Answer to make requests fail. The default names the resource in
            /// both its section and InitialProgram.
            /// </summary>
            public Func<string, string> Answer = name => "[WFClient]\r\nVersion=2\r\n\r\n[" + name + "]\r\nAddress=h:1494\r\nInitialProgram=#" + name + "\r\n";

            public string ID { get { return "st"; } }
            public string FriendlyName { get { return "Store"; } }
            public bool Enabled { get { return true; } }
            public bool? EnabledUserOverride { get; set; }
            public ProviderSettings Settings { get { return null; } }
            public string ConfigURL { get { return "http://st/"; } }
            public string ServiceRecordId { get { return null; } }
            public IEnumerable<IResource> Resources { get { return new IResource[0]; } }

            public UserInfo GetUserInfo(bool allowCredUi)
            {
                return null;
            }

            public void RefreshResources(bool allowCredUi)
            {
            }

            public string GetICAFile(string inName, string retryKey, bool allowCredUI, out string url, bool isRequestForPreLaunch)
            {
                Asked.Add(inName + (isRequestForPreLaunch ? " prelaunch" : ""));
                // Reports the config URL as the place the file came from.
                url = ConfigURL;
                return Answer(inName);
            }
        }
    }
}
