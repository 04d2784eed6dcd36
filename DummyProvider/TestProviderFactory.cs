/*
 * Factory for providers whose registry key has a "type" value of "TEST", exposed as the single
 * Static instance. Load builds a provider from an existing key, and Create writes a new subkey and
 * then builds one from it. Both store the global state in Test.global and register the provider
 * with Test.AddProvider, so Test commands can reach it.
 */
using System;
using Dazzle;
using Dazzle.DB;
using Dazzle.Model;
using Dazzle.ResourceProvider;
using Microsoft.Win32;

namespace DummyProvider
{
    public class TestProviderFactory : IProviderFactory
    {
        public const string PROVIDER_TYPE = "TEST";
        public static TestProviderFactory Static = new TestProviderFactory();

        private TestProviderFactory()
        {
        }

        public IProvider Load(IGlobalState mstate, RegistryKey key)
        {
            Object typeObj = key.GetValue("type", null);
            // Keys of any other type, or with no string "type" value, return null without touching
            // Test.
            if (typeObj != null && typeObj is string && (string)typeObj == PROVIDER_TYPE)
            {
                string id = key.Name;
                int ix = id.LastIndexOf('\\');
                // The provider ID is the last path segment of the key name, for example
                // "...\Stores\abc" gives "abc"; with no backslash, LastIndexOf gives -1 and the
                // whole name is kept.
                id = id.Substring(ix + 1);
                Test.global = mstate;
                TestProvider p = new TestProvider(mstate, id, key);
                Test.AddProvider(p);
                return p;
            }
            return null;
        }

        public IProvider Create(IGlobalState state, RegistryKey parentKey, string name, string configURL, string fromAdmin)
        {
            // validate the URL
            if (!ValidateURLFormat(configURL))
                return null;
            Test.global = state;
            // success. Write new subkey and return it.
            string id = Utils.StoreIdFromStoreName(name);
            Tracer.Misc.Trace("Test Provider, create new provider at id={0}", id);
            using (var key = parentKey.CreateSubKey(id))
            {
                key.SetValue("type", PROVIDER_TYPE);
                // Written before the constructor runs, because the constructor reads "name" from
                // this key.
                key.SetValue("name", name);
                TestProvider p = new TestProvider(state, id, key);
                Test.AddProvider(p);
                return p;
            }
        }

        public bool ValidateURLFormat(string configURL)
        {
            return (configURL == "test:");
        }

        public ValidateURLStatus ValidateURLEnteredByUser(string configURL, out string actualUrl, bool useNetwork)
        {
            actualUrl = configURL;
            // The URL is echoed back unchanged, and useNetwork is ignored.
            return ValidateURLFormat(configURL) ? ValidateURLStatus.OK_Public : ValidateURLStatus.BadFormat;
        }
    }
}
