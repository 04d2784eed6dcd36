/*
 * 006: the follow-me-data setup joined to the start's state as SelfService.exe joins it. Neither store
 * type hands a resource's keywords on yet (the TEST store has no command for them, PNAgent has not
 * joined), so the store here is the test's own: one resource whose keywords the test sets.
 */
using System.Collections.Generic;
using Dazzle.FMD;
using Dazzle.Model;
using Dazzle.SelfService;
using DummyProvider;
using Microsoft.Win32;
using Xunit;

namespace Tests.FMD
{
    public class FmdSetupTests
    {
        private const string SsoKey = @"SOFTWARE\Obrotro\ShareFile\SSO";

        private sealed class KeywordStore : IProvider
        {
            private readonly List<IResource> resources = new List<IResource>();
            public string Keywords;

            public string ID { get { return "files"; } }
            public string FriendlyName { get { return "Files"; } }
            public bool Enabled { get { return true; } }
            public bool? EnabledUserOverride { get; set; }
            public IEnumerable<IResource> Resources { get { return resources; } }
            public ProviderSettings Settings { get { return null; } }
            public string ConfigURL { get { return null; } }
            public string ServiceRecordId { get { return null; } }
            public UserInfo GetUserInfo(bool allowCredUi) { return null; }

            public void RefreshResources(bool allowCredUi)
            {
                resources.Clear();
                resources.Add(new TestResource(this, "data") { Keywords = Keywords });
            }
        }

        [Fact]
        public void RefreshWritesTheSignOnValuesOnlyWhenAResourceCarriesTheUrl()
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Obrotro\ShareFile", false);
            GlobalState state = new GlobalState();
            FmdSetup.Init(state, null, false);
            KeywordStore store = new KeywordStore();
            state.Providers.Add(store);

            foreach (string keywords in new[] { null, "Auto;", "Auto;FollowMeDataAccess=;" })
            {
                store.Keywords = keywords;
                state.Refresh();
                Assert.Null(Registry.CurrentUser.OpenSubKey(SsoKey));
            }

            store.Keywords = "Auto;FollowMeDataAccess=https://files.example/;";
            state.Refresh();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(SsoKey))
            {
                Assert.Equal("receiver", key.GetValue("Method"));
                Assert.Equal(0, key.GetValue("UserConfigurable"));
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("UserConfigurable"));
            }
        }
    }
}
