/*
 * Removes SelfService apps and their traces from the current user's profile. The clean path finds
 * apps by their ObrotroID value in HKCU Uninstall and in Software\Obrotro\Dazzle\Native. It
 * removes rade packages first, then uninstalls each app through InstallAPI. The dirty path
 * bypasses the installer: it collects matching shortcuts, deletes them, and removes the registry
 * entries and directories directly. File associations are cleared by name prefix or by a recursive
 * sweep for "dazzle". Other methods here drop caches, legacy backups and user settings. Failures
 * are generally logged per item, so one bad entry does not stop the rest.
 */
using System;
using System.IO;
using System.Linq;
using Dazzle.DB;
using Dazzle.Model;
using Dazzle.ResourceProvider;
using Microsoft.Win32;

namespace Cleanup {
    public static class SSPActions {
        /// <summary>
        /// Prefix for default-handler entries. RemoveSSPApps_Dirty uses "Dazzle." instead, which
        /// does not match names that start "DazzleDefaultFTA", because of the dot.
        /// </summary>
        public static void CleanDefaultFTA() {
            CleanFTAByPrefix("DazzleDefaultFTA");
        }

        /// <summary>
        /// Works in two passes. First, for each extension that ScanRegistryForDefaultFTAs reports,
        /// it deletes the DazzleFTAChoice value and asks the installer to drop associations for the
        /// prefix. Second, it deletes every HKCU Software\Classes subkey whose name starts with the
        /// prefix. Each item fails on its own.
        /// </summary>
        private static void CleanFTAByPrefix(string prefix) {
            var installer = new Dazzle.Install.Installer();
            foreach (var fileExtension in Dazzle.Install.Env.InstallUtils.ScanRegistryForDefaultFTAs()) {
                try {
                    RegUtils.DeleteHKCUValue(@"Software\Classes\" + fileExtension, "DazzleFTAChoice");
                    installer.RemoveFileTypeAssociationByPrefix(fileExtension, prefix);
                } catch (Exception ex) {
                    Tracer.CleanUp.Error(ex, "failed to remove default fta for : {0}", fileExtension);
                }
            }
            // remove all progids
            using (Tracer.CleanUp.Block("Scan Registry for Default FTA handler progid")) {
                try {
                    // If Software\Classes cannot be opened, the scan ends through the outer catch.
                    using (RegistryKey classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true)) {
                        foreach (var className in classes.GetSubKeyNames()) {
                            // Example with prefix "Dazzle.": "Dazzle.App1" and "dazzle.doc" match,
                            // ignoring case, but "DazzleDefaultFTA.txt" does not.
                            if (className.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                                try {
                                    // Deleting inside the loop is fine, because GetSubKeyNames
                                    // returned a fixed array before iteration began.
                                    classes.DeleteSubKeyTree(className);
                                } catch (Exception ex) {
                                    Tracer.CleanUp.Error(ex, "Error - ignore");
                                }
                            }
                        }
                    }
                } catch (Exception ex) {
                    Tracer.CleanUp.Error(ex, "Error - ignore");
                }
            }
        }

        public static void UpdateShell() {
            Dazzle.Install.Env.InstallUtils.NotifyShellOfUpdate();
        }

        /// <summary>
        /// Runs in three stages: collect (id, registry path) pairs, remove rade packages for those
        /// entries, then uninstall each one. An exception outside the per-item handlers ends the
        /// whole method with a single log entry.
        /// </summary>
        public static void RemoveSSPApps_Clean() {
            try {
                using (Tracer.CleanUp.Block("CleanPrograms")) {
                    // Parallel lists: index i in both describes the same app. Entries are always
                    // added in pairs, and both loops below index them together, so the lists must
                    // stay aligned.
                    var allprogsrid = new System.Collections.Generic.List<string>();
                    var allprogsreg = new System.Collections.Generic.List<string>();
                    using (var un = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true)) {
                        if (un != null)
                            foreach (var s in un.GetSubKeyNames()) {
                                using (var key = un.OpenSubKey(s)) {
                                    if (key == null) {
                                        Tracer.CleanUp.Trace("Failed to open key {0}, ignore", s);
                                        continue;
                                    }

                                    var obrotroId = (string)key.GetValue("ObrotroID");
                                    // Subkeys without an ObrotroID value are ignored. An empty
                                    // string still counts here.
                                    if (obrotroId != null) {
                                        Tracer.CleanUp.Trace("Found app {0}", obrotroId);
                                        Tracer.CleanUp.Trace(" add to cleanup list");
                                        allprogsrid.Add(obrotroId);
                                        // Example: the key name
                                        // "HKEY_CURRENT_USER\Software\...\Uninstall\App1" loses
                                        // "HKEY_CURRENT_USER" plus the backslash, which leaves
                                        // "Software\...\Uninstall\App1", relative to the HKCU
                                        // hive.
                                        allprogsreg.Add(key.Name.Substring(Registry.CurrentUser.Name.Length + 1));
                                    }
                                }
                            }
                    }
                    // Same scan over the Native subkeys. An app found in both places gives two
                    // pairs.
                    using (var sshkey = Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Dazzle\Native", true)) {
                        if (sshkey != null)
                            foreach (var s in sshkey.GetSubKeyNames()) {
                                using (var key = sshkey.OpenSubKey(s)) {
                                    if (key == null) {
                                        Tracer.CleanUp.Trace("Failed to open key {0}, ignore", s);
                                        continue;
                                    }

                                    var obrotroId = (string)key.GetValue("ObrotroID");
                                    if (obrotroId != null) {
                                        Tracer.CleanUp.Trace("Found app {0}", obrotroId);
                                        Tracer.CleanUp.Trace(" add to cleanup list");
                                        allprogsrid.Add(obrotroId);
                                        allprogsreg.Add(key.Name.Substring(Registry.CurrentUser.Name.Length + 1));
                                    }
                                }
                            }
                    }

                    
                    // Rade removal comes before the uninstall loop. Only entries that
                    // GetRadeDeployApp_ByReg selects are passed to the DLL. The DLL's return code
                    // is ignored, and any exception, including one from loading the DLL, is logged
                    // per app.
                    Control.RunBlock("rade", "Remove rade app packages", () => {
                        for (int i = 0; i < allprogsreg.Count; i++) {
                            if (Dazzle.Install.Env.Installer.GetRadeDeployApp_ByReg(allprogsreg[i])) {
                                try {
                                    RadePnaDLL.RadePNA_OfflineAppDelete(allprogsrid[i]);
                                } catch (System.Exception ex) {
                                    Tracer.CleanUp.Error(ex, "rade cleanup (ignore)");
                                }
                            }
                        }
                    });

                    // Sets the shared ConfigMgrSupportEnabled setting before uninstalling, and
                    // this method never sets it back.
                    Dazzle.Config.ConfigMgrSupportEnabled = false;

                    // Only the id and the relative registry key change between the LocalResource
                    // objects built here; the other constructor arguments are fixed. A failed
                    // uninstall is logged and the loop moves on.
                    for (int i = 0; i < allprogsreg.Count; i++) {
                        try {
                            // regKey needs to be relative to CurrentUserHive
                            Dazzle.Install.InstallAPI.Uninstall(new LocalResource(null, allprogsrid[i], SubscriptionState.Subscribed, "name", "desc", null, null, allprogsreg[i], null, false, false, null));
                        } catch (Exception ex) {
                            Dazzle.DB.Tracer.CleanUp.Error(ex, "Error uninstalling {0}", allprogsreg[i]);
                        }
                    }
                }
            } catch (Exception ex) {
                Dazzle.DB.Tracer.CleanUp.Error(ex, "Error during cleanup");
            }
        }

        /// <summary>
        /// Removes app traces without the installer, in this order: list shortcuts to delete, add
        /// Startup-folder entries, delete registry uninstall keys, delete the listed files and
        /// their emptied folders, then remove directories and associations.
        /// </summary>
        public static void RemoveSSPApps_Dirty() {
            // Shared list: the first two RunBlock lambdas append shortcut paths to it, and the
            // loop after the registry block deletes those files.
            System.Collections.Generic.IList<string> filesToDelete = new System.Collections.Generic.List<string>();
            Control.RunBlock("shortcuts_dirty", "List shortcuts for removal", () => {
                foreach (var shortcut in ListAllShortcutsForPotentialRemoval()) {
                    try {
                        string targetPath = shortcut.TargetPath;
                        // Falls back to IconLocation when a shortcut has no target. Shortcuts with
                        // neither are skipped.
                        if (string.IsNullOrEmpty(targetPath))
                            targetPath = shortcut.IconLocation;

                        if (string.IsNullOrEmpty(targetPath))
                            continue;

                        targetPath = Dazzle.Utils.ExpandEnvironmentVariables(targetPath);
                        var targetDir = Path.GetDirectoryName(targetPath);
                        if (string.IsNullOrEmpty(targetDir))
                            continue;


                        // A shortcut is kept in one of three cases: its expanded target folder is
                        // the stub or store directory; it targets SelfService.exe with arguments
                        // starting "-launch"; or it targets pnagent.exe. The second and third
                        // tests read the raw TargetPath, not the expanded value.
                        if (targetDir.Equals(Dazzle.Config.CommonStubDirectory, StringComparison.OrdinalIgnoreCase) ||
                            targetDir.Equals(Dazzle.Config.AnthemStoreDirectory, StringComparison.OrdinalIgnoreCase)) {
                            Tracer.CleanUp.Trace("Delete SSP Stub shortcut {0}", shortcut.Location);
                            filesToDelete.Add(shortcut.Location);
                        } else if (shortcut.TargetPath.EndsWith("SelfService.exe", StringComparison.InvariantCultureIgnoreCase) &&
                                   shortcut.Arguments.StartsWith("-launch")) {
                            Tracer.CleanUp.Trace("Delete SSP stubless shortcut {0}", shortcut.Location);
                            filesToDelete.Add(shortcut.Location);
                        } else if (shortcut.TargetPath.EndsWith(@"\obrotro\ica client\pnagent.exe", StringComparison.InvariantCultureIgnoreCase)) {
                            Tracer.CleanUp.Trace("Delete PNA (receiver 3.4) stubless shortcut {0}", shortcut.Location);
                            filesToDelete.Add(shortcut.Location);
                        } else {
                            // Shortcuts matching none of the rules are only traced at verbose
                            // level.
                            Tracer.CleanUp.Trace(TraceKind.Verbose, "Skip shortcut {0}->{1}", shortcut.Location, targetPath);
                        }
                    } catch (Exception ex) {
                        // An exception on one shortcut skips only that shortcut.
                        Dazzle.DB.Tracer.CleanUp.Error(ex, "Reading shortcut (skip)");
                    }
                }
            });


            Control.RunBlock("startupgroup_dirty", "Clean Startup Group", () => {
                CleanupStartupGroup(filesToDelete);
            });


            Control.RunBlock("appregistry_dirty", "Clean app entries from registry", () => {
                // Key names are collected first and deleted after the enumeration. Each deletion
                // has its own try, so one failure leaves the others.
                using (var un = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", true)) {
                    if (un != null) {
                        var keysToDelete = new System.Collections.Generic.List<string>();
                        foreach (var s in un.GetSubKeyNames()) {
                            bool isSSPRegkey = false;
                            using (var key = un.OpenSubKey(s)) {
                                if (key == null) {
                                    Tracer.CleanUp.Trace("Failed to open sub key {0}", s);
                                    continue;
                                }

                                // Unlike the clean path, an empty ObrotroID here does not mark the
                                // key for deletion.
                                isSSPRegkey = !string.IsNullOrEmpty((string)key.GetValue("ObrotroID"));
                            }
                            if (isSSPRegkey) {
                                keysToDelete.Add(s);
                            }
                        }


                        foreach (var keyName in keysToDelete) {
                            Tracer.CleanUp.Trace("Delete reg key for " + keyName);
                            try {
                                un.DeleteSubKeyTree(keyName);
                            } catch (Exception ex) {
                                Tracer.CleanUp.Error(ex, "Error deleting reg key, ignore");
                            }
                        }
                    }
                }
            });

            // All-users and current-user Start Menu and Programs folders, passed with each deleted
            // file's folder to RemoveEmptyParentFoldersAbove.
            string[] rootCandidates = {
            Dazzle.Utils.GetAllUsersStartMenuDir(),
            Dazzle.Utils.GetAllUsersProgramsDir(),
            Dazzle.Utils.GetCurrentUserStartMenuDir(),
            Dazzle.Utils.GetCurrentUserProgramsDir()
            };

            foreach (var file in filesToDelete) {
                Tracer.CleanUp.Trace("Remove file " + file);
                try {
                    // The folder is taken before the file is deleted, so the parent cleanup starts
                    // at the right place.
                    var dir = Path.GetDirectoryName(file);
                    FileUtils.SafeDeleteFile(file);
                    Dazzle.Install.Uninstaller.RemoveEmptyParentFoldersAbove(dir, rootCandidates);
                } catch (Exception ex) {
                    Dazzle.DB.Tracer.CleanUp.Error(ex, "Error removing file, ignore");
                }
            }

            // Runs last, after shortcuts pointing into the store directory are already gone.
            Control.RunBlock("sspdirectories_dirty", "Remove Directories", () => {
                FileUtils.SafeDeleteDirectory(Dazzle.Config.AnthemStoreDirectory);

                // remove all sspapp related FTAs
                CleanFTAByPrefix("Dazzle.");
                FileUtils.SafeDeleteDirectory(Dazzle.Config.BatchFileDir);

                // ANF stuff
                FileUtils.SafeDeleteDirectory(@"%APPDATA%\obrotro\dazzle");
            });
        }

        /// <summary>
        /// Scans only the top level of the current user's Startup folder. A shortcut is added when
        /// its target file is selfserviceplugin.exe and its folder equals one of four install
        /// folders, compared ignoring case.
        /// </summary>
        private static void CleanupStartupGroup(System.Collections.Generic.IList<string> filesToDelete) {
            string startup = Environment.GetFolderPath(Environment.SpecialFolder.Startup);
            var shortcuts = Dazzle.Install.Env.Shortcuts.GetShortcuts(startup, SearchOption.TopDirectoryOnly);

            var sspinstalldir_appdata =
                Dazzle.Utils.ExpandEnvironmentVariables("%LOCALAPPDATA%\\Obrotro\\SelfService\\Program Files");
            // Example: "C:\Program Files" becomes "C:\Program Files\Obrotro\SelfServicePlugin",
            // and the next line yields "C:\Program Files (x86)\Obrotro\SelfServicePlugin".
            var sspinstalldir_program = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) +
                                        @"\Obrotro\SelfServicePlugin";
            var sspinstalldir_program_x86 = sspinstalldir_program.Replace("Program Files", "Program Files (x86)");

            System.Collections.Generic.IList<string> sspInstallLocations = new[] { Dazzle.Config.AnthemInstallDirectory, sspinstalldir_appdata, sspinstalldir_program, sspinstalldir_program_x86 };

            foreach (var shortcut in shortcuts) {
                string targetPath = shortcut.TargetPath;
                if (string.IsNullOrEmpty(targetPath))
                    continue;

                targetPath = Dazzle.Utils.ExpandEnvironmentVariables(targetPath);
                var targetDir = Path.GetDirectoryName(targetPath);
                var targetFilename = Path.GetFileName(targetPath);
                // Both the folder and the file name must match. A shortcut to
                // selfserviceplugin.exe somewhere else is left alone.
                if (sspInstallLocations.Contains(targetDir, StringComparer.OrdinalIgnoreCase) &&
                    targetFilename.Equals("selfserviceplugin.exe", StringComparison.OrdinalIgnoreCase)) {
                    filesToDelete.Add(shortcut.Location);
                }
            }
        }

        /// <summary>
        /// Lists shortcuts recursively under three roots and concatenates them in order: the
        /// current user's Start Menu (SpecialFolder.StartMenu), Quick Launch under roaming AppData,
        /// and the Desktop.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Dazzle.Install.IShortcut> ListAllShortcutsForPotentialRemoval() {
            string commonStartMenu = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);

            string quickLaunch = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Microsoft\Internet Explorer\Quick Launch");

            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

            var startMenuShortcuts = Dazzle.Install.Env.Shortcuts.GetShortcuts(commonStartMenu, SearchOption.AllDirectories);
            var quickLaunchShortcuts = Dazzle.Install.Env.Shortcuts.GetShortcuts(quickLaunch, SearchOption.AllDirectories);
            var desktopShortcuts = Dazzle.Install.Env.Shortcuts.GetShortcuts(desktop, SearchOption.AllDirectories);

            return startMenuShortcuts.Concat(quickLaunchShortcuts).Concat(desktopShortcuts);
        }

        /// <summary>
        /// Deletes only files in the top level of the store directory whose names match
        /// Backup-*.xml, ignoring case. A missing directory returns at once, and a listing failure
        /// is logged.
        /// </summary>
        public static void RemoveLegacyFiles() {
            if (!Directory.Exists(Dazzle.Config.AnthemStoreDirectory))
                return;
            try {
                string[] files = Directory.GetFiles(Dazzle.Config.AnthemStoreDirectory);
                foreach (var file in files) {
                    var fileName = Path.GetFileName(file);
                    // Example: "Backup-1.xml" and "backup-a.XML" are deleted; "Backup.xml" and
                    // "Old-Backup-1.xml" are not.
                    if (fileName.StartsWith("Backup-", StringComparison.OrdinalIgnoreCase) && 
                        fileName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) {
                        FileUtils.SafeDeleteFile(file);
                    }
                }
            } catch (Exception ex) {
                Tracer.CleanUp.Error(ex, "deleting file");
            }
        }

        public static void RemoveFTA_Dirty() {

            // Opened writable so the recursive sweep can delete through it; CleanClasses returns
            // at once if it is null.
            using (RegistryKey classes = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Classes", true)) {
                CleanClasses(classes);
            }
        }

        /// <summary>
        /// Depth-first sweep. A subkey whose name contains "dazzle", in any case, is deleted whole
        /// without descending into it; any other subkey is opened writable and swept. Then each
        /// value is deleted when its name or its string data contains "dazzle". Example: a value
        /// whose data points into a Dazzle folder is removed, while its key stays.
        /// </summary>
        private static void CleanClasses(RegistryKey key) {
            if (key == null)
                return;
            try {

                foreach (var subKey in key.GetSubKeyNames()) {
                    if (subKey.ToLower().Contains("dazzle")) {
                        // Progress and per-item failures go to the console, not to Tracer.
                        System.Console.Out.WriteLine("- Remove key " + key.Name + "\\" + subKey);

                        try {
                            key.DeleteSubKeyTree(subKey);

                        } catch (Exception) {
                            System.Console.Out.WriteLine("! failed to delete sub key");
                        }
                    } else {
                        // Each recursive call handles its own exceptions, so a failure deep down
                        // does not stop the sweep of sibling keys.
                        using (RegistryKey sub = key.OpenSubKey(subKey, true)) {
                            CleanClasses(sub);
                        }
                    }
                }

                foreach (var valName in key.GetValueNames()) {
                    // remove the value name itself
                    if (valName.ToLower().Contains("dazzle")) {
                        System.Console.Out.WriteLine("- Remove " + key.Name + "\\" + valName);
                        try {
                            key.DeleteValue(valName);
                        } catch (Exception) {
                            System.Console.Out.WriteLine("! failed to delete value");
                        }
                    } else {
                        // remove a value containing the key
                        var val = key.GetValue(valName) as string;
                        // Non-string data, such as DWORD or multi-string values, gives null from
                        // the as cast and is kept.
                        if (val != null && val.ToLower().Contains("dazzle")) {
                            System.Console.Out.WriteLine("- Remove " + key.Name + "\\" + valName);
                            try {
                                key.DeleteValue(valName);
                            } catch (Exception) {
                                System.Console.Out.WriteLine("! failed to delete value");
                            }
                        }
                    }
                }
            } catch (Exception ex) {
                // A failure while listing this key stops work on this key only; the caller's loop
                // continues.
                Tracer.CleanUp.Error(ex, "Cleaning registry " + key.Name);
            }
        }

        /// <summary>
        /// Deletes five directories, each with its own SafeDeleteDirectory call.
        /// </summary>
        public static void RemoveCachedData() {
            FileUtils.SafeDeleteDirectory(Dazzle.Config.CacheDirectory);
            FileUtils.SafeDeleteDirectory(Dazzle.Config.RawCacheDir);
            FileUtils.SafeDeleteDirectory(Dazzle.Config.ImageCacheDir);
            FileUtils.SafeDeleteDirectory(Dazzle.Config.TempDirectory);
            
            FileUtils.SafeDeleteDirectory(Dazzle.Config.AnthemLocalStoreDirectory);
        }

        /// <summary>
        /// An empty or missing InstallDir value decides the scope. In that case the whole
        /// Software\Obrotro\Dazzle tree is deleted. Otherwise the key stays, and only the Sites
        /// subtree and two values go.
        /// </summary>
        public static void CleanUserConfig() {
            if (string.IsNullOrEmpty(
                    (string)
                        RegUtils.GetValue(false, @"Software\Obrotro\Dazzle", "InstallDir",
                            null))) {
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Dazzle", false);
            } else {
                RegUtils.DeleteSubKeyTree(Registry.CurrentUser, @"Software\Obrotro\Dazzle\Sites", false);
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Dazzle", "FirstRunInstallDate");
                // This make Anthem forget that it had handled the FTAs, forcing re-registration of anchor handlers at first launch post cleanup
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Dazzle", "FTAShortcut");
                
            }
        }
    }
}
