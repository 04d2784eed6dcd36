using Microsoft.Win32;

namespace Dazzle.DB
{
    /// <summary>Registry reads and deletes that tolerate missing keys; machine: HKLM, else HKCU.</summary>
    public static class RegUtils
    {
        private static RegistryKey Root(bool machine)
        {
            return machine ? Registry.LocalMachine : Registry.CurrentUser;
        }

        /// <summary>The value, or defaultValue when it or its key is missing.</summary>
        public static object GetValue(bool machine, string subKey, string name, object defaultValue)
        {
            using (RegistryKey key = Root(machine).OpenSubKey(subKey))
            {
                return key == null ? defaultValue : key.GetValue(name, defaultValue);
            }
        }

        public static bool HasRegKey(bool machine, string subKey)
        {
            using (RegistryKey key = Root(machine).OpenSubKey(subKey))
            {
                return key != null;
            }
        }

        /// <summary>Deletes subKey of parent and all below it; nothing when parent is null, or when the key is missing and not throwIfMissing.</summary>
        public static void DeleteSubKeyTree(RegistryKey parent, string subKey, bool throwIfMissing)
        {
            if (parent != null)
            {
                parent.DeleteSubKeyTree(subKey, throwIfMissing);
            }
        }

        /// <summary>Deletes the value of the HKCU key, when both are there.</summary>
        public static void DeleteHKCUValue(string subKey, string valueName)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(subKey, true))
            {
                if (key != null)
                {
                    key.DeleteValue(valueName, false);
                }
            }
        }
    }
}
