/*
 * Starts the RADE client program, either offline from a package already received locally or online
 * from RAD content fetched from a store provider. Both paths first check that the configured
 * client executable exists. Each path then shows a LaunchProgressUI and checks for a user cancel
 * after its slowest step. Failures are mapped to LaunchResult values instead of being thrown. The
 * offline path writes a generated .rad file or falls back to command-line switches. The online
 * path hands the fetched content to LaunchWithRadFile, which rewrites it into a temp file and
 * starts the client on it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Dazzle.DB;
using Dazzle.Model;
using Dazzle.Streaming;

namespace Dazzle.Launcher
{
    internal static class RadeLaunch
    {
        /// <summary>
        /// Returns MissingSoftware or NotDownloaded before any window is shown. Otherwise the
        /// progress window stays open until the client process is started or the launch is
        /// abandoned.
        /// </summary>
        internal static LaunchResult LaunchOffline(string offlineid, string cmdline)
        {
            using (Tracer.Launch.Block("LaunchOffine {0} {1}", offlineid, cmdline))
            {
                if (Config.ObrotroRadeProg == null || !File.Exists(Config.ObrotroRadeProg))
                {
                    Tracer.Launch.Error("RADE client not avaiable");
                    return LaunchResult.MissingSoftware;
                }

                // Only a package in the Recieved state may launch, and any other status counts as
                // not downloaded.
                if (RadeDeployDownloader.Instance.GetPackageStatusForLaunch(offlineid) != PackageStatus.Recieved)
                {
                    Tracer.Launch.Error("App not downloaded");
                    return LaunchResult.NotDownloaded;
                }

                using (LaunchProgressUI progress = new LaunchProgressUI(offlineid))
                {
                    progress.Show();
                    string args = null;

                    // The .rad file route is optional. An unknown remote location,
                    // GetOfflineAppData returning false, or any exception all leave args null, so
                    // the command-line route below is used instead.
                    if (Config.LaunchRadeViaRadFile)
                    {
                        try
                        {
                            string packageLocalLocation, initialApp, friendlyName;
                            string packageRemoteLocation = RadeUtils.GetRemotePackageLocation(offlineid);
                            if (String.IsNullOrEmpty(packageRemoteLocation))
                                throw new Exception("do not know remote location");
                            if (RadeUtils.GetOfflineAppData(offlineid, out packageLocalLocation, out initialApp, out friendlyName))
                            {
                                // A null cmdline becomes an empty CommandLine value, and
                                // RemoveRadFile follows the RemoveRadFileOnLaunch setting.
                                string content = String.Format(
                                  "[RADE]\n" +
                                  "BrowserName={0}\r\n" +
                                  "CommandLine={1}\r\n" +
                                  "InitialApp={2}\r\n" +
                                  "PackageLocation={3}\r\n" +
                                  "RemoveRadFile={4}\r\n" +
                                  "FriendlyName={5}\r\n" +
                                  "LicenseType=Offline\r\n" +
                                  "PackageRemoteLocation={6}\r\n",
                                  offlineid,
                                  cmdline ?? "",
                                  initialApp,
                                  packageLocalLocation,
                                  Config.RemoveRadFileOnLaunch ? "yes" : "no",
                                  friendlyName,
                                  packageRemoteLocation);

                                // A fresh Guid name keeps launches from overwriting each other's
                                // file, and Encoding.Unicode writes it as UTF-16 with a byte order
                                // mark.
                                string file = Path.Combine(Config.TempDirectory, Guid.NewGuid() + ".rad");
                                File.WriteAllText(file, content, Encoding.Unicode);

                                args = Utils.ToArgList(new string[] { file }, 0);
                            }
                        }
                        catch (Exception ex)
                        {
                            Tracer.Launch.Error(ex, "Unable to create .rad file for launch");
                        }
                    }

                    if (args == null)
                    {
                        // Use commandline option version (means we have to keep the deployment directory in existance)
                        args = "/Offline:\"" + offlineid + "\"";

                        // commandline
                        if (cmdline != null)
                        {
                            // A value already wrapped in quotes is passed as is, and any other
                            // value gets quotes added, so both a b and "a b" give /cmdline:"a b".
                            // The two-character value "" fails the length test and is wrapped
                            // again.
                            if (cmdline.Length > 2 && cmdline[0] == '"' && cmdline[cmdline.Length - 1] == '"')
                            {
                                args += " /cmdline:" + cmdline;
                            }
                            else
                            {
                                args += " /cmdline:\"" + cmdline + "\"";
                            }
                        }
                    }

                    // check for cancel after potentially long process creating rad file
                    if (progress.Cancelled)
                    {
                        Tracer.Launch.Trace("Launch cancelled by user");
                        return LaunchResult.Cancelled;
                    }

                    Tracer.Launch.Trace("Start Rade using {0}", args);

                    // launch
                    try
                    {
                        // Process.Start does not wait for the client to finish, so only a failure
                        // to start it maps to Error.
                        Process.Start(Config.ObrotroRadeProg, args);
                    }
                    catch (Exception ex)
                    {
                        Tracer.Launch.Error(ex, "Failed to launch");
                        return LaunchResult.Error;
                    }

                    // Success means only that the client process was started, not that the app
                    // ran.
                    return LaunchResult.Success;
                }
            }
        }

        /// <summary>
        /// Fetches RAD content from the store and launches it. CommsError flags become Cancelled or
        /// CertificateError, and any other failure becomes Error.
        /// </summary>
        internal static LaunchResult LaunchOnline(IProvider store, string internalResourceId, string obrotroId, string cmdline)
        {
            using (Tracer.Launch.Block("LaunchOnline {0} {1}", obrotroId, cmdline))
            {
                if (Config.ObrotroRadeProg == null || !File.Exists(Config.ObrotroRadeProg))
                {
                    Tracer.Launch.CallCompletedWithError("Rade client not installed");
                    return LaunchResult.MissingSoftware;
                }

                // Only a provider implementing IRADProvider can supply RAD content, so any other
                // store is rejected before the progress window appears.
                IRADProvider radprov = store as IRADProvider;
                if (radprov == null)
                {
                    Tracer.Launch.Error("Provider not able to deal with RADE apps");
                    return LaunchResult.Error;
                }

                using (LaunchProgressUI progress = new LaunchProgressUI(obrotroId))
                {
                    progress.Show();
                    string radfile;

                    try
                    {
                        radfile = radprov.GetRadFile(internalResourceId, true);
                    }
                    catch (CommsError ce)
                    {
                        // This handler must come before the general Exception handler, because C#
                        // rejects a specific catch placed after a general one. Cancellation is
                        // checked before the certificate flag.
                        Tracer.Launch.Error(ce, "Failed to get RAD file");

                        if (ce.WasCancelled)
                            return LaunchResult.Cancelled;
                        else if (ce.WasCertificateError)
                            return LaunchResult.CertificateError;
                        else
                            return LaunchResult.Error;
                    }
                    catch (Exception ex)
                    {
                        Tracer.Launch.Error(ex, "Failed to get RAD file");

                        return LaunchResult.Error;
                    }

                    // check for cancel after rad download
                    if (progress.Cancelled)
                    {
                        Tracer.Launch.Trace("Launch cancelled by user");
                        return LaunchResult.Cancelled;
                    }

                    // Whether a deployed package exists for online launch is decided from the
                    // fetched RAD content, not from the resource id.
                    if (!RadeDeployDownloader.Instance.CheckPackageAvailableForOnlineLaunch(radfile))
                    {
                        Tracer.Launch.CallCompletedWithError("No package available for online Rade launch");
                        return LaunchResult.Error;
                    }

                    try
                    {
                        // launch
                        LaunchWithRadFile(radfile, cmdline);
                    }
                    catch (Exception ex)
                    {
                        // Failures in writing the temp file and in starting the client both end up
                        // here.
                        Tracer.Launch.Error(ex, "Failed to launch rad file");
                        return LaunchResult.Error;
                    }

                    return LaunchResult.Success;
                }
            }
        }

        /// <summary>
        /// Copies the RAD content line by line into a new temp .rad file, forcing RemoveRadFile=yes
        /// and splicing cmdline into ExtraCmdLine. It then starts the client on that file without
        /// waiting for it. Exceptions are left for the caller to map.
        /// </summary>
        private static void LaunchWithRadFile(string content, string cmdline)
        {
            // Client has to delete temp file - make name random to avoid needing to wait on process termination
            string tmpfile = Path.GetTempPath() + Guid.NewGuid() + ".rad";
            // This guards against a leftover file with the same name before writing.
            if (File.Exists(tmpfile))
                File.Delete(tmpfile);

            Tracer.Launch.Trace("Launcing with RAD file. Temp RAD file:{0}", tmpfile);

            // ReadLine splits on \r, \n or \r\n, and WriteLine writes the platform newline, so
            // mixed line endings in the content come out uniform.
            TextReader tr = new StringReader(content);

            // UTF-16 with a byte order mark matches the encoding of the offline .rad file.
            using (TextWriter tw = new StreamWriter(tmpfile, false, System.Text.Encoding.Unicode))
            {
                string line;
                while ((line = tr.ReadLine()) != null)
                {
                    // commmandline options
                    if (line.StartsWith("RemoveRadFile="))
                    {
                        // Only an existing RemoveRadFile line is rewritten, and content without
                        // one gets no such line added.
                        line = "RemoveRadFile=yes";
                    }
                    else if (line.StartsWith("ExtraCmdLine=") && cmdline != null)
                    {
                        // If the line contains %*, cmdline goes in its place and the text after it
                        // is kept; otherwise cmdline is appended at the end. For example,
                        // ExtraCmdLine=/x %* /y with cmdline a b gives ExtraCmdLine=/x  "a b" /y.
                        // A null cmdline leaves the line, %* included, unchanged.
                        string suffix;
                        int index = line.IndexOf("%*");
                        if (index == -1)
                        {
                            suffix = "";
                        }
                        else
                        {
                            suffix = line.Substring(index + 2);
                            line = line.Substring(0, index);
                        }

                        // A cmdline with no double quote is wrapped in quotes, and one that
                        // contains any quote is appended unchanged.
                        if (cmdline.IndexOf('"') == -1)
                        {
                            line += " \"" + cmdline + "\"";
                        }
                        else
                        {
                            line += " " + cmdline;
                        }
                        line += suffix;
                    }

                    tw.WriteLine(line);
                }
            }

            // The path is quoted so that a temp directory containing spaces stays one argument.
            Process.Start(Config.ObrotroRadeProg, "\"" + tmpfile + "\"");
        }
    }
}
