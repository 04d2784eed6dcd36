using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using Dazzle.DB;
using Microsoft.Win32;

namespace Cleanup {
    /// <summary>The reset itself, and what the window and App ask about the run.</summary>
    public static class Control {
        /// <summary>
        /// Resets the user (perMachine: also the session engine's configuration for the machine): stops the
        /// client, uninstalls the subscribed applications, removes what is left of them, the file types, the
        /// caches and the settings, records the id after -once on the command line (which App checks), and
        /// restarts self-service when asked.
        /// </summary>
        public static void Cleanup(bool perMachine, bool restart) {
            using (Tracer.CleanUp.Block("Cleanup perMachine={0} restart={1}", perMachine, restart)) {
                RunBlock("kill", "Stop the client", () => {
                    Actions.KillProcesses_Clean();
                    Actions.KillProcesses_Dirty();
                });
                RunBlock("apps", "Uninstall the subscribed applications", SSPActions.RemoveSSPApps_Clean);
                RunBlock("legacy", "Remove legacy files", SSPActions.RemoveLegacyFiles);
                RunBlock("apps_dirty", "Remove what is left of the applications", SSPActions.RemoveSSPApps_Dirty);
                RunBlock("fta", "Remove the default file type associations", SSPActions.CleanDefaultFTA);
                RunBlock("fta_dirty", "Remove the file type associations", SSPActions.RemoveFTA_Dirty);
                RunBlock("cache", "Remove cached data", SSPActions.RemoveCachedData);
                RunBlock("config", "Remove the self-service settings", SSPActions.CleanUserConfig);
                RunBlock("receiver_config", "Remove the receiver settings", ReceiverCoreActions.CleanUserConfig);
                RunBlock("ica", "Reset the ICA configuration", () => ICAActions.ResetICAConfig(perMachine));
                RunBlock("shell", "Notify the shell", SSPActions.UpdateShell);
                RunBlock("once", "Record the reset for -once", () => {
                    string[] args = Environment.GetCommandLineArgs();
                    int onceIndex = Array.IndexOf(args, "-once");
                    if (onceIndex != -1) {
                        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro")) {
                            key.SetValue("ReceiverCleanUpId", args[onceIndex + 1]);
                        }
                    }
                });
                if (restart) {
                    Actions.RestartSSP();
                }
            }
        }

        /// <summary>Runs one step of the reset; its failure is traced and the reset goes on.</summary>
        public static void RunBlock(string id, string description, Action body) {
            using (Tracer.CleanUp.Block("{0}: {1}", id, description)) {
                try {
                    body();
                } catch (Exception ex) {
                    Tracer.CleanUp.Error(ex, "{0} failed", id);
                }
            }
        }

        public static bool IsRunningAsAdmin {
            get { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
        }

        /// <summary>Runs this program again with args as administrator and waits for it; false when elevation was refused or the run failed.</summary>
        public static bool SwitchToElevated(string args) {
            try {
                using (var proc = Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, args) { Verb = "runas", UseShellExecute = true })) {
                    proc.WaitForExit();
                    return proc.ExitCode == 0;
                }
            } catch (Win32Exception ex) {
                Tracer.CleanUp.Error(ex, "Elevation refused");
                return false;
            }
        }

        /// <summary>The machine holds settings of the client for all users (HKLM), which only a reset for all users removes.</summary>
        public static bool HasPerMachineInstallOrSettings() {
            return RegUtils.HasRegKey(true, @"Software\Obrotro\Dazzle") || RegUtils.HasRegKey(true, @"Software\Obrotro\ICA Client");
        }
    }
}
