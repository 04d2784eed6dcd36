/*
 * Shuts down the client's processes in the current Windows session and starts SelfService.exe
 * again. KillProcesses_Clean only signals a named event and waits a fixed time for listeners to
 * exit. KillProcesses_Dirty force-kills any process still running under one of a fixed set of
 * names. Every failure is logged through Tracer.CleanUp and never rethrown, so callers can go on
 * to the next cleanup step.
 */
using Dazzle.Model;
using Dazzle.Install;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Dazzle.DB;
using System.Threading;

namespace Cleanup {
    public static class Actions {
        public static void KillProcesses_Clean() {
            // receiver support
            try {
                // Opens or creates the manual-reset event named Local\AppRStop in this session's
                // namespace and sets it. If no other process already holds a handle to that name,
                // disposing it here destroys the event, so only a process that already has it open
                // sees the signal.
                using (var stopReceiver = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\AppRStop")) {
                    stopReceiver.Set();
                }
                // Fixed three-second grace period for listeners to exit. Nothing checks that they
                // actually did.
                Thread.Sleep(3000);
            } catch (System.Exception ex) {
                Dazzle.DB.Tracer.CleanUp.Error(ex, "Trying to exit receier cleanly");
            }
        }

        public static void KillProcesses_Dirty() {
            try {
                Process[] allProcs = Process.GetProcesses();
                // Only processes with the caller's session id are matched, so the same programs
                // running in other users' sessions are left alone.
                int sessionId = Process.GetCurrentProcess().SessionId;
                IList<Process> victims = new List<Process>();
                string[] processNames = {
                                    "AuthManSvr",
                                    "SelfService",
                                    "SelfServicePlugin",
                                    "Receiver",
                                    "wfcrun32",
                                    "wfica32",
                                    "concentr",
                                    "PrefPanel",
                                    "nsload",
                                    "CDViewer"
                                };
                foreach (var proc in allProcs) {
                    // Uses an exact, case-sensitive comparison with ProcessName, which carries no
                    // ".exe" suffix.
                    if (proc.SessionId == sessionId && Array.Exists(processNames, name => name == proc.ProcessName)) {
                        victims.Add(proc);
                    }
                }

                // Receiver is killed first. The loop below reaches "Receiver" again, and
                // KillProcessByName's HasExited check skips it once it has gone.
                KillProcessByName(victims, "Receiver");
                foreach (var processName in processNames) {
                    KillProcessByName(victims, processName);
                }

            } catch (Exception ex) {
                Tracer.CleanUp.Error(ex, "Killing processes");
            }
        }

        /// <summary>
        /// Kills, one by one, every process in the list whose name equals name. Each attempt has
        /// its own try, so one process that cannot be queried or killed is logged and the rest
        /// still get killed.
        /// </summary>
        private static void KillProcessByName(IList<Process> processes, string name) {
            foreach (var proc in processes) {
                if (proc.ProcessName == name) {
                    try {
                        if (!proc.HasExited) {
                            Tracer.CleanUp.Trace("Killing process {0}: {1}", proc.Id, proc.ProcessName);
                            proc.Kill();
                        }

                    } catch (Exception ex) {
                        Tracer.CleanUp.Error(ex, "Failed to  kill process {0}", proc.Id);
                    }
                }
            }
        }

        /// <summary>
        /// With IsRxWeb set, the program is started with -showMyApps; otherwise it gets no
        /// arguments. A failed start logs only the path, and the exception itself is discarded.
        /// </summary>
        public static void RestartSSP() {
            // restart within the user session
            string startpath = Path.Combine(Dazzle.Config.AnthemInstallDirectory, "SelfService.exe");
            try {
                if (Dazzle.Config.IsRxWeb)
                    Process.Start(startpath, "-showMyApps");
                else Process.Start(startpath);
            } catch {
                Tracer.CleanUp.Error("Failed to start: " + startpath);
            }
        }
    }
}
