/*
 * Runs once at process start and decides whether this instance should clean up silently, hand
 * focus to an already running copy, or open the cleanup window. A second copy posts a registered
 * "CleanupSetFocus" message to the windows of any copy started from the same executable path, then
 * shuts down. Tracing is set up only after that check, so an error found during it is held and
 * logged afterwards. The command-line switches are then read in a fixed order: "-once",
 * "-noRestart", "-asAdmin", "-cleanAll", "-cleanUser". Any branch that performs a cleanup ends the
 * process before the window would be shown.
 */
namespace Cleanup
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Windows;    
    using Microsoft.Win32;
    using System.Security.Principal;
    using Dazzle.Model;

    using Dazzle.DB;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // Sets the taskbar identity only on version 6.1 or later: 6.1 passes the first
                // test, 6.0 fails it, and 10.0 passes through Major > 6. Any failure here is
                // swallowed so startup continues.
                if (Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor >= 1 || Environment.OSVersion.Version.Major > 6)
                {
                    NativeMethods.SetCurrentProcessExplicitAppUserModelID("Obrotro.Receiver.X1");
                }
            }
            catch { }

            // Tracing is not initialised yet, so an error from the instance check is kept here and
            // logged once TraceModule.Init has run.
            Exception registerException = null;

            // Check that that only one cleanup to run at any given time
            try
            {
                var currentProcess  = Process.GetCurrentProcess();
                var runningProcesses = Process.GetProcessesByName(currentProcess.ProcessName);

                // The list includes the current process, so a length above 1 means at least one
                // other process with the same name exists.
                if (runningProcesses.Length > 1)
                {
                    // We are duplicate
                    uint uMsg = NativeMethods.RegisterWindowMessage("CleanupSetFocus");

                    foreach (var p in runningProcesses)
                    {
                        // Only set focus for our process with identical path (as others may be running from upgrade)
                        if (p.MainModule.FileName.Equals(currentProcess.MainModule.FileName))
                        {
                            var windowList = new List<IntPtr>();

                            // EnumWindows walks the top-level windows and keeps the handles owned
                            // by process p. Messages are posted only after enumeration has
                            // finished.
                            NativeMethods.EnumWindows((hwnd, lParam) =>
                            {
                                int processId = 0;
                                NativeMethods.GetWindowThreadProcessId(hwnd, out processId);
                                if (processId == p.Id)
                                {
                                    windowList.Add(hwnd);
                                }

                                return true; // Continue
                            }, 0);

                            foreach (var w in windowList)
                            {
                                // The message id comes from a registered name, so the first
                                // instance's MainWindow.WndProc recognises it and activates its
                                // window.
                                NativeMethods.PostMessage(w, uMsg, IntPtr.Zero, IntPtr.Zero);
                            }
                        }
                    }
                    // Terminate self
                    Application.Current.Shutdown();
                    // Returning here skips trace setup and every switch below, so a duplicate
                    // never cleans anything.
                    return;
                }
            }
            catch (Exception ex)
            {
                registerException = ex;
            }

            // A tracing configuration is passed only when AutoTrace is on; otherwise null is
            // passed.
            string trace = Dazzle.Config.AutoTrace ? Dazzle.Config.DefaultTracingConfiguration : null;
            TraceModule.Init(Dazzle.Config.AnthemTraceDirectory, "log.conf", "CleanUp", e.Args, trace);

            // now its safe to trace registerException, if any
            if (registerException != null)
            {
                Tracer.CleanUp.Error(registerException, "Error looking for running instances");
            }

            // Allow external process to check the script completed
            try
            {
                // The cast lets IndexOf be used on the argument array. The expected id is the
                // argument after "-once"; if "-once" is the last argument, reading it throws, the
                // catch logs the error, and startup continues.
                int onceIndex = ((IList<string>)e.Args).IndexOf("-once");
                if (onceIndex != -1)
                {
                    string guid = e.Args[onceIndex + 1];
                    string completed = (string)RegUtils.GetValue(false, @"Software\Obrotro", "ReceiverCleanUpId", "");
                    // A match means the registry already holds this id, so the process exits with
                    // code 0 without cleaning.
                    if (completed == guid)
                    {
                        Tracer.CleanUp.Trace("Skip cleanup as 'once' registry key set to expected value");
                        Environment.Exit(0);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.CleanUp.Error(ex, "procssing -once");            
            }

            // Restart is on unless "-noRestart" is given, and it applies to both command-line
            // cleanup modes.
            bool restart = !e.Args.Contains("-noRestart");
            
            // Cleanup Manager disable
            if (!Dazzle.Config.EnableFactoryReset)
            {
                MessageBox.Show(Resource.Disabled, Resource.ObrotroReceiver, MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(-1);
            }

            // The elevated relaunch from MainWindow passes "-asAdmin"; if this process is not
            // actually elevated, it exits with code 0 and does nothing.
            if (e.Args.Contains("-asAdmin") && !Control.IsRunningAsAdmin)
            {
                Environment.Exit(0);
            }

            // "-cleanAll" is checked before "-cleanUser", so it wins when both are given. Each
            // branch exits right after cleanup without opening the window.
            if (e.Args.Contains("-cleanAll"))
            {
                // Cleanup Manager reset-all disable
                if (!Dazzle.Config.AllowAllMachineReset)
                {
                    MessageBox.Show(Resource.Disabled, Resource.ObrotroReceiver, MessageBoxButton.OK, MessageBoxImage.Error);
                    Environment.Exit(-1);
                }

                Control.Cleanup(true, restart);
                Environment.Exit(0);
            }


            if (e.Args.Contains("-cleanUser"))
            {
                Control.Cleanup(false, restart);
                Environment.Exit(0);
            }

            // No cleanup switch was given, so normal application startup continues.
            base.OnStartup(e);
            
        }
    }
}
