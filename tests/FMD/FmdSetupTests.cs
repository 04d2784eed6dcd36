/*
 * Dazzle.FMD: the follow-me-data setup as the start joins it. SelfService.exe refreshes a PNAgent store (the
 * stand-in server with the test's data), whose description keywords reach its resources.
 */
using System.IO;
using Tests.PNAgent;
using Xunit;

namespace Tests.FMD
{
    public class FmdSetupTests
    {
        private const string SsoKey = @"SOFTWARE\Obrotro\ShareFile\SSO";

        /// <summary>Refreshes a store of one application whose description ends in KEYWORDS:keywords; true when the values were written.</summary>
        private static bool RefreshWrites(string keywords)
        {
            string data = Path.GetTempFileName();
            File.WriteAllText(data, "<PNAgentServer><Config logonMethod=\"prompt\" startMenuDisplay=\"false\" desktopDisplay=\"false\"/>"
                + "<Users><User name=\"alice\" password=\"pw\"/></Users><Applications><Application name=\"Files\" title=\"Files\""
                + " description=\"Your files KEYWORDS:" + keywords + "\" clientTypes=\"ica30\"/></Applications></PNAgentServer>");
            using (PNAgentRun run = new PNAgentRun(data))
            {
                Assert.Contains("files@@Files\tFiles\tYour files\t\tNotRecommended\tUnsubscribed", run.SelfService(0, "alice\npw\n", "-add", "Files", run.Url, "-list"));
                if (!run.KeyExists(@"SOFTWARE\Obrotro\ShareFile"))
                {
                    return false;
                }
                Assert.Equal("0", run.RegistryValue(SsoKey, "UserConfigurable"));
                return run.RegistryValue(SsoKey, "Method") == "receiver";
            }
        }

        [Fact]
        public void RefreshWritesTheSignOnValuesOnlyWhenAResourceCarriesTheUrl()
        {
            Assert.True(RefreshWrites("Auto FollowMeDataAccess=https://files.example/"));
            Assert.False(RefreshWrites("Auto"));
            Assert.False(RefreshWrites("Auto FollowMeDataAccess="));
        }
    }
}
