/*
 * Shows a progress notification for one launch through AppReceiverDLL and closes it, either at
 * once or after Delay. A static map from notification id to instance, guarded by locking the map
 * itself, lets Cancel find the instance for an id and HideAll close every open one. Disposing an
 * instance calls HideDelayed, so a using block leaves the notification up for Delay (1.5 s by
 * default) after it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Dazzle.DB;
using Dazzle.Install;

namespace Dazzle.Launcher {
    public class LaunchProgressUI : IDisposable {
        static Dictionary<uint, LaunchProgressUI> launchUIMap = new Dictionary<uint, LaunchProgressUI>();

        public bool Cancelled {
            get;
            set;
        }

        public TimeSpan Delay {
            get;
            set;
        }

        private string displayName;
        private string displayIcon;
        private uint launchBoxId;

        /// <summary>
        /// Display name and icon are taken only when exactly one installed app has this id;
        /// otherwise they stay null.
        /// </summary>
        public LaunchProgressUI(string obrotroId) {
            Delay = TimeSpan.FromSeconds(1.5);
            IEnumerable<InstalledAppData> appList = from app in Env.Installer.InstalledApps
                                                    where app.ObrotroId == obrotroId
                                                    select app;
            if(appList.Count() == 1) {
                InstalledAppData app = appList.First();
                displayName = app.DisplayName;
                displayIcon = app.DisplayIcon;
            }
        }

        public void Show() {
            lock(launchUIMap) {
                // Shows at most one notification per instance, and none once cancelled; a zero id
                // from the DLL, or an exception, leaves nothing registered.
                if(launchBoxId == 0 && !Cancelled) {
                    try {
                        launchBoxId = AppReceiverDLL.ShowProgressNotification(CommonResource.LaunchProgressUI_Show_Contacting_store, string.Format(CommonResource.LaunchBoxMoreInfo, displayName));
                    } catch(Exception e) {
                        Tracer.Launch.Error(e, "AppReceiverDLL.ShowLaunchBox exception");
                    }
                    if(launchBoxId != 0) {
                        launchUIMap[launchBoxId] = this;
                    }
                }
            }
        }

        public void HideDelayed() {
            // A delay under one second hides at once. At one second or more, a background task
            // sleeps for Delay and then hides.
            if(Delay.TotalSeconds < 1) {
                HideNow();
            }

            if(launchBoxId != 0) {
                Utils.FireAndForget(() => {
                    Thread.Sleep(Delay);
                    HideNow();
                }, null);
            }
        }

        public void HideNow() {
            lock(launchUIMap) {
                if(launchBoxId != 0) {
                    try {
                        AppReceiverDLL.CloseProgressNotification(launchBoxId);
                    } catch(Exception e) {
                        Tracer.Launch.Error(e, "AppReceiverDLL.CloseLaunchBox exception");
                    }

                    // Setting launchBoxId back to zero lets a later Show open a new notification
                    // and makes repeated hides do nothing.
                    launchUIMap.Remove(launchBoxId);
                    launchBoxId = 0;
                }
            }
        }

        public static void Cancel(uint launchBoxId) {
            lock(launchUIMap) {
                if(launchUIMap.ContainsKey(launchBoxId)) {
                    // The lock is re-entrant, so HideNow can take it again from inside this block.
                    LaunchProgressUI ui = launchUIMap[launchBoxId];
                    ui.Cancelled = true;
                    ui.HideNow();
                }
            }
        }

        public static void HideAll() {
            using(Tracer.UI.Block("LaunchProgressUI HideAll")) {
                lock(launchUIMap) {
                    // A copy of the values is iterated because HideNow removes each entry from the
                    // map.
                    foreach(LaunchProgressUI ui in new List<LaunchProgressUI>(launchUIMap.Values)) {
                        ui.HideNow();
                    }
                }
            }
        }

        public void Dispose() {
            HideDelayed();
        }

    }
}
