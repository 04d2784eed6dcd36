using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dazzle.BaseClassLibrary.Registry;
using Dazzle.DB;
using Dazzle.Streaming;
using Microsoft.Win32;

namespace Dazzle.Install
{
    /// <summary>The machine as the installer side sees it.</summary>
    public static partial class Env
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
            internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

            /// <summary>Where an install that makes no uninstall entry keeps its entry instead (a mandatory resource's).</summary>
            internal const string NativeKey = @"Software\Obrotro\Dazzle\Native";

            /// <summary>The user's installs from stores: the entries under Uninstall and Native that carry an ObrotroID.</summary>
            public static IEnumerable<InstalledAppData> InstalledApps
            {
                get
                {
                    List<InstalledAppData> apps = new List<InstalledAppData>();
                    foreach (string parent in new[] { UninstallKey, NativeKey })
                    {
                        using (RegistryKey entries = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(parent))
                        {
                            foreach (string name in entries == null ? new string[0] : entries.GetSubKeyNames())
                            {
                                using (RegistryKey app = entries.OpenSubKey(name))
                                {
                                    string id = app == null ? null : app.GetValue("ObrotroID") as string;
                                    if (id != null)
                                    {
                                        apps.Add(new InstalledAppData { ObrotroId = id, DisplayName = app.GetValue("DisplayName") as string, DisplayIcon = app.GetValue("DisplayIcon") as string,
                                            RegistryKey = parent + "\\" + name, Thumbprint = app.GetValue("Thumbprint") as string });
                                    }
                                }
                            }
                        }
                    }
                    return apps;
                }
            }

            /// <summary>The install under this key (under HKCU) is deployed for offline streaming: its ObrotroID has a deployment record.</summary>
            public static bool GetRadeDeployApp_ByReg(string localRegistryKey)
            {
                using (RegistryKey app = localRegistryKey == null ? null : Microsoft.Win32.Registry.CurrentUser.OpenSubKey(localRegistryKey))
                {
                    string id = app == null ? null : app.GetValue("ObrotroID") as string;
                    return id != null && File.Exists(RadeUtils.DeploymentFile(id));
                }
            }
        }

        /// <summary>
        /// The default file-type association of an extension: the ProgID DazzleDefaultFTA&lt;ext&gt; that opens
        /// the file with a given program, listed under the extension's OpenWithProgIds (HKCU\Software\Classes).
        /// </summary>
        public static class InstallUtils
        {
            /// <summary>The user's file types and ProgIDs (HKCU), followed by a key's name.</summary>
            internal const string ClassesKey = @"Software\Classes\";
            private const string DefaultFTAPrefix = "DazzleDefaultFTA";

            public static void CreateDefaultFileTypeAssociation(string ext, string program)
            {
                Tracer.Install.Trace("Default FTA {0} -> {1}", ext, program);
                CreateFileTypeAssociation(ext, DefaultFTAPrefix + ext, "\"" + program + "\" \"%1\"", false);
            }

            /// <summary>The ProgID progId opens files with command and is listed under the extension's OpenWithProgIds; makeDefault: it is the extension's program.</summary>
            public static void CreateFileTypeAssociation(string ext, string progId, string command, bool makeDefault)
            {
                using (RegistryKey open = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ClassesKey + progId + @"\shell\open\command"))
                {
                    open.SetValue("", command);
                }
                using (RegistryKey progIds = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ClassesKey + ext + @"\OpenWithProgIds"))
                {
                    progIds.SetValue(progId, "");
                }
                if (makeDefault)
                {
                    using (RegistryKey extension = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ClassesKey + ext))
                    {
                        extension.SetValue("", progId);
                    }
                }
            }

            /// <summary>The extensions that open with, or offer, a ProgID of the program's own (its name starts with Dazzle).</summary>
            public static IEnumerable<string> ScanRegistryForDefaultFTAs()
            {
                List<string> extensions = new List<string>();
                using (RegistryKey classes = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ClassesKey))
                {
                    foreach (string name in classes == null ? new string[0] : classes.GetSubKeyNames().Where(n => n.StartsWith(".")))
                    {
                        using (RegistryKey extension = classes.OpenSubKey(name))
                        using (RegistryKey progIds = extension == null ? null : extension.OpenSubKey("OpenWithProgIds"))
                        {
                            if (extension != null && new[] { extension.GetValue("") as string }.Concat(progIds == null ? new string[0] : progIds.GetValueNames())
                                .Any(progId => progId != null && progId.StartsWith("Dazzle", StringComparison.OrdinalIgnoreCase)))
                            {
                                extensions.Add(name);
                            }
                        }
                    }
                }
                return extensions;
            }

            /// <summary>Tells the desktop shell that file type associations changed. Here no shell reads the program's registry, so there is nobody to tell.</summary>
            public static void NotifyShellOfUpdate()
            {
                Tracer.Install.Trace("File type associations changed");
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

        /// <summary>The entry's key, under HKCU.</summary>
        public string RegistryKey { get; set; }

        /// <summary>The resource's thumbprint when it was installed.</summary>
        public string Thumbprint { get; set; }
    }
}
