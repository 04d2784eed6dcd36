/*
 * Test provider whose resources live only in the in-memory ServerResources map, which Test
 * commands fill and edit. The constructor reads the name and both enable flags from the provider's
 * registry key. The two enable setters write their flag back under the user's registry key and
 * raise an "Enabled" change only when the effective Enabled value flips. Credential, reconnect and
 * configuration members are fixed stubs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Dazzle;
using Dazzle.DB;
using Dazzle.Model;
using Dazzle.ResourceProvider;
using Microsoft.Win32;

namespace DummyProvider
{
    public sealed class TestProvider : ProviderBase
    {
        private string id;

        public override IProviderFactory Factory
        {
            get { return TestProviderFactory.Static; }
        }
        public IDictionary<string, TestResource> ServerResources = new Dictionary<string, TestResource>();

        private bool _enabledByAdmin = true;
        private bool? _enabledUserOverride = true;

        public TestProvider(IGlobalState global, string id, RegistryKey key)
            : base(global, key, Tracer.Misc)
        {
            this.id = id;
            // A missing "name" value leaves FriendlyName null.
            this.FriendlyName = (string)key.GetValue("name");
            // Defaults to "True" when the value is absent; a value that is not "True" or "False"
            // makes bool.Parse throw a FormatException, which stops construction.
            this._enabledByAdmin = bool.Parse((string)key.GetValue("enabledByAdmin", bool.TrueString));
            this._enabledUserOverride = ((string)key.GetValue("enabledUserOverride", bool.TrueString)).ParseTriState();
        }

        /// <summary>
        /// Returns copies made through the copy constructor, so callers that change the returned
        /// resources leave ServerResources untouched; allowCredUi is ignored.
        /// </summary>
        protected override IList<IResource> GetResources(bool allowCredUi)
        {
            List<IResource> ret = new List<IResource>();
            foreach (TestResource rsrc in this.ServerResources.Values)
            {
                ret.Add(new TestResource(rsrc));
            }
            return ret;
        }

        public override string ID
        {
            get { return id; }
        }

        public override string FriendlyName { get; set; }
        public override string Description { get; set; }
        public override string ServiceRecordId { get; set; }
        public override string ConfigURL
        {
            // Fixed value; the setter discards whatever is assigned.
            get { return "uri:test"; }
            set { }
        }

        public override bool EnabledByAdmin
        {
            get
            {
                return this._enabledByAdmin;
            }
            set
            {
                // Enabled is read before the change so that a notification fires only when the
                // effective state changes, not on every flag change.
                bool oldState = this.Enabled;
                if (value != this._enabledByAdmin)
                {
                    this._enabledByAdmin = value;
                    try
                    {
                        // The flag is already updated in memory, so a missing key (skipped) or a
                        // failed write (logged) leaves memory and registry out of step until the
                        // next write.
                        using (var key = Registry.CurrentUser.OpenSubKey(base.RegistryKeyUnderCU, true))
                        {
                            if (key != null)
                                key.SetValue("enabledByAdmin", this._enabledByAdmin.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Misc.Error(e, "failed to write enabled by admin status to registry");
                    }
                    if (oldState != this.Enabled)
                        this.NotifyPropertyChanged("Enabled");
                }
            }
        }

        public override bool? EnabledUserOverride
        {
            get
            {
                return this._enabledUserOverride;
            }
            set
            {
                // Same pattern as EnabledByAdmin: snapshot Enabled, store, persist, then notify
                // only on an effective change.
                bool oldState = this.Enabled;
                if (value != this._enabledUserOverride)
                {
                    this._enabledUserOverride = value;
                    try
                    {
                        using (var key = Registry.CurrentUser.OpenSubKey(base.RegistryKeyUnderCU, true))
                        {
                            if (key != null)
                                key.SetValue("enabledUserOverride", this._enabledUserOverride.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Misc.Error(e, "failed to write enabled by user status to registry");
                    }
                    if (oldState != this.Enabled)
                        this.NotifyPropertyChanged("Enabled");
                }
            }
        }

        public override string ConfiguredByAdministator
        {
            // A string "false", not a bool; the setter ignores assignments.
            get { return "false"; }
            set { }
        }

        public override void FlushCredentials(bool keepUsername)
        {
            // nothing to do in Dum provider 
        }

        public override ReconnectStatus ReconnectUserSessions(bool allowCredUi, string name)
        {
            // Reports success without doing any work.
            return ReconnectStatus.CompletedSuccessfully;
        }



    }

}
