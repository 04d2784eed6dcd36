using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Dazzle.DB;
using Dazzle.Model;
using Microsoft.Win32;

namespace Dazzle.Install
{
    /// <summary>Installs resources on this machine (shortcuts, uninstall entry, file types).</summary>
    public static class InstallAPI
    {
        /// <summary>
        /// The client type a description's keywords name instead of the store's: a keyword that is a
        /// client type of the form application/xxx (a mobile application's), or null.
        /// </summary>
        public static string ImpliedClientTypeFromKeywords(string[] keywords)
        {
            return keywords == null ? null : keywords.FirstOrDefault(k => k.StartsWith("application/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A client of one of the types runs here: the session engine (ica30), the streaming player (rade) or the shell (content).</summary>
        public static bool HaveSuitableClient(IResource resource, ClientTypes clientTypes)
        {
            return clientTypes.Any(t => t == ClientTypes.ICA30 ? Config.ICALaunchMethod != ICALaunchMethod.None && File.Exists(Config.ObrotroICAPath)
                : t.StartsWith(ClientTypes.RADE) ? File.Exists(Config.ObrotroRadeProg) : t == "content");
        }

        /// <summary>
        /// Carries out the job after removing an earlier install of the resource: the launcher's
        /// arguments from XenAppInstaller's template; the icon file (in AnthemStoreDirectory);
        /// the entry (under Uninstall, or under Native when the job makes no uninstall entry) with
        /// ObrotroID, LaunchString, DisplayName, DisplayIcon and the job's registry properties; the
        /// shortcuts that run SelfService.exe -launch with those arguments; and, with EnableFTA, the
        /// file types as ProgIDs Dazzle.&lt;name&gt;.&lt;type&gt; that run it with -cmdline and the type's parameters.
        /// Failed when the template knows none of the resource's client types.
        /// </summary>
        public static InstallerJob.Status Install(InstallerJob job)
        {
            using (Tracer.Install.Block("Install {0}", job.CtxId))
            {
                bool preferOffline = false;
                if (!XenAppInstaller.ConfigureTemplate(job, ref preferOffline))
                {
                    Tracer.Install.Error("No launch for the client types {0} of {1}", job.ClientTypes, job.CtxId);
                    return InstallerJob.Status.Failed;
                }
                Uninstall(job.Resource);
                string launchString = Utils.ToArgList(job.LauncherProgramArgs);
                string name = EntryName(job.CtxId);
                job.AddRemoveProgramsRegistryKey = (job.CreateUninstallEntry ? Env.Installer.UninstallKey : Env.Installer.NativeKey) + "\\" + name;
                string icon = null;
                if (job.ProgramIcon != null)
                {
                    icon = Path.Combine(Config.AnthemStoreDirectory, name + ".ico");
                    Directory.CreateDirectory(Config.AnthemStoreDirectory);
                    File.WriteAllBytes(icon, job.ProgramIcon.Data);
                }
                using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(job.AddRemoveProgramsRegistryKey))
                {
                    entry.SetValue("ObrotroID", job.CtxId);
                    entry.SetValue("LaunchString", launchString);
                    entry.SetValue("DisplayName", job.ProgramName);
                    foreach (KeyValuePair<string, object> property in job.RegPropertiesToAdd.Concat(new[] { new KeyValuePair<string, object>("DisplayIcon", icon) }).Where(p => p.Value != null))
                    {
                        entry.SetValue(property.Key, property.Value);
                    }
                }
                ShellLink link = new ShellLink { TargetPath = LauncherPath, Arguments = "-launch " + launchString, IconLocation = icon };
                if (job.StartMenuEntry.StartMenuName != null)
                {
                    link.Save(Path.Combine(Utils.GetCurrentUserProgramsDir(), job.StartMenuEntry.PathUnderProgramsMenu, job.StartMenuEntry.StartMenuName + ".lnk"));
                }
                if (job.StartMenuEntry.DesktopName != null)
                {
                    link.Save(Path.Combine(DesktopDir, job.StartMenuEntry.PathUnderDesktop, job.StartMenuEntry.DesktopName + ".lnk"));
                }
                foreach (FileType type in Config.EnableFTA ? job.FileTypes : new FileType[0])
                {
                    foreach (FileExtension ext in type.Extensions)
                    {
                        Env.InstallUtils.CreateFileTypeAssociation(ext.Name, FileTypePrefix(job.ProgramName) + type.Name,
                            "\"" + link.TargetPath + "\" " + link.Arguments + " -cmdline " + type.Parameters, true);
                    }
                }
                return InstallerJob.Status.InstalledSuccessfully;
            }
        }

        /// <summary>
        /// Removes what the resource's install wrote: the shortcuts under the Programs menu and the desktop
        /// that run its launch string (and the folders they leave empty), its file types, its icon file and
        /// its entry (the resource's LocalRegistryKey, or the entry its RID names). False when there was none.
        /// </summary>
        public static bool Uninstall(IResource resource)
        {
            bool found = false;
            string name = EntryName(resource.RID);
            foreach (string key in new[] { resource.LocalRegistryKey, Env.Installer.UninstallKey + "\\" + name, Env.Installer.NativeKey + "\\" + name }.Where(k => k != null))
            {
                string launchString, displayName, icon;
                using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(key))
                {
                    if (entry == null)
                    {
                        continue;
                    }
                    launchString = entry.GetValue("LaunchString") as string;
                    displayName = entry.GetValue("DisplayName") as string;
                    icon = entry.GetValue("DisplayIcon") as string;
                }
                Tracer.Install.Trace("Uninstall {0}", key);
                string[] roots = { Utils.GetCurrentUserProgramsDir(), DesktopDir };
                foreach (IShortcut shortcut in roots.SelectMany(r => Env.Shortcuts.GetShortcuts(r, SearchOption.AllDirectories)).Where(s => s.Arguments == "-launch " + launchString))
                {
                    File.Delete(shortcut.Location);
                    Uninstaller.RemoveEmptyParentFoldersAbove(Path.GetDirectoryName(shortcut.Location), roots);
                }
                if (displayName != null)
                {
                    RemoveFileTypes(FileTypePrefix(displayName));
                }
                if (icon != null && File.Exists(icon))
                {
                    File.Delete(icon);
                }
                Registry.CurrentUser.DeleteSubKeyTree(key, false);
                found = true;
            }
            return found;
        }

        /// <summary>SelfService.exe, which shortcuts and file types start.</summary>
        private static string LauncherPath
        {
            get { return Path.Combine(Config.AnthemInstallDirectory, "SelfService.exe"); }
        }

        private static string DesktopDir
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
        }

        /// <summary>The name of a resource's entry and icon file: its RID, without path separators.</summary>
        private static string EntryName(string rid)
        {
            return rid.Replace('\\', '_').Replace('/', '_');
        }

        private static string FileTypePrefix(string programName)
        {
            return "Dazzle." + programName + ".";
        }

        /// <summary>Removes the ProgIDs that start with prefix and the extensions' references to them.</summary>
        private static void RemoveFileTypes(string prefix)
        {
            foreach (string ext in Env.InstallUtils.ScanRegistryForDefaultFTAs())
            {
                new Installer().RemoveFileTypeAssociationByPrefix(ext, prefix);
            }
            using (RegistryKey classes = Registry.CurrentUser.OpenSubKey(Env.InstallUtils.ClassesKey))
            {
                foreach (string name in classes == null ? new string[0] : classes.GetSubKeyNames().Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                {
                    Registry.CurrentUser.DeleteSubKeyTree(Env.InstallUtils.ClassesKey + name, false);
                }
            }
        }

        /// <summary>The job's launcher arguments: -s store, the launches, -ObrotroID rid; false when there is no launch.</summary>
        internal static bool SetLauncherArgs(InstallerJob job, List<string> launches)
        {
            if (launches.Count == 0)
            {
                return false;
            }
            job.LauncherProgramArgs = LauncherArgs(job.CtxId, launches);
            return true;
        }

        /// <summary>The launches between -s with the store of rid (store@@name) and -ObrotroID rid.</summary>
        internal static List<string> LauncherArgs(string rid, List<string> launches)
        {
            launches.InsertRange(0, new[] { "-s", rid.Substring(0, rid.IndexOf("@@", StringComparison.Ordinal)) });
            launches.AddRange(new[] { "-ObrotroID", rid });
            return launches;
        }
    }

    /// <summary>Installs of resources launched through ICA or streaming.</summary>
    public static class XenAppInstaller
    {
        /// <summary>
        /// The launcher's arguments that start the resource inName of the store in rid (store@@inName)
        /// through ICA: -s store -ica [-preLaunch] inName -ObrotroID rid [-cmdline cmdline].
        /// </summary>
        public static string GetIcaLaunchString(string rid, string inName, string cmdline = null, bool isPreLaunchSession = false)
        {
            List<string> args = new List<string> { "-ica" };
            if (isPreLaunchSession)
            {
                args.Add("-preLaunch");
            }
            args.Add(inName);
            return Utils.ToArgList(InstallAPI.LauncherArgs(rid, args)) + (cmdline == null ? "" : " -cmdline " + cmdline);
        }

        /// <summary>
        /// Fills the job's launcher arguments with a launch for each of its client types, in their order:
        /// -offlinerade rid, -onlinerade id, -ica id, -content address. preferOffline: the first is offline.
        /// </summary>
        public static bool ConfigureTemplate(InstallerJob job, ref bool preferOffline)
        {
            List<string> launches = new List<string>();
            foreach (string type in job.ClientTypes)
            {
                if (type == "radeOffline")
                {
                    launches.AddRange(new[] { "-offlinerade", job.CtxId });
                }
                else if (type == "radeOnline")
                {
                    launches.AddRange(new[] { "-onlinerade", job.IDForRadeLaunch });
                }
                else if (type == ClientTypes.ICA30)
                {
                    launches.AddRange(new[] { "-ica", job.IDForICALaunch });
                }
                else if (type == "content" && !string.IsNullOrEmpty(job.ContentAddress))
                {
                    launches.AddRange(new[] { "-content", job.ContentAddress });
                }
            }
            preferOffline = launches.FirstOrDefault() == "-offlinerade";
            return InstallAPI.SetLauncherArgs(job, launches);
        }
    }

    /// <summary>Installs of content resources.</summary>
    public static class ContentInstaller
    {
        /// <summary>Fills the job's launcher arguments: -content with its address.</summary>
        public static bool ConfigureTemplate(InstallerJob job)
        {
            return InstallAPI.SetLauncherArgs(job, string.IsNullOrEmpty(job.ContentAddress) ? new List<string>() : new List<string> { "-content", job.ContentAddress });
        }
    }

    /// <summary>A resource's icon as .ico file bytes, with the name it is shown under.</summary>
    public class IconFromRawBytes
    {
        public IconFromRawBytes(byte[] data, string name)
        {
            Data = data;
            Name = name;
        }

        public byte[] Data { get; private set; }

        public string Name { get; private set; }
    }

    /// <summary>The program that opens a file extension.</summary>
    public class DazzleFileTypeAssociation
    {
        public DazzleFileTypeAssociation(string extension)
        {
            Extension = extension;
        }

        public string Extension { get; private set; }

        /// <summary>The ProgID that opens the extension (HKCU\Software\Classes), or null.</summary>
        public string DefaultApp
        {
            get
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Env.InstallUtils.ClassesKey + Extension))
                {
                    return key == null ? null : key.GetValue("") as string;
                }
            }
        }
    }
}
