using System;
using Microsoft.Win32;

namespace Dazzle.Model
{
    /// <summary>
    /// A store's settings: values of its registry key's subkey Properties (HKCU), written by the
    /// store from its server's configuration. A missing value reads as false or "".
    /// </summary>
    public class ProviderSettings
    {
        public bool AutoReinstallModifiedApps { get; private set; }

        public bool TreatAsMandatory { get; private set; }

        public bool UseCategoryAsStartMenuPath { get; private set; }

        public bool UseCategoryAsDesktopPath { get; private set; }

        public bool UseDifferentPathsforStartmenuAndDesktop { get; private set; }

        public bool PutShortcutsOnDesktop { get; private set; }

        public bool PutShortcutsInStartMenu { get; private set; }

        public bool DontCreateAddRemoveEntry { get; private set; }

        /// <summary>The folder under the Programs menu that takes the store's shortcuts (value StartMenuDir).</summary>
        public string StartMenuRootUnderPrograms { get; private set; }

        public string DesktopRoot { get; private set; }

        /// <summary>The shortcut names; {0} is the resource's name.</summary>
        public string StartMenuNameFormatString { get; private set; }

        public string DesktopNameFormatString { get; private set; }

        /// <summary>Reads the settings from the key at keyPath under HKCU; a store without a key gives a path that starts with '\' and has the defaults.</summary>
        public void ReInit(string keyPath)
        {
            using (RegistryKey key = keyPath.StartsWith("\\") ? null : Registry.CurrentUser.OpenSubKey(keyPath))
            {
                Func<string, string, string> read = (name, defaultValue) => key == null ? defaultValue : key.GetValue(name, defaultValue).ToString();
                Func<string, bool> flag = name => read(name, "").Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase);
                AutoReinstallModifiedApps = flag("AutoReinstallModifiedApps");
                TreatAsMandatory = flag("TreatAsMandatory");
                UseCategoryAsStartMenuPath = flag("UseCategoryAsStartMenuPath");
                UseCategoryAsDesktopPath = flag("UseCategoryAsDesktopPath");
                UseDifferentPathsforStartmenuAndDesktop = flag("UseDifferentPathsforStartmenuAndDesktop");
                PutShortcutsOnDesktop = flag("PutShortcutsOnDesktop");
                PutShortcutsInStartMenu = flag("PutShortcutsInStartMenu");
                DontCreateAddRemoveEntry = flag("DontCreateAddRemoveEntry");
                StartMenuRootUnderPrograms = read("StartMenuDir", "");
                DesktopRoot = read("DesktopRoot", "");
                StartMenuNameFormatString = read("StartMenuNameFormatString", "{0}");
                DesktopNameFormatString = read("DesktopNameFormatString", "{0}");
            }
        }

        /// <summary>"" for a folder under the Programs menu's Startup folder (its shortcuts would start at logon), else dir.</summary>
        public static string EnsureDirectoryIsNotUnderStartup(string dir)
        {
            string first = dir.TrimStart('\\', '/').Split('\\', '/')[0];
            return first.Equals("Startup", StringComparison.OrdinalIgnoreCase) ? "" : dir;
        }
    }
}
