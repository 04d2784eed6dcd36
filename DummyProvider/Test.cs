/*
 * Keeps a static registry of test providers keyed by provider ID, plus a current provider that
 * resource commands act on. Factory calls register providers through AddProvider, and SetProvider
 * picks one of them. ProcessTestCommand takes a verb and an ID and dispatches to choosing a
 * provider, adding a resource or editing a resource. Resource IDs can be plain IDs, which use the
 * current provider, or provider-qualified RIDs, which switch the current provider first.
 */
using System;
using System.Collections.Generic;
using Dazzle.DB;
using Dazzle.Model;

namespace DummyProvider
{
    public static class Test
    {
        /// <summary>
        /// Null until SetProvider runs, directly or through a RID; plain resource IDs need it set.
        /// </summary>
        public static TestProvider CurrentProvider;
        private static IDictionary<string, TestProvider> _Providers;
        /// <summary>
        /// Created lazily on first access, so AddProvider and SetProvider never see a null
        /// dictionary.
        /// </summary>
        public static IDictionary<string, TestProvider> Providers
        {
            get
            {
                if (_Providers == null)
                {
                    _Providers = new Dictionary<string, TestProvider>();
                }
                return _Providers;
            }
        }
        public static IGlobalState global;

        public static void Init(IGlobalState global)
        {
            Test.global = global;
        }

        public static void SetProvider(string id)
        {
            // The dictionary indexer throws KeyNotFoundException for an unregistered ID.
            CurrentProvider = Providers[id];
        }

        public static TestResource GetResource(string id)
        {
            if (id.IndexOf("@@") != -1)
            {
                /* This looks like RID - it is of the format providerID @@ serverResourceID
                 * set provider based on that
                 */
                SetProvider(Dazzle.ResourceProvider.ResourceUtils.ProviderIdFromRID(id));
                id = Dazzle.ResourceProvider.ResourceUtils.IdWithinProviderFromRID(id);
            }
            TestResource rsrc;
            // The key is rebuilt in RID form, so "p1@@r7" and a plain "r7" with provider p1
            // current both look up "p1@@r7". TryGetValue leaves rsrc null when nothing matches.
            CurrentProvider.ServerResources.TryGetValue(CurrentProvider.ID + "@@" + id, out rsrc);
            return rsrc;
        }

        public static void AddResource(string id)
        {
            if (id.IndexOf("@@") != -1)
            {
                /* This looks like RID - it is of the format providerID @@ serverResourceID
                 * set provider based on that
                 */
                SetProvider(Dazzle.ResourceProvider.ResourceUtils.ProviderIdFromRID(id));
                id = Dazzle.ResourceProvider.ResourceUtils.IdWithinProviderFromRID(id);
            }
            TestResource rsrc = new TestResource(CurrentProvider, id);
            // Dictionary.Add throws on a duplicate RID, so adding the same resource twice fails
            // and ProcessTestCommand logs it.
            CurrentProvider.ServerResources.Add(rsrc.RID, rsrc);
        }

        public static void ProcessTestCommand(IList<string> args)
        {
            try
            {
                // Fewer than two arguments, or fewer than three for rename, description, featured
                // and setcategory, throws here or below, and the catch logs it.
                string verb = args[0];
                string id = args[1];
                if (verb == "chooseprovider")
                {
                    SetProvider(id);
                }
                else if (verb == "addresource")
                {
                    AddResource(id);
                }
                else
                {
                    // Runs before the verb is checked, so an unknown verb still switches the
                    // current provider when given a RID.
                    TestResource rsrc = GetResource(id);
                    if (verb == "rename")
                        rsrc.set_FriendlyName(args[2]);
                    else if (verb == "description")
                        rsrc.set_Description(args[2]);
                    else if (verb == "featured")
                    {
                        // Any value other than "yes" or "no" leaves Recommended unchanged.
                        if (args[2] == "yes")
                            rsrc.Recommended = RecommendedMode.Recommended;
                        else if (args[2] == "no")
                            rsrc.Recommended = RecommendedMode.DontCare;
                    }
                    else if (verb == "delete")
                        CurrentProvider.ServerResources.Remove(rsrc.RID);
                    else if (verb == "setcategory")
                    {
                        // Replaces all categories with the single one given.
                        rsrc.PublishedCategories.Clear();
                        rsrc.PublishedCategories.Add(args[2]);
                    }
                    else
                    {
                        Tracer.Misc.Error("Unknown test command {0}", verb);
                    }
                }
            }
            catch (Exception e)
            {
                Tracer.Misc.Error(e, "Error processing test command");
            }
        }

        internal static void AddProvider(TestProvider p)
        {
            // The indexer assignment replaces an existing provider with the same ID instead of
            // throwing.
            Providers[p.ID] = p;
        }
    }
}
