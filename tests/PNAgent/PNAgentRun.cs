/*
 * The PNAgent stand-in server started on a free port (with the example data, or a test's own data
 * file), and SelfService.exe (or another program) run against it with its own home folder (so its own registry and
 * caches; HKLM and HKCR under its registry folder, its bin folder first on PATH), its standard
 * input given and its output and error read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;
using AuthManagerExample;
using Xunit;

namespace Tests.PNAgent
{
    public sealed class PNAgentRun : IDisposable
    {
        private static readonly string BinDirectory = Path.GetDirectoryName(typeof(PNAgentRun).Assembly.Location);
        private readonly Process server;

        /// <summary>startServer false: only SelfService.exe runs (against a server of the test's own).</summary>
        public PNAgentRun(string dataFile = null, bool startServer = true)
        {
            Home = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Port = LoopbackServer.FreePort();
            if (!startServer)
            {
                return;
            }
            server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(BinDirectory, "PNAgentServer.exe") + "\" " + Port
                + (dataFile == null ? "" : " \"" + dataFile + "\""))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            Assert.StartsWith("PNAgent stand-in listening", server.StandardOutput.ReadLine());
        }

        public int Port { get; private set; }

        public string Url
        {
            get { return "http://127.0.0.1:" + Port + "/"; }
        }

        /// <summary>The home folder of SelfService.exe's runs.</summary>
        public string Home { get; private set; }

        public string Output { get; private set; }

        /// <summary>Standard error, with the trace (message boxes included).</summary>
        public string Error { get; private set; }

        /// <summary>Runs SelfService.exe with args and input, checks its exit code and returns its output's lines.</summary>
        public string[] SelfService(int expectedExitCode, string input, params string[] args)
        {
            return Run(expectedExitCode, input, "mono", "\"" + Path.Combine(BinDirectory, "SelfService.exe") + "\" \"" + string.Join("\" \"", args) + "\"");
        }

        /// <summary>Runs the program as SelfService.exe runs, with the arguments and input; checks its exit code and returns its output's lines.</summary>
        public string[] Run(int expectedExitCode, string input, string program, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["HOME"] = Home;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Home, "registry");
            start.EnvironmentVariables["PATH"] = Path.Combine(Home, "bin") + ":" + Environment.GetEnvironmentVariable("PATH");
            start.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Error";
            using (Process p = Process.Start(start))
            {
                var error = p.StandardError.ReadToEndAsync();
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                Output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Error = error.Result;
                Assert.True(expectedExitCode == p.ExitCode, Error);
                return Output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>A file or folder under the runs' home.</summary>
        public string HomeFile(params string[] path)
        {
            return Path.Combine(Home, Path.Combine(path));
        }

        /// <summary>A file of the store's own files (under the local application data of the runs' home).</summary>
        public string DataFile(params string[] path)
        {
            return Path.Combine(Home, ".local", "share", "Obrotro", "Dazzle", Path.Combine(path));
        }

        /// <summary>
        /// What the recording stand-ins (stubs/SessionEngine/record) recorded in the runs' home, in order. A recording stand-in
        /// holds the run's output open until it has ended, so once a run has read that output to its end, every record is written.
        /// </summary>
        public string[] Records()
        {
            string dir = HomeFile("launched");
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.txt").OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];
        }

        /// <summary>The key is in the runs' registry (HKCU).</summary>
        public bool KeyExists(string key)
        {
            return Directory.Exists(Path.Combine(Home, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/')));
        }

        /// <summary>A value of the runs' registry (HKCU), read from Mono's file of the key; null when missing.</summary>
        public string RegistryValue(string key, string name)
        {
            string file = Path.Combine(Home, ".mono", "registry", "CurrentUser", key.ToLowerInvariant().Replace('\\', '/'), "values.xml");
            XmlDocument values = new XmlDocument();
            values.Load(file);
            XmlNode value = values.SelectSingleNode("/values/value[@name='" + name + "']");
            return value == null ? null : value.InnerText;
        }

        /// <summary>
        /// Sets values of a key of the runs' registry (hive CurrentUser, LocalMachine or ClassesRoot) as
        /// name, value pairs (an int is a DWORD), writing Mono's file of the key in place of its values.
        /// </summary>
        public void SetRegistryValues(string hive, string key, params object[] namesAndValues)
        {
            string folder = Path.Combine(Home, hive == "CurrentUser" ? ".mono/registry" : "registry", hive, key.ToLowerInvariant().Replace('\\', '/'));
            Directory.CreateDirectory(folder);
            XmlDocument values = new XmlDocument();
            XmlElement root = (XmlElement)values.AppendChild(values.CreateElement("values"));
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                XmlElement value = (XmlElement)root.AppendChild(values.CreateElement("value"));
                value.SetAttribute("name", (string)namesAndValues[i]);
                value.SetAttribute("type", namesAndValues[i + 1] is int ? "int" : "string");
                value.InnerText = namesAndValues[i + 1].ToString();
            }
            values.Save(Path.Combine(folder, "values.xml"));
        }

        public void Dispose()
        {
            if (server != null)
            {
                server.Kill();
                server.Dispose();
            }
        }
    }
}
