using System;
using System.IO;
using System.Linq;
using Dazzle.DB;
using Microsoft.Win32;

namespace Dazzle.Install
{
    /// <summary>The file-type associations of the user (HKCU\Software\Classes).</summary>
    public class Installer
    {
        /// <summary>
        /// The extension is no longer opened by, nor offers, the ProgIDs whose names start with prefix; its
        /// key and OpenWithProgIds are removed when that leaves them empty.
        /// </summary>
        public void RemoveFileTypeAssociationByPrefix(string ext, string prefix)
        {
            Func<string, bool> ours = name => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
            string key = Env.InstallUtils.ClassesKey + ext;
            using (RegistryKey extension = Registry.CurrentUser.OpenSubKey(key, true))
            {
                if (extension == null)
                {
                    return;
                }
                if (ours(extension.GetValue("", "").ToString()))
                {
                    extension.DeleteValue("");
                }
                using (RegistryKey progIds = extension.OpenSubKey("OpenWithProgIds", true))
                {
                    foreach (string progId in progIds == null ? new string[0] : progIds.GetValueNames().Where(ours))
                    {
                        progIds.DeleteValue(progId);
                    }
                }
                DeleteIfEmpty(extension, "OpenWithProgIds");
                Tracer.Install.Trace("Removed the ProgIDs {0}* of {1}", prefix, ext);
            }
            DeleteIfEmpty(Registry.CurrentUser, key);
        }

        private static void DeleteIfEmpty(RegistryKey parent, string name)
        {
            using (RegistryKey key = parent.OpenSubKey(name))
            {
                if (key == null || key.ValueCount > 0 || key.SubKeyCount > 0)
                {
                    return;
                }
            }
            parent.DeleteSubKey(name);
        }
    }

    public static class Uninstaller
    {
        /// <summary>Removes dir and the folders above it while they are empty, up to the one of roots that holds it (kept); nothing when none holds it.</summary>
        public static void RemoveEmptyParentFoldersAbove(string dir, string[] roots)
        {
            string root = roots.Where(r => !string.IsNullOrEmpty(r)).Select(Path.GetFullPath)
                .FirstOrDefault(r => Path.GetFullPath(dir).StartsWith(r.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase));
            for (dir = Path.GetFullPath(dir); root != null && dir.Length > root.TrimEnd(Path.DirectorySeparatorChar).Length; dir = Path.GetDirectoryName(dir))
            {
                if (!Directory.Exists(dir) || Directory.EnumerateFileSystemEntries(dir).Any())
                {
                    return;
                }
                Directory.Delete(dir);
                Tracer.Install.Trace("Removed the empty folder {0}", dir);
            }
        }
    }
}
