/*
 * The reset (Cleanup) through Control.Cleanup as App calls it for -cleanUser and -cleanAll: one test per
 * job, after applications were subscribed through SelfService.exe against the stand-in PNAgent server.
 * Each reset runs in csharp (Mono's C# shell), where the machine allows it in a PID namespace of its own
 * (unshare), whose only processes are the run's: the reset stops the client's programs by name, and there
 * it reaches no program of this machine but the client process the run starts, a copy of sleep named Receiver.
 * Self-service (AnthemInstallDirectory, a machine setting) and icaconf.exe are copies of the recording
 * stand-in, whose records the tests read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Dazzle.Install;
using Tests.Launcher;
using Tests.PNAgent;
using Xunit;

namespace Tests.Cleanup
{
    public sealed class CleanupJobTests : IDisposable
    {
        private const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly PNAgentRun run;

        public CleanupJobTests()
        {
            Directory.CreateDirectory(folder);
            string data = Path.Combine(folder, "data.xml");
            File.WriteAllText(data, "<PNAgentServer><Config logonMethod=\"prompt\" startMenuDisplay=\"true\" startMenuRootFolder=\"Work\" desktopDisplay=\"false\"/>"
                + "<Users><User name=\"alice\" password=\"wonderland\"/></Users><Hosts><Host id=\"srv1\" address=\"127.0.0.1:1494\"/></Hosts><Applications>"
                + "<Application name=\"Notepad\" title=\"Notepad\" clientTypes=\"ica30\" host=\"srv1\" appInStartmenu=\"true\" startMenuFolder=\"Tools\" appOnDesktop=\"true\">"
                + "<FileType name=\"txtfile\" description=\"Text\" parameters=\"&quot;%1&quot;\" extensions=\".txt\"/></Application>"
                + "<Application name=\"Paint\" title=\"Paint\" clientTypes=\"rade\" radeOfflineMode=\"offline\" package=\"" + Package + "\" initialApp=\"Paint\"/>"
                + "</Applications></PNAgentServer>");
            run = new PNAgentRun(data);
            LaunchJobTests.Record(run.HomeFile("app", "SelfService.exe"));
            LaunchJobTests.Record(run.HomeFile(".local", "share", "Obrotro", "ICA Client", "icaconf.exe"));
            Process.Start("cp", "/bin/sleep \"" + run.HomeFile("app", "Receiver") + "\"").WaitForExit();
            run.SetRegistryValues("LocalMachine", @"Software\Obrotro\Dazzle", "AnthemInstallDirectory", run.HomeFile("app"));
        }

        private string Package
        {
            get { return Path.Combine(folder, "Paint.profile"); }
        }

        /// <summary>
        /// Resets as App does for -cleanUser (all: -cleanAll; restart: without -noRestart) while the client's
        /// process runs (once: with -once and the id on its command line); returns the last line of its output. The
        /// namespace's processes end with the reset, so a restart is waited for.
        /// </summary>
        private string Reset(bool all, bool restart, string once = null)
        {
            string script = Path.Combine(folder, "reset.cs");
            File.WriteAllText(script, "var client = System.Diagnostics.Process.Start(\"" + run.HomeFile("app", "Receiver") + "\", \"600\");\n"
                + "Cleanup.Control.Cleanup(" + all.ToString().ToLower() + ", " + restart.ToString().ToLower() + ");\n"
                + "for (int i = 0; " + restart.ToString().ToLower() + " && i < 300 && !(System.IO.Directory.Exists(\"" + run.HomeFile("launched") + "\")"
                + " && System.IO.Directory.GetFiles(\"" + run.HomeFile("launched") + "\", \"*SelfService.exe.txt\").Length > 0); i++) System.Threading.Thread.Sleep(100);\n"
                + "Console.WriteLine(client.WaitForExit(5000) ? \"client stopped\" : \"client running\");\n");
            string cleanup = Path.Combine(Path.GetDirectoryName(typeof(CleanupJobTests).Assembly.Location), "Cleanup.exe");
            string csharp = "-r:\"" + cleanup + "\" \"" + script + "\"" + (once == null ? "" : " -- -once " + once);
            return (Isolated ? run.Run(0, "", "unshare", Unshare + "csharp " + csharp) : run.Run(0, "", "csharp", csharp)).Last();
        }

        private const string Unshare = "--user --map-root-user --pid --fork --mount-proc ";

        /// <summary>Whether this machine gives a run a PID namespace; where it does not (a bare CI machine), no other client runs.</summary>
        private static readonly bool Isolated = RunsIsolated();

        private static bool RunsIsolated()
        {
            try
            {
                Process p = Process.Start(new ProcessStartInfo("unshare", Unshare + "true") { UseShellExecute = false, RedirectStandardError = true });
                p.WaitForExit();
                return p.ExitCode == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        [Fact]
        public void ResetOfTheUserStopsTheClientRemovesTheApplicationsAndWhatIsLeftOfThemAndRestartsSelfService()
        {
            run.SetRegistryValues("CurrentUser", @"Software\Obrotro\Dazzle", "ObrotroICAPath", "/bin/true", "ObrotroRadeProg", "/bin/true", "EnableFTA", 1);
            run.SelfService(0, "", "-add", "W", run.Url);
            run.SelfService(0, "alice\nwonderland\n", "-list", "-subscribe", "w@@Notepad", "-subscribe", "w@@Paint");
            File.WriteAllText(Package, "package");
            Directory.CreateDirectory(run.DataFile("Cache", "Rade"));
            File.WriteAllText(run.DataFile("Cache", "Rade", "w@@Paint.rad"), "[RADE]\r\nPackageLocation=" + Package + "\r\n");
            new ShellLink { TargetPath = run.HomeFile("app", "SelfService.exe"), Arguments = "-launch -s w -ica Gone -ObrotroID w@@Gone" }.Save(run.HomeFile("Desktop", "Gone.lnk"));
            new ShellLink { TargetPath = "/usr/bin/editor" }.Save(run.HomeFile("Desktop", "Editor.lnk"));
            run.SetRegistryValues("CurrentUser", @"Software\Obrotro\Receiver", "EnableX1FTU", 1);
            run.SetRegistryValues("CurrentUser", @"Software\Obrotro\ICA Client", "Setting", 1);
            Directory.CreateDirectory(run.HomeFile(".local", "share", "Obrotro", "Receiver"));

            Assert.Equal("client stopped", Reset(false, true, "id1"));
            Assert.Equal("id1", run.RegistryValue(@"Software\Obrotro", "ReceiverCleanUpId"));
            Assert.False(run.KeyExists(Uninstall + "w@@Notepad") || run.KeyExists(Uninstall + "w@@Paint"));
            Assert.False(File.Exists(Package));
            Assert.Equal(new[] { run.HomeFile("Desktop", "Editor.lnk") }, Directory.GetFileSystemEntries(run.HomeFile("Desktop")));
            Assert.Empty(Directory.GetFileSystemEntries(run.HomeFile(".config", "Microsoft", "Windows", "Start Menu", "Programs")));
            Assert.Empty(Directory.GetDirectories(run.HomeFile(".mono", "registry", "CurrentUser", "software", "classes")));
            Assert.False(Directory.Exists(run.DataFile()) || Directory.Exists(run.HomeFile(".config", "Obrotro", "Dazzle")) || Directory.Exists(run.HomeFile(".local", "share", "Obrotro", "Receiver")));
            Assert.False(run.KeyExists(@"Software\Obrotro\Dazzle") || run.KeyExists(@"Software\Obrotro\Receiver") || run.KeyExists(@"Software\Obrotro\ICA Client"));
            Assert.Equal("SelfService.exe\n", Assert.Single(run.Records()));

            Assert.Equal("client stopped", Reset(false, false));
            Assert.DoesNotContain("Error", run.Error);
            Assert.Single(run.Records());
        }

        [Fact]
        public void ResetOfAllUsersAlsoResetsTheEngineConfigurationThroughIcaConf()
        {
            // icaconf.exe first writes more than a pipe holds to each of its streams (for 30 s at most), then records
            File.WriteAllText(run.HomeFile(".local", "share", "Obrotro", "ICA Client", "icaconf.exe"), "#!/bin/sh\ntimeout 30 seq 100000 && timeout 30 seq 100000 >&2 && exec \""
                + LaunchJobTests.Record(run.HomeFile("bin", "icaconf.exe")) + "\" \"$@\"\n");
            Assert.Equal("client stopped", Reset(true, false));
            Assert.Equal("icaconf.exe [import] [--replace] [-f] [-all] [Configuration]\n", Assert.Single(run.Records()));
        }

        public void Dispose()
        {
            run.Dispose();
            Directory.Delete(folder, true);
        }
    }
}
