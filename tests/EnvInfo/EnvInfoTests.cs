/*
 * Runs the environment collector once as its own process and twice in this process, then reads
 * back the CSV files it writes. The checks cover the quoted header, rows that give the hive name
 * and the lowercased key path, the value kind and the value, and the quoting applied to commas,
 * quotes and line breaks.
 */
using System.IO;
using EnvInfo;
using Microsoft.Win32;
using Tests.PNAgent;
using Xunit;

namespace Tests.EnvInfo
{
    public class EnvInfoTests
    {
        private static string NewFolder()
        {
            // Each test writes into a new random folder under the temp path, so the tests never
            // read each other's files.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void StartWritesDefaultRegistryListAsCsv()
        {
            PNAgentRun run = new PNAgentRun(startServer: false);
            run.SetRegistryValues("LocalMachine", @"Software\Obrotro\EnvInfoTest", "Version", "4.1", "Flags", 7);
            string dir = NewFolder();

            // The collector's assembly runs under mono with the output folder as its only argument
            // and must exit with 0. No config file is given, and the test value is expected in the
            // default list's CSV.
            run.Run(0, "", "mono", "\"" + typeof(CtxEnvInfo).Assembly.Location + "\" \"" + dir + "\"");
            string[] rows = File.ReadAllLines(Path.Combine(dir, "Registry", "Obrotro", "Obrotro.csv"));
            Assert.Equal("\"RegistryPath\",\"Path\",\"Name\",\"Kind\",\"Value\"", rows[0]);
            // Plain values are written without quotes. The DWord 7 comes out padded to eight
            // digits and quoted.
            Assert.Contains(@"HiveKeyLocalMachine,software\obrotro\envinfotest,Version,String,4.1", rows);
            Assert.Contains(@"HiveKeyLocalMachine,software\obrotro\envinfotest,Flags,DWord,""00000007""", rows);
        }

        [Fact]
        public void ConfigFileListGoesToItsCsv()
        {
            // The key lives in this process's own current-user registry. It is deleted right after
            // the collection, so it exists only for that call.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\EnvInfoConfigTest\Sub"))
            {
                key.SetValue("Url", "http://store/, \"x\"");
            }
            string dir = NewFolder();
            string config = Path.Combine(dir, "config.xml");
            // The command's Name and Text choose the output path, which becomes
            // Registry\Dazzle\Dazzle User.csv. Recurse reaches the Sub key, and GetValue makes its
            // values part of the output.
            File.WriteAllText(config, @"<Cfg><Cmd CommandType=""API"" Name=""Dazzle"" Text=""Dazzle User"" Key=""HKEY_CURRENT_USER\Software\Obrotro\EnvInfoConfigTest"" Recurse=""True"" GetValue=""True""/></Cfg>");

            new CtxEnvInfo(dir, null).GetRegistryHivesInOneCsvFile(Path.Combine(dir, "Registry"), config);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Obrotro\EnvInfoConfigTest");

            string[] rows = File.ReadAllLines(Path.Combine(dir, "Registry", "Dazzle", "Dazzle User.csv"));
            // The value contains a comma and quotes. It is therefore wrapped in quotes with each
            // inner quote doubled, so that \"x\" is written as \"\"x\"\".
            Assert.Equal(new[] { "\"RegistryPath\",\"Path\",\"Name\",\"Kind\",\"Value\"",
                                 @"HiveKeyCurrentUser,software\obrotro\envinfoconfigtest\sub,Url,String,""http://store/, """"x""""""" }, rows);
        }

        [Fact]
        public void RegistryRowKeepsCommasAndLineBreaksInsideTheirColumns()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\EnvInfoCsvTest\a,b"))
            {
                key.SetValue("x,y", "l1\nl2");
            }
            string dir = NewFolder();

            // The key name "a,b" and the value name "x,y" each contain a comma, and the value
            // contains a line break. Each of these must end up quoted within its own column.
            new CtxEnvInfo(dir, null).GetRegistryDetailInOneCsvFile(@"HKEY_CURRENT_USER\Software\Obrotro\EnvInfoCsvTest", true, true, dir, "t.csv", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Obrotro\EnvInfoCsvTest");

            // Only the end of the file is checked, since a header comes first. Replacing CRLF with
            // LF lets the check hold for either line ending the writer uses, while the break
            // inside the value stays inside its quotes.
            Assert.EndsWith("\n" + @"HiveKeyCurrentUser,""software\obrotro\envinfocsvtest\a,b"",""x,y"",String,""l1" + "\nl2\"\n",
                            File.ReadAllText(Path.Combine(dir, "t.csv")).Replace("\r\n", "\n"));
        }
    }
}
