/*
 * Reads the meeting client's per-user registry data under HKEY_CURRENT_USER: the active version
 * number from the Obrotro key, and the uninstall command from the Windows Uninstall entry.
 * GetUninstallProgram splits that command into an executable path and an argument list, packaged
 * as ExecutableData, which GoToMeetingLaunch uses to locate the program folder. Missing keys or
 * values yield 0 or null rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dazzle.DB;
using Microsoft.Win32;
using System.IO;

namespace Dazzle.Launcher {
    public static class GoToMeetingRegistrySettings {

        private const string GO_TO_MEETING_INSTALL_REGISTRY_KEY = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\GoToMeeting";
        private const string GO_TO_MEETING_REGISTRY_KEY = @"Software\Obrotro\GotoMeeting";
        private const string GO_TO_MEETING_ACTIVE_VERSION_REG_VALUE_NAME = "ActiveVersion";

        public static int GetActiveVersion() {
            // Stays 0 when the key or the ActiveVersion value is absent; callers treat 0 as a
            // failed lookup.
            int version = 0;
            using(RegistryKey gotoMeetingKey = Registry.CurrentUser.OpenSubKey(GO_TO_MEETING_REGISTRY_KEY)) {
                if(gotoMeetingKey != null) {
                    version = (int)gotoMeetingKey.GetValue(GO_TO_MEETING_ACTIVE_VERSION_REG_VALUE_NAME, 0);
                    Tracer.Launch.Trace("Looked for ActiveVersion of GTM from reg  {0}", version);
                }
            }
            return version;
        }

        public static bool IsGoToMeetingExecutableInstalled() {
            using(RegistryKey registryKey = Registry.CurrentUser.OpenSubKey(GO_TO_MEETING_INSTALL_REGISTRY_KEY)) {
                return registryKey != null;
            }
        }

        public static ExecutableData GetUninstallProgram() {
            string uninstallString = GetUinstallString();
            if(uninstallString != null)
                return ParseUninstallString(uninstallString);
            return null;
        }

        private static string GetUinstallString() {
            using(RegistryKey g2mKey = Registry.CurrentUser.OpenSubKey(GO_TO_MEETING_INSTALL_REGISTRY_KEY)) {
                if(g2mKey == null)
                    return null;

                // The as cast yields null if the value is missing or is not a string.
                return g2mKey.GetValue("UninstallString") as string;
            }
        }

        private static ExecutableData ParseUninstallString(string uninstallString) {
            List<string> tokens = new List<string>(Utils.Tokenize(uninstallString));
            if(tokens.Count > 1) {
                string combinedExecutable = tokens[0] + " " + tokens[1];
                if(File.Exists(combinedExecutable)) {
                    tokens[0] = combinedExecutable;
                    tokens.RemoveAt(1);
                }
            }
            // Runs after the two-token join, so tokens[0] may already be joined once; this covers
            // paths split into three pieces.
            if(tokens.Count > 2) {
                string combinedExecutable = tokens[0] + " " + tokens[1] + " " + tokens[2];
                if(File.Exists(combinedExecutable)) {
                    tokens[0] = combinedExecutable;
                    tokens.RemoveAt(1);
                    tokens.RemoveAt(1);
                }
            }

            string exec = tokens[0];
            tokens.RemoveAt(0);
            // Adds /silent only when it is not already among the arguments, so this step adds no
            // duplicate.
            if(!tokens.Contains("/silent"))
                tokens.Add("/silent");

            Tracer.Launch.Trace("UninstallString: {0}", uninstallString);
            Tracer.Launch.Trace("Parsed uninstall exec: {0}", exec);

            return new ExecutableData() { Filename = exec, ArgumentList = tokens };
        }
    }

    public class ExecutableData {
        public string Filename { get; set; }
        public IList<string> ArgumentList { get; set; }
        public string GetArgumentString() { return Utils.ToArgList(ArgumentList, 0); }
    }
}
