/*
 * Test resource held in memory, identified by its provider's ID and its own ID joined as
 * "providerID@@id". New resources get names derived from their ID. The copy constructor then uses
 * MergeFromNewerVersion to take over the display state of another resource, which is how the
 * provider hands out copies. Install does no work and only marks the subscription as succeeded.
 * DbDumpChild and DbDumpSelf write the image paths and the base state into XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Dazzle;
using Dazzle.DB;
using Dazzle.Model;
using Dazzle.ResourceProvider;

namespace DummyProvider
{
    public sealed class TestResource : ResourceBase
    {
        private readonly string id;
        private IProvider provider;

        public TestResource(IProvider p, string id)
        {
            this.provider = p;
            this.id = id;
            // Default names come from the ID, for example ID "r7" gives "FriendlyName-r7" and
            // "Description-r7".
            this.FriendlyName = "FriendlyName-" + id;
            this.Description = "Description-" + id;
        }

        public TestResource(TestResource copyFrom) : this(copyFrom.provider, copyFrom.id)
        {
            // Runs after this(...), so the merged values replace the defaults that the other
            // constructor set.
            MergeFromNewerVersion(copyFrom);
        }

        public override IEnumerable<string> FileExtensions
        {
            get
            {
                return null;
            }
        }

        public override string RID
        {
            // Computed on each read from the provider's current ID, for example provider "p1" and
            // ID "r7" give "p1@@r7".
            get { return this.provider.ID + "@@" + id; }
        }

        public override IProvider Provider
        {
            get { return this.provider; }
        }

        public override bool HaveSuitableClient
        {
            get { return true; }
        }

        public override string ExtensionClientTypes
        {
            get { return null; }
        }

        public override string ImageFile16 { get; protected set; }
        public override string ImageFile32 { get; protected set; }
        public override string ImageFile48 { get; protected set; }
        public override string ImageFile256 { get; protected set; }

        public override void MergeFromNewerVersion(IResource newVersion)
        {
            FriendlyName = newVersion.FriendlyName;
            Description = newVersion.Description;
            // Clearing first makes the categories a replacement of the newer version's list, not
            // an addition to it.
            PublishedCategories.Clear();
            foreach (string c in newVersion.PublishedCategories)
            {
                PublishedCategories.Add(c);
            }
            ImageFile16 = newVersion.ImageFile16;
            ImageFile32 = newVersion.ImageFile32;
            ImageFile48 = newVersion.ImageFile48;
            ImageFile256 = newVersion.ImageFile256;
            Recommended = newVersion.Recommended;
            this.State = newVersion.State;
        }

        public override void DbDumpChild(XmlElement parent, string options)
        {
            XmlElement e = Utils.AppendChild(parent, "TestResource");
            DbDumpSelf(e, options);
        }

        public override void DbDumpSelf(XmlElement e, string options)
        {
            // The base dump is inside the try, so a failure there or in the image elements is
            // recorded as an "Exception" element holding the message instead of propagating.
            try
            {
                XmlElement imgs = Utils.AppendChild(e, "Images");
                Utils.AppendChild(imgs, "Img16").InnerText = this.ImageFile16;
                Utils.AppendChild(imgs, "Img32").InnerText = this.ImageFile32;
                Utils.AppendChild(imgs, "Img48").InnerText = this.ImageFile48;
                base.DbDumpSelf(e, options);
            }
            catch (Exception ex)
            {
                Utils.AppendChild(e, "Exception").InnerText = ex.Message;
            }
        }

        /// <summary>
        /// Used by the rename command in Test.ProcessTestCommand.
        /// </summary>
        internal void set_FriendlyName(string p)
        {
            FriendlyName = p;
        }

        /// <summary>
        /// Used by the description command in Test.ProcessTestCommand.
        /// </summary>
        internal void set_Description(string p)
        {
            Description = p;
        }

        public override string GetThumbprint()
        {
            return null;
        }

        public override InstallerJob.Status Install(bool isInitialSubscribe, bool allowCredUI)
        {
            // nothing to install for a test resource
            ResourceSubscriptionStateUtils.MarkSubscriptionSucceeded(this, isInitialSubscribe);
            return InstallerJob.Status.InstalledSuccessfully;
        }
    }
}
