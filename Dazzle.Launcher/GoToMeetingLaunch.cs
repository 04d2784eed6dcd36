/*
 * Finds the meeting client's launcher executable and starts it with a given command line,
 * reporting Success or Error. Launch asks GetGoToMeetingExecutableFilename for a path. That path
 * comes from the folder of the uninstall entry read through GoToMeetingRegistrySettings, switched
 * to the active version's folder when one is recorded, and kept only if the file exists.
 * TryRunExecutable then starts the process. Failures along the way are logged and turned into a
 * null path or a false result rather than thrown.
 */
using System;
using System.Diagnostics;
using System.IO;
using Dazzle.DB;

namespace Dazzle.Launcher {
    public static class GoToMeetingLaunch {
        private const string GO_TO_MEETING_EXECUTABLE = "g2mstart.exe";

        internal static LaunchResult Launch(string cmdline) {
            string goToMeetingFilename = GetGoToMeetingExecutableFilename();
            if(goToMeetingFilename == null)
                return LaunchResult.Error;

            if(!TryRunExecutable(goToMeetingFilename, cmdline))
                return LaunchResult.Error;

            return LaunchResult.Success;
        }

        private static string GetGoToMeetingExecutableFilename() {
            try {
                string fileName = Path.Combine(GetGoToMeetingDirectory(), GO_TO_MEETING_EXECUTABLE);
                // Returns null when the file is missing; a null directory from
                // GetGoToMeetingDirectory makes Path.Combine throw, which the catch also turns
                // into null.
                return File.Exists(fileName) ? fileName : null;
            } catch(Exception e) {
                Tracer.Launch.Error(e, "Error while finding GTM executable name");
                return null;
            }
        }

        private static string GetGoToMeetingDirectory() {
            string goToMeetingDirectory = GetCachedGoToMeetingExecutableDirectory();
            if(goToMeetingDirectory == null)
                return null;

            return UpdateVersionInGoToMeetingDirectory(goToMeetingDirectory);
        }

        private static string GetCachedGoToMeetingExecutableDirectory() {
            ExecutableData gotoMeetingUninstallData = GoToMeetingRegistrySettings.GetUninstallProgram();
            if(gotoMeetingUninstallData == null || string.IsNullOrEmpty(gotoMeetingUninstallData.Filename))
                return null;

            return Path.GetDirectoryName(gotoMeetingUninstallData.Filename);
        }

        private static string UpdateVersionInGoToMeetingDirectory(string programdirectory) {
            int versionNumber = GoToMeetingRegistrySettings.GetActiveVersion();
            if(IsVersionLookUpFailed(versionNumber))
                return programdirectory;

            // Swaps the last folder of the uninstall directory for the version number, e.g.
            // directory C:\Apps\Client\100 and active version 250 give C:\Apps\Client\250.
            return Path.Combine(Path.GetDirectoryName(programdirectory), versionNumber.ToString());
        }

        private static bool IsVersionLookUpFailed(int version) {
            return version == 0;
        }

        private static bool TryRunExecutable(string goToMeetingFilename, string cmdline) {
            Tracer.Launch.Trace("Start GotoMeeting at {0}", goToMeetingFilename);
            try {
                // Process.Start can return null without throwing, so a null result also counts as
                // failure.
                return Process.Start(goToMeetingFilename, cmdline) != null;
            } catch(Exception e) {
                Tracer.Launch.Error(e, "Failed to launch");
            }
            return false;
        }
    }
}
