/*
 * Dazzle.ResourceProvider: a resource's server state through XML, merging a newer version, the revoke rule and the
 * launch command line from the registry; then the rules they rest on.
 */
using System.Collections.Generic;
using System.Xml;
using Dazzle.Model;
using Dazzle.ResourceProvider;
using Microsoft.Win32;
using Xunit;

namespace Tests.ResourceProvider
{
    public class ResourceBaseTests
    {
        /// <summary>The smallest resource of a store that caches its resources.</summary>
        private sealed class Resource : ResourceBase
        {
            private readonly string rid;

            public Resource(string rid, string name = null, string description = null)
            {
                this.rid = rid;
                FriendlyName = name;
                Description = description;
            }

            /// <summary>
            /// Builds the resource from XML that SaveServerStateToXml wrote, as in the round-trip
            /// test.
            /// </summary>
            public Resource(XmlElement e) : base(e)
            {
            }

            public override string RID => rid;
            public override IProvider Provider => null;
            public override bool HaveSuitableClient => true;
            public override string ImageFile16 { get; protected set; }
            public override string ImageFile32 { get; protected set; }
            public override string ImageFile48 { get; protected set; }
            public override string ImageFile256 { get; protected set; }
            public override string ExtensionClientTypes => null;
            public override IEnumerable<string> FileExtensions => null;
            public override InstallerJob.Status Install(bool isInitialSubscribe, bool allowCredUI) => InstallerJob.Status.InstalledSuccessfully;
            public override string GetThumbprint() => null;
        }

        /// <summary>
        /// A resource in the state a server would report. Both the XML and the merge tests compare
        /// against these values.
        /// </summary>
        private static Resource Server()
        {
            Resource r = new Resource("s@@word", "Word", "Writes");
            r.ServerState = ServerSubscriptionState.Subscribed;
            r.Recommended = RecommendedMode.Featured;
            r.Keywords = "Auto;mandatory";
            r.ServerSideDisplayOrder = new OrderMarker("0007");
            r.PublishedCategories.Add("Office");
            r.PublishedCategories.Add("Text");
            return r;
        }

        [Fact]
        public void ServerStateSavedToXmlIsRestoredEqual()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement e = doc.CreateElement("resource");
            // Only the server state goes into the element. The RID is not saved here, and the
            // rebuilt resource is checked for the other fields.
            Server().SaveServerStateToXml(e);

            Resource back = new Resource(e);
            Assert.Equal("Word", back.FriendlyName);
            Assert.Equal("Writes", back.Description);
            Assert.Equal(ServerSubscriptionState.Subscribed, back.ServerState);
            // Featured comes back as Recommended after the XML round trip, while a merge keeps
            // Featured as it is.
            Assert.Equal(RecommendedMode.Recommended, back.Recommended);
            Assert.Equal("Auto;mandatory", back.Keywords);
            Assert.Equal("0007", back.ServerSideDisplayOrder.ToString());
            // The categories come back in the order they were added.
            Assert.Equal(new[] { "Office", "Text" }, back.PublishedCategories);
        }

        [Fact]
        public void NewerVersionIsMergedIn()
        {
            Resource held = new Resource("s@@word", "Old", "Old");
            // "Gone" is missing from the result, so the merge replaces the categories list rather
            // than adding to it.
            held.PublishedCategories.Add("Gone");
            held.State = SubscriptionState.Subscribed;

            held.MergeFromNewerVersion(Server());
            Assert.Equal("Word", held.FriendlyName);
            Assert.Equal("Writes", held.Description);
            Assert.Equal(ServerSubscriptionState.Subscribed, held.ServerState);
            Assert.Equal(RecommendedMode.Featured, held.Recommended);
            Assert.Equal(new[] { "Office", "Text" }, held.PublishedCategories);
            // A settled Subscribed state ends up Unsubscribed after the merge.
            Assert.Equal(SubscriptionState.Unsubscribed, held.State);

            // A resource in transition keeps its state.
            held.State = SubscriptionState.Subscribing;
            held.MergeFromNewerVersion(Server());
            Assert.Equal(SubscriptionState.Subscribing, held.State);
        }

        [Fact]
        public void RevokingASubscribedResourceLeavesItPendingRevocation()
        {
            Resource r = new Resource("s@@word");
            // The status name SubscriptionStatus_Revoked reads back as Revoked while the resource
            // is not subscribed.
            r.ServerState = ServerSubscriptionState.SubscriptionStatus_Revoked;
            Assert.Equal(ServerSubscriptionState.Revoked, r.ServerState);

            r.State = SubscriptionState.Subscribed;
            // Subscribing afterwards turns the revoked server state into pending revocation.
            Assert.Equal(ServerSubscriptionState.SubscriptionStatus_Pending_Revocation, r.ServerState);

            Resource subscribed = new Resource("s@@excel");
            // Here the state is set before the revocation, and it carries the
            // SubscribedAppIsDisabled flag too. The result is still pending revocation, so the
            // order and the extra flag make no difference.
            subscribed.State = SubscriptionState.Subscribed | SubscriptionState.SubscribedAppIsDisabled;
            subscribed.ServerState = ServerSubscriptionState.Revoked;
            Assert.Equal(ServerSubscriptionState.SubscriptionStatus_Pending_Revocation, subscribed.ServerState);
        }

        [Fact]
        public void MandatoryResourceCannotBeUnsubscribed()
        {
            Resource r = new Resource("s@@word");
            r.State = SubscriptionState.Subscribed;
            Assert.True(r.CanUnSubscribe);
            // Mandatory blocks unsubscribing and subscribing alike, even for a resource that is
            // already subscribed.
            r.Recommended = RecommendedMode.Mandatory;
            Assert.False(r.CanUnSubscribe);
            Assert.False(r.CanSubscribe);
        }

        [Fact]
        public void LaunchCommandLineIsFoundFromTheRegistry()
        {
            const string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
            // An uninstall entry with another ObrotroID sits among the keys, so the lookup must
            // match the ID and not take the first LaunchString it finds.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(uninstall + "OtherApp"))
            {
                key.SetValue("ObrotroID", "s@@other");
            }
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(uninstall + "WordApp"))
            {
                key.SetValue("ObrotroID", "s@@word");
                key.SetValue("LaunchString", "launch word");
            }
            // s@@paint has no uninstall entry, only a key under Native named by its RID, which is
            // the second place the lookup reads.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Dazzle\Native\s@@paint"))
            {
                key.SetValue("LaunchString", "launch paint");
            }
            try
            {
                Assert.Equal("launch word", new Resource("s@@word").LaunchCommandLine);
                Assert.Equal("launch paint", new Resource("s@@paint").LaunchCommandLine);
                // A RID found in neither place gives null.
                Assert.Null(new Resource("s@@none").LaunchCommandLine);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(uninstall + "OtherApp");
                Registry.CurrentUser.DeleteSubKeyTree(uninstall + "WordApp");
                // The whole Native tree is removed, not just the s@@paint key created above.
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Obrotro\Dazzle\Native");
            }
        }
    }
}
