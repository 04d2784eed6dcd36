using System;
using System.IO;
using Microsoft.Win32;

namespace Dazzle
{
    /// <summary>
    /// The program's settings: values under Software\Obrotro\Dazzle, read from HKCU, then HKLM,
    /// else the default.
    /// </summary>
    public static class Config
    {
        private const string SettingsKey = @"Software\Obrotro\Dazzle";

        private static object GetValue(string name)
        {
            foreach (RegistryKey root in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                using (RegistryKey key = root.OpenSubKey(SettingsKey))
                {
                    object value = key == null ? null : key.GetValue(name);
                    if (value != null)
                    {
                        return value;
                    }
                }
            }
            return null;
        }

        private static string GetString(string name, string defaultValue)
        {
            object value = GetValue(name);
            return value == null ? defaultValue : value.ToString();
        }

        /// <summary>A flag is "true"/"false" or a number, non-zero meaning true.</summary>
        private static bool GetBool(string name, bool defaultValue)
        {
            string value = GetString(name, null);
            bool flag;
            int number;
            if (bool.TryParse(value, out flag))
            {
                return flag;
            }
            return int.TryParse(value, out number) ? number != 0 : defaultValue;
        }

        /// <summary>Where the program keeps its own files (under the user's local application data).</summary>
        private static string DataDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrotro", "Dazzle"); }
        }

        public static bool TreatOfflineAppsAsOnline
        {
            get { return GetBool("TreatOfflineAppsAsOnline", false); }
        }

        public static string ObrotroRadeProg
        {
            get { return GetString("ObrotroRadeProg", ""); }
        }

        public static bool DemoMode
        {
            get { return GetBool("DemoMode", false); }
        }

        /// <summary>The RIDs of the demo resources, separated by ';'.</summary>
        public static string DemoResources
        {
            get { return GetString("DemoResources", ""); }
        }

        public static bool PreLaunchIsEnabled
        {
            get { return GetBool("PreLaunchIsEnabled", false); }
        }

        public static string CacheDirectory
        {
            get { return GetString("CacheDirectory", Path.Combine(DataDirectory, "Cache")); }
        }
    }
}
