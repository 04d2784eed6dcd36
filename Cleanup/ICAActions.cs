/*
 * Resets the client's configuration. It always deletes two per-user subtrees under HKCU
 * Software\Obrotro. When perMachine is true, it also runs IcaConf.exe with an import/replace
 * command. GetIcaConfPath finds that program by probing install locations in a fixed order. The
 * tool is run hidden with its output drained, and this call blocks until it exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using Dazzle.Install;
using Dazzle.DB;
using Microsoft.Win32;

namespace Cleanup {
    public static class ICAActions {
        public static void ResetICAConfig(bool perMachine) {
            // Opened writable because the subtrees are deleted through this handle.
            using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Obrotro", true)) {
                RegUtils.DeleteSubKeyTree(key, "ICA Client", false);
                RegUtils.DeleteSubKeyTree(key, "Program Neighborhood Agent", false);
            }
            
            if (perMachine) {
                Control.RunBlock("icaconf", "IcaConf to reset configuration", () => {
                    string icaConfPath = GetIcaConfPath();
                    // GetIcaConfPath returns its last candidate even when that file is missing, so
                    // this check is the only thing that skips the reset when no IcaConf.exe
                    // exists.
                    if (!File.Exists(icaConfPath))
                        return;

                    // UseShellExecute must be false for redirection to work. Both streams are read
                    // asynchronously so the child cannot stall on full pipe buffers while
                    // WaitForExit waits. No handlers are attached, so the lines are thrown away,
                    // and the exit code is not checked.
                    using (var proc = Process.Start(new ProcessStartInfo(icaConfPath, "import --replace -f -all Configuration") {
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false
                    })) {
                        proc.BeginOutputReadLine();
                        proc.BeginErrorReadLine();
                        // Waits with no timeout; a child that never exits blocks this call.
                        proc.WaitForExit();
                    }
                });
            }
        }

        /// <summary>
        /// Returns the first candidate that exists, in this order: machine Program Files, its (x86)
        /// counterpart, two fixed C: paths, then five per-user layouts under %localappdata%. The
        /// last candidate is returned unchecked.
        /// </summary>
        private static string GetIcaConfPath() {
            string icaConfPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Obrotro\ICA Client\IcaConf.exe");
            if (File.Exists(icaConfPath))
                return icaConfPath;

            // Example: a 64-bit process gets "C:\Program Files" from ProgramFiles, so this becomes
            // "C:\Program Files (x86)\Obrotro\ICA Client\IcaConf.exe". Replace is case-sensitive.
            icaConfPath = icaConfPath.Replace("Program Files", "Program Files (x86)");
            if (File.Exists(icaConfPath))
                return icaConfPath;

            // Fixed drive-letter paths for when ProgramFiles points elsewhere. The lowercase
            // spelling makes no difference to File.Exists on a case-insensitive file system.
            icaConfPath = @"C:\program files (x86)\obrotro\ica client\icaconf.exe";
            if (File.Exists(icaConfPath))
                return icaConfPath;
            icaConfPath = @"C:\program files\obrotro\ica client\icaconf.exe";
            if (File.Exists(icaConfPath))
                return icaConfPath;

            //Obrotro receiver installation folder
            icaConfPath = Dazzle.Utils.ExpandEnvironmentVariables(@"%localappdata%\Obrotro\ICA Client\icaconf.exe");
            if (File.Exists(icaConfPath))
                return icaConfPath;

            //Obrotro receiver installation folder
            icaConfPath = Dazzle.Utils.ExpandEnvironmentVariables(@"%localappdata%\Obrotro\Program Files\ICA Client\icaconf.exe");
            if (File.Exists(icaConfPath))
                return icaConfPath;

            //Obrotro receiver installation folder
            icaConfPath = Dazzle.Utils.ExpandEnvironmentVariables(@"%localappdata%\Obrotro\Program Files (x86)\ICA Client\icaconf.exe");
            if (File.Exists(icaConfPath))
                return icaConfPath;

            icaConfPath = Dazzle.Utils.ExpandEnvironmentVariables(
                @"%localappdata%\Program Files\Obrotro\Receiver\icaconf.exe");
            if (File.Exists(icaConfPath))
                return icaConfPath;

            icaConfPath = Dazzle.Utils.ExpandEnvironmentVariables(
                @"%localappdata%\Program Files (x86)\Obrotro\Receiver\icaconf.exe");
            // Returned whether or not the file exists; the caller tests it.
            return icaConfPath;
        }
    }
}
