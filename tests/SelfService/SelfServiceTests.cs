/*
 * The self-service start (SelfService.exe) run as a process with its own home folder, so its own
 * HKCU registry: one test per TEST-store job.
 */
using Tests.PNAgent;
using Xunit;

namespace Tests.SelfService
{
    public class SelfServiceTests
    {
        /// <summary>
        /// startServer is false because these tests use only the test: store, not a server.
        /// </summary>
        private readonly PNAgentRun run = new PNAgentRun(startServer: false);

        private string[] Run(int expectedExitCode, params string[] args)
        {
            return run.SelfService(expectedExitCode, "", args);
        }

        [Fact]
        public void AddedTestStoreComesBackAfterRestart()
        {
            // The second Run is a new process, so the store listed there was read back from its
            // registry.
            Assert.Equal(new[] { "added mytest" }, Run(0, "-add", "My Test", "test:"));
            Assert.Equal(new[] { "mytest\tMy Test\tenabled" }, Run(0, "-stores"));
        }

        [Fact]
        public void ListingShowsEachChangeToTheTestStore()
        {
            // One process chains many steps. The first -list shows the three fresh resources, and
            // the second shows the rename, feature, delete, category and description changes.
            string[] lines = Run(0, "-add", "T", "test:", "-test", "chooseprovider", "t",
                "-test", "addresource", "a", "-test", "addresource", "b", "-test", "addresource", "c", "-list",
                "-test", "rename", "a", "Word", "-test", "featured", "t@@b", "yes", "-test", "delete", "c",
                "-test", "setcategory", "a", "Office", "-test", "description", "b", "Sheets", "-list", "-details", "t@@a");
            // Listing columns are the RID, name, description, category, recommended mode and
            // state. t@@c is gone from the second listing after the delete.
            Assert.Equal(new[]
            {
                "added t",
                "t@@a\tFriendlyName-a\tDescription-a\t\tNotRecommended\tUnsubscribed",
                "t@@b\tFriendlyName-b\tDescription-b\t\tNotRecommended\tUnsubscribed",
                "t@@c\tFriendlyName-c\tDescription-c\t\tNotRecommended\tUnsubscribed",
                "t@@a\tWord\tDescription-a\tOffice\tNotRecommended\tUnsubscribed",
                "t@@b\tFriendlyName-b\tSheets\t\tFeatured\tUnsubscribed",
                "t@@a\t\t\t\t\t\t\t"
            }, lines);
        }

        [Fact]
        public void SubscribedTestResourceIsSubscribed()
        {
            // The subscribe step prints the RID with its new state after the listing.
            Assert.Equal(new[] { "added t", "t@@a\tFriendlyName-a\tDescription-a\t\tNotRecommended\tUnsubscribed", "t@@a\tSubscribed" },
                Run(0, "-add", "T", "test:", "-test", "chooseprovider", "t", "-test", "addresource", "a", "-list", "-subscribe", "t@@a"));
        }

        [Fact]
        public void BadUrlIsRefused()
        {
            // With exit code 1, -stores prints nothing, and the next run shows that no store was
            // kept.
            Assert.Empty(Run(1, "-add", "Bad", "notaurl", "-stores"));
            Assert.Empty(Run(0, "-stores"));
        }

        [Fact]
        public void SwitchingTheStoreOffHidesItsResources()
        {
            Run(0, "-add", "T", "test:");
            // While the store is disabled, -list prints no resources, and the only output is the
            // store shown as disabled.
            Assert.Equal(new[] { "t\tT\tdisabled" }, Run(0, "-test", "addresource", "t@@a", "-disable", "t", "-list", "-stores"));
            // The disabled state survives into a new process.
            Assert.Equal(new[] { "t\tT\tdisabled" }, Run(0, "-stores"));
            // Once the store is enabled again, its resource is listed.
            Assert.Equal(new[] { "t@@a\tFriendlyName-a\tDescription-a\t\tNotRecommended\tUnsubscribed" },
                Run(0, "-enable", "t", "-test", "addresource", "t@@a", "-list"));
        }
    }
}
