/*
 * The PNAgent store (Dazzle.PNAgent) through the start, SelfService.exe, against the stand-in server with its
 * example data: one test per job.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests.PNAgent
{
    /// <summary>
    /// Each test starts its own server and home through PNAgentRun, so registry values and caches
    /// written by one SelfService run are seen by the later runs of the same test and by no other
    /// test.
    /// </summary>
    public class PNAgentStoreTests
    {
        /// <summary>
        /// Standard input for a logon prompt: the user name, then the password, each ended by a
        /// newline; it matches the only user that Data defines.
        /// </summary>
        private const string Alice = "alice\nwonderland\n";

        [Fact]
        public void StoreIsAddedByTheServersUrlAndAUrlThatIsNoPNAgentServerIsRefused()
        {
            using (PNAgentRun run = new PNAgentRun())
            {
                // The store's id is expected to be the lower-cased name given to -add, and -stores
                // prints id, name and state separated by tabs.
                Assert.Equal(new[] { "added example", "example\tExample\tenabled" }, run.SelfService(0, "", "-add", "Example", run.Url, "-stores"));
                Assert.Equal(run.Url + "Obrotro/PNAgent/config.xml", run.RegistryValue(@"Software\Obrotro\Dazzle\Sites\example", "configUrl"));
                // A URL that the server does not answer as a PNAgent config makes the run exit
                // with 1. -stores still runs and shows only the store added before, because both
                // runs share the home's registry.
                Assert.Equal(new[] { "example\tExample\tenabled" }, run.SelfService(1, "", "-add", "Other", run.Url + "other.xml", "-stores"));
            }
        }

        [Fact]
        public void SitesConfigIsReadCachedAndItsSettingsStored()
        {
            using (PNAgentRun run = new PNAgentRun())
            {
                run.SelfService(0, Alice, "-add", "Example", run.Url, "-list");
                // -list fetches the config first; its cached copy is expected under the store's
                // Cache folder, named after the store id, holding the enumeration location on this
                // server.
                Assert.Contains("<Location>" + run.Url + "Obrotro/PNAgent/enum</Location>", File.ReadAllText(run.DataFile("Cache", "example_Config.xml")));
                // Settings from the config are stored as strings under the store's Properties key.
                Assert.Equal("true", run.RegistryValue(@"Software\Obrotro\Dazzle\Sites\example\Properties", "PutShortcutsInStartMenu"));
                Assert.Equal("Work", run.RegistryValue(@"Software\Obrotro\Dazzle\Sites\example\Properties", "StartMenuDir"));
            }
        }

        [Fact]
        public void EnumerationGivesCategoriesDescriptionsWithoutKeywordsMarksClientTypesFileTypesAndIconsOfBothForms()
        {
            using (PNAgentRun run = new PNAgentRun())
            {
                // The first lines are the list, one per application; -details then prints one line
                // per id, in argument order.
                string[] lines = run.SelfService(0, Alice, "-add", "Example", run.Url, "-list", "-details", "example@@Notepad", "example@@Maps", "example@@Calc");
                Assert.Contains("example@@Notepad\tNotepad\tEdit text files\tAccessories\tFeatured\tUnsubscribed", lines);
                Assert.Contains("example@@Calc\tCalculator\tSums\tAccessories\tMandatory\tUnsubscribed", lines);
                Assert.Contains("example@@Handbook\tStaff handbook\t\t\tNotRecommended\tUnsubscribed", lines);
                // Warmup is served, but it must appear in neither the list nor the details.
                Assert.DoesNotContain(lines, l => l.StartsWith("example@@Warmup"));
                Assert.Contains(lines, l => l.StartsWith("example@@Notepad\tica30\tFeatured;\t.txt,.log\t"));
                Assert.Contains(lines, l => l.StartsWith("example@@Maps\tapplication/android\tapplication/android;\t\t"));

                // Skip(8) drops the eight list lines, which leaves the Notepad, Maps and Calc
                // details at 0, 1 and 2; columns 4 to 6 hold icon file paths.
                string[][] details = lines.Skip(8).Select(l => l.Split('\t')).ToArray();
                Assert.All(details[0].Skip(4).Take(3), file => Assert.StartsWith(run.DataFile("Images"), file));
                // Maps has only the icon in column 5; the other two columns are empty strings.
                Assert.Equal(new[] { "", "" }, new[] { details[1][4], details[1][6] });
                // Notepad's icon is the raw form and Maps' icon is the legacy form; the pixel
                // checks show that both were decoded with their colours and transparent corners.
                using (Bitmap raw = new Bitmap(details[0][5]))
                using (Bitmap legacy = new Bitmap(details[1][5]))
                {
                    Assert.Equal(Color.Blue.ToArgb(), raw.GetPixel(16, 25).ToArgb());
                    Assert.Equal(0, raw.GetPixel(1, 1).A);
                    Assert.Equal(Color.Lime.ToArgb(), legacy.GetPixel(16, 16).ToArgb());
                    Assert.Equal(0, legacy.GetPixel(0, 0).A);
                }
                // A list run with credentials comes first. The next run has empty input: the
                // details request for Paint fails and the exit code is 1, -stores after it still
                // prints, and the reason goes to standard error.
                run.SelfService(0, Alice, "-list");
                Assert.Equal(new[] { "example\tExample\tenabled" }, run.SelfService(1, "", "-details", "example@@Paint", "-stores"));
                Assert.Contains("Could not get the details of example@@Paint: Invalid credentials", run.Error);
            }
        }

        [Fact]
        public void RefreshInANewRunMergesIntoTheCachedResources()
        {
            string data = Path.GetTempFileName();
            // The test owns the data file, so it can rewrite the file while the same server keeps
            // running.
            File.WriteAllText(data, Data("Anchor", "Anchor", "Buoy", "Buoy", "Cove", "Cove"));
            using (PNAgentRun run = new PNAgentRun(data))
            {
                run.SelfService(0, Alice, "-add", "Example", run.Url, "-list");
                // Dock is added, Anchor is gone and Buoy is retitled. The next list is expected to
                // be sorted by id and to hold only what the server now offers, compared on id and
                // title alone.
                File.WriteAllText(data, Data("Dock", "Dock", "Cove", "Cove", "Buoy", "Buoy Two"));
                Assert.Equal(new[] { "example@@Buoy\tBuoy Two", "example@@Cove\tCove", "example@@Dock\tDock" },
                    run.SelfService(0, Alice, "-list").Select(l => string.Join("\t", l.Split('\t').Take(2))));
            }
        }

        /// <summary>A server's data offering the applications given as name, title pairs, in that order.</summary>
        private static string Data(params string[] namesAndTitles)
        {
            // Data reads Length / 2 pairs, so an odd trailing name is dropped. Every application
            // gets client type ica30 on host srv1, logon is by prompt, and the start menu and
            // desktop are off.
            return "<PNAgentServer><Config logonMethod=\"prompt\" startMenuDisplay=\"false\" desktopDisplay=\"false\"/>"
                + "<Users><User name=\"alice\" password=\"wonderland\"/></Users><Hosts><Host id=\"srv1\" address=\"127.0.0.1:1494\"/></Hosts><Applications>"
                + string.Concat(Enumerable.Range(0, namesAndTitles.Length / 2).Select(i => "<Application name=\"" + namesAndTitles[2 * i]
                    + "\" title=\"" + namesAndTitles[2 * i + 1] + "\" clientTypes=\"ica30\" host=\"srv1\"/>"))
                + "</Applications></PNAgentServer>";
        }

        [Fact]
        public void CredentialsAreAskedWhenTheServerRefusesAndAskedAgainAfterAWrongPassword()
        {
            using (PNAgentRun run = new PNAgentRun())
            {
                // The first logon gives a wrong password. Standard error is expected to show the
                // prompt twice along with the incorrect-password message, and the second logon is
                // expected to list as normal.
                string[] lines = run.SelfService(0, "alice\nwrong\n" + Alice, "-add", "Example", run.Url, "-list");
                Assert.Equal(2, Regex.Matches(run.Error, "Log on to Example").Count);
                Assert.Contains("The user name or password is incorrect.", run.Error);
                Assert.Contains("example@@Notepad\tNotepad\tEdit text files\tAccessories\tFeatured\tUnsubscribed", lines);
            }
        }
    }
}
