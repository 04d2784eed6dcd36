/*
 * Launches an ICA resource. It checks that an ICA client is configured and present, fetches the
 * ICA file from the provider with retries, optionally hands off to a reconnect action, then
 * generates a launch file and starts it. Launch runs the whole flow under a LaunchProgressUI whose
 * Cancelled flag is checked after the fetch and again before launching, and it maps the failures
 * it catches to a LaunchResult. GetICAFileRetryLoop keeps to a Config.LaunchTimeout deadline,
 * follows the waits and keys of RetryException from the provider, and retries ResourceUnavailable
 * errors a bounded number of times. Pre-launch requests skip the dialog and get an ICA file with
 * the status indicator hidden, while isVprefer skips both the reconnect and the final launch.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Dazzle.DB;
using Dazzle.LaunchUtils;
using Dazzle.Model;

namespace Dazzle.Launcher {
    internal static class ICARunner {

        private static readonly TimeSpan LAUNCH_DIALOG_DELAY = TimeSpan.FromSeconds(3.0);
        private const string ICA_PARAMETER_HIDE_STATUS_INDICATOR = "HideStatusIndicator=1";
        private const string ICA_PARAMETER_INITIAL_PROGRAM = "InitialProgram";
        private const int RESOURCE_UNAVAILABLE_MAX_ATTEMPTS = 5;
        private const int RESOURCE_UNAVAILABLE_RETRY_WAIT_SECONDS = 2;

        internal static LaunchResult Launch(IProvider store, IGlobalState state, string resourceId, string obrotroId, string cmdline, Program.ReconnectAction icaReconnectAction, bool isRequestForPreLaunch, bool isVprefer) {
            if(Config.ICALaunchMethod == ICALaunchMethod.None || !File.Exists(Config.ObrotroICAPath)) {
                Tracer.Launch.CallCompletedWithError("ICAClient not avaiable");
                return LaunchResult.MissingSoftware;
            }

            IICAProvider icastore = store as IICAProvider;
            if(icastore == null) {
                Tracer.Launch.CallCompletedWithError("Provider is not an ICA Provider");
                return LaunchResult.Error;
            }

            string icaFileContent;
            string url;

            using(LaunchProgressUI launchProgressUI = new LaunchProgressUI(obrotroId)) {

                Tracer.Launch.Trace(TraceKind.Dev, "Get ica file for '{0}'", obrotroId);
                try {
                    icaFileContent = GetICAFileRetryLoop(icastore, resourceId, launchProgressUI, out url, isRequestForPreLaunch);
                    // The dialog is shown only after a successful fetch, and never for pre-launch
                    // requests.
                    if(!isRequestForPreLaunch)
                    launchProgressUI.Show();
                } catch(CommsError commsError) {
                    Tracer.Launch.CallCompletedWithError(commsError, "Got Comms Error");
                    // Cancellation is checked first, so a fetch aborted through the dialog reports
                    // Cancelled even if the error carries other flags; the remaining flags are
                    // tested in a fixed order and the first match wins.
                    if(launchProgressUI.Cancelled || commsError.WasCancelled) {
                        Tracer.Launch.Trace("Launch cancelled by user");
                        return LaunchResult.Cancelled;
                    }
                    if (commsError.WasCertificateError)
                        return LaunchResult.CertificateError;
                    if(commsError.ShowAsCouldNotContactStore)
                        return LaunchResult.CouldNotContactStore;
                    if(commsError.WasAppRemoved)
                        return LaunchResult.AppRemoved;
                    if(commsError.IsSessionLimitExceeded)
                        return LaunchResult.SessionLimitExceeded;
                    return LaunchResult.Error;
                } catch(Exception e) {
                    Tracer.Launch.CallCompletedWithError(e, "Failed to get ICA file");
                    return LaunchResult.Error;
                }

                if(launchProgressUI.Cancelled) {
                    Tracer.Launch.CallCompletedWithError("Launch cancelled by user");
                    return LaunchResult.Cancelled;
                }

                // Reconnect handling runs only when a reconnect action is supplied; the server
                // name comes from the fetched ICA content.
                if(icaReconnectAction != null) {
                    string serverAddress = ICALaunchUtils.GetInternalNameFromICAFileContent(icaFileContent);

                    // The passthrough helper can refuse the launch for this server, which ends it
                    // with PassthroughClientError before any reconnect.
                    if(!state.PassthroughHelper.IsAppLaunchAllowed(serverAddress)) {
                        string message = string.Format("Connection to {0} has been aborted because it a connection to the current session.", serverAddress);
                        Tracer.Launch.Trace(message);
                        return LaunchResult.PassthroughClientError;
                    }

                    if(!isVprefer) {
                        ReconnectStatus reconnectResult;
                        try {
                            reconnectResult = icaReconnectAction(store, serverAddress);
                        } catch(Exception ex) {
                            Tracer.Launch.Trace(TraceKind.DevError, "Reconnect Launch failed {0}", ex.Message);
                            Tracer.Launch.Error(ex, "Exception detail");
                            // A throwing reconnect action is treated as NotFound, so the launch
                            // carries on normally.
                            reconnectResult = ReconnectStatus.NotFound;
                        }

                        if(reconnectResult == ReconnectStatus.Error) {
                            Tracer.Launch.Trace("Reconnect triggered abort");
                            return LaunchResult.Error;
                        }
						
						if(reconnectResult == ReconnectStatus.Cancel) {
                            Tracer.Launch.Trace("Reconnect triggered abort");
                            return LaunchResult.Cancelled;
                        }
						
                        // AppFound stops the launch here but reports Success; NotFound and any
                        // other status fall through to a new launch.
                        if(reconnectResult == ReconnectStatus.AppFound) {
                            Tracer.Launch.Trace("Reconnect found app. abort launch but treat as success");
                            return LaunchResult.Success;
                        }
                    } else {

                        Tracer.Launch.Trace("VPrefer is set as true so not reconnecting to server and launching it");
                    }
                }

                string launchFilePath;
                // Returns the command line to use and gives the launch file's path through
                // launchFilePath; both feed LaunchViaFile below.
                cmdline = ICALaunchUtils.GenerateLaunchFile(icaFileContent, cmdline, store.ConfigURL, store.ServiceRecordId, out launchFilePath);

                // Checked again because the user may cancel while the reconnect or the file
                // generation runs.
                if(launchProgressUI.Cancelled) {
                    Tracer.Launch.CallCompletedWithError("Launch cancelled by user");
                    return LaunchResult.Cancelled;
                }

                if(!isVprefer) {
                    try {
                        ICALaunchUtils.LaunchViaFile(launchFilePath, cmdline, url);
                    } catch(Exception ex) {
                        Tracer.Launch.CallCompletedWithError(ex, "Error launching the ICA file");
                        return LaunchResult.Error;
                    }
                } else {
                    Tracer.Launch.Trace("VPrefer is set as true so not launching server file");
                }

                // Set before the using block disposes the dialog, and only on the success path.
                launchProgressUI.Delay = LAUNCH_DIALOG_DELAY;
                return LaunchResult.Success;
            }
        }

        private static string GetICAFileRetryLoop(IICAProvider icastore, string resourceId, LaunchProgressUI launchProgressUI, out string url, Boolean isRequestForPreLaunch) {
            // One deadline covers all attempts, including waits requested by the provider and
            // ResourceUnavailable retries.
            DateTime timeOutAt = DateTime.Now + Config.LaunchTimeout;

            int attempt = 1;
            // The first pass waits no time and sends no retry key.
            RetryException current = new RetryException { retryKey = null, retrySpan = new TimeSpan() };
            // The loop ends without sleeping when the next wait would pass the deadline, e.g. with
            // 1 s left and a 2 s retrySpan it stops and throws the timeout error.
            while(DateTime.Now + current.retrySpan < timeOutAt) {
                Thread.Sleep(current.retrySpan);
                if(launchProgressUI.Cancelled)
                    throw new CommsError(icastore, "Launch cancelled");
                try {
                    string icaFileContent = icastore.GetICAFile(resourceId, current.retryKey, true, out url, isRequestForPreLaunch);

                    if(isRequestForPreLaunch) {
                        int indexIP;
                        // For pre-launch, puts HideStatusIndicator=1 on its own line before the
                        // first InitialProgram; the character just before it is dropped and
                        // replaced by a newline, e.g. A=1\nInitialProgram=x becomes
                        // A=1\nHideStatusIndicator=1\nInitialProgram=x. Content without
                        // InitialProgram is returned unchanged.
                        if((indexIP = icaFileContent.IndexOf(ICA_PARAMETER_INITIAL_PROGRAM)) != -1) {
                            StringBuilder icaWithoutLaunch = new StringBuilder();
                            icaWithoutLaunch.Append(icaFileContent.Substring(0, indexIP - 1)).Append("\n");
                            icaWithoutLaunch.Append(ICA_PARAMETER_HIDE_STATUS_INDICATOR).Append("\n");
                            icaWithoutLaunch.Append(icaFileContent.Substring(indexIP, icaFileContent.Length - indexIP));
                            return icaWithoutLaunch.ToString();
                        }
                    }

                    return icaFileContent;
                } catch(RetryException retryEx) {
                    // The provider asked for a retry: its retrySpan becomes the next wait and its
                    // retryKey goes to the next GetICAFile call; these retries do not count toward
                    // the attempt limit.
                    current = retryEx;
                } catch(CommsError e) {
                    // Only ResourceUnavailable is retried, and only up to five failures: failures
                    // on attempts 1 to 4 retry after 2 seconds, and the fifth is logged and
                    // rethrown. Other CommsErrors are rethrown at once.
                    if(e.ErrorId != "ResourceUnavailable" || attempt >= RESOURCE_UNAVAILABLE_MAX_ATTEMPTS) {
                        if(attempt >= RESOURCE_UNAVAILABLE_MAX_ATTEMPTS) {
                            Log.Write(EventLogEntryType.Error, "Application launch failed due ResourceUnavailable error. Exceeded max attempts. Application id: {0}", resourceId);
                        }
                        throw;
                    }

                    attempt++;

                    Tracer.Launch.Trace(TraceKind.Dev, "GetICAFileRetryLoop: retrying due to possible bogus ResourceUnavailable error");
                    Log.Write(EventLogEntryType.Warning, "Retrying application launch due to possible transient ResourceUnavailable error. Attempt {0} of {1}. Application id: {2}", attempt, RESOURCE_UNAVAILABLE_MAX_ATTEMPTS, resourceId);

                    // A fresh RetryException with no key, so the retry after ResourceUnavailable
                    // sends a null retry key.
                    current = new RetryException {
                        retrySpan = TimeSpan.FromSeconds(RESOURCE_UNAVAILABLE_RETRY_WAIT_SECONDS)
                    };
                }
                Tracer.Launch.Trace(TraceKind.Dev, "GetICAFileRetryLoop: retrying in {0}", current.retrySpan);
            }
            Tracer.Launch.Trace(TraceKind.Dev, "GetICAFileRetryLoop timed out after {0}", Config.LaunchTimeout);
            // Reached when the deadline leaves no room for the next wait.
            throw new CommsError(icastore, "Timed out", CredentialsFailure.Other, null, true);
        }
    }
}
