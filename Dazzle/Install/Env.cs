using System.Collections.Generic;
using Dazzle.BaseClassLibrary.Registry;
using Dazzle.DB;
using Microsoft.Win32;

namespace Dazzle.Install
{
    /// <summary>The machine as the installer side sees it.</summary>
    public static class Env
    {
        /// <summary>The registry roots, over the real registry.</summary>
        public static class Registry
        {
            public static IRegistryKey LocalMachine
            {
                get { return new RegistryKeyWrapper(Microsoft.Win32.Registry.LocalMachine); }
            }

            public static IRegistryKey CurrentUser
            {
                get { return new RegistryKeyWrapper(Microsoft.Win32.Registry.CurrentUser); }
            }
        }

        /// <summary>What is installed on the machine.</summary>
        public static class Installer
        {
            private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

            /// <summary>The user's uninstall entries that carry an ObrotroID.</summary>
            public static IEnumerable<InstalledAppData> InstalledApps
            {
                get
                {
                    List<InstalledAppData> apps = new List<InstalledAppData>();
                    using (RegistryKey uninstall = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(UninstallKey))
                    {
                        foreach (string name in uninstall == null ? new string[0] : uninstall.GetSubKeyNames())
                        {
                            using (RegistryKey app = uninstall.OpenSubKey(name))
                            {
                                string id = app == null ? null : app.GetValue("ObrotroID") as string;
                                if (id != null)
                                {
                                    apps.Add(new InstalledAppData { ObrotroId = id, DisplayName = app.GetValue("DisplayName") as string, DisplayIcon = app.GetValue("DisplayIcon") as string });
                                }
                            }
                        }
                    }
                    return apps;
                }
            }

            /// <summary>The install under this uninstall key is deployed for offline streaming. Not written yet: it comes with the installing side.</summary>
            public static bool GetRadeDeployApp_ByReg(string localRegistryKey)
            {
                throw new System.NotImplementedException();
            }
        }

        /// <summary>
        /// The default file-type association of an extension: the ProgID DazzleDefaultFTA&lt;ext&gt; that opens
        /// the file with a given program, listed under the extension's OpenWithProgIds (HKCU\Software\Classes).
        /// </summary>
        public static class InstallUtils
        {
            private const string ClassesKey = @"Software\Classes\";
            private const string DefaultFTAPrefix = "DazzleDefaultFTA";

            public static void CreateDefaultFileTypeAssociation(string ext, string program)
            {
                Tracer.Install.Trace("Default FTA {0} -> {1}", ext, program);
                using (RegistryKey command = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ClassesKey + DefaultFTAPrefix + ext + @"\shell\open\command"))
                {
                    command.SetValue("", "\"" + program + "\" \"%1\"");
                }
                using (RegistryKey progIds = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ClassesKey + ext + @"\OpenWithProgIds"))
                {
                    progIds.SetValue(DefaultFTAPrefix + ext, "");
                }
            }

            public static void RemoveDefaultFileTypeAssociation(string ext)
            {
                Tracer.Install.Trace("Remove default FTA {0}", ext);
                using (RegistryKey progIds = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClassesKey + ext + @"\OpenWithProgIds", true))
                {
                    if (progIds != null)
                    {
                        progIds.DeleteValue(DefaultFTAPrefix + ext, false);
                    }
                }
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(ClassesKey + DefaultFTAPrefix + ext, false);
            }
        }
    }

    /// <summary>An application installed from a store: its uninstall entry.</summary>
    public class InstalledAppData
    {
        public string ObrotroId { get; set; }

        public string DisplayName { get; set; }

        public string DisplayIcon { get; set; }
    }
}
