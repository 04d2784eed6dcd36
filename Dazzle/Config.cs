using System;
using System.IO;
using Dazzle.DB;

namespace Dazzle
{
    /// <summary>
    /// The program's settings: values under Software\Obrotro\Dazzle, read from HKCU, then HKLM,
    /// else the default.
    /// </summary>
    public static class Config
    {
        private const string SettingsKey = @"Software\Obrotro\Dazzle";

        private static object GetValue(string name)
        {
            return RegUtils.GetValue(false, SettingsKey, name, null) ?? RegUtils.GetValue(true, SettingsKey, name, null);
        }

        private static string GetString(string name, string defaultValue)
        {
            object value = GetValue(name);
            return value == null ? defaultValue : value.ToString();
        }

        /// <summary>A flag is "true"/"false" or a number, non-zero meaning true.</summary>
        private static bool GetBool(string name, bool defaultValue)
        {
            string value = GetString(name, null);
            bool flag;
            int number;
            if (bool.TryParse(value, out flag))
            {
                return flag;
            }
            return int.TryParse(value, out number) ? number != 0 : defaultValue;
        }

        private static int GetInt(string name, int defaultValue)
        {
            int number;
            return int.TryParse(GetString(name, null), out number) ? number : defaultValue;
        }

        /// <summary>Where the program keeps its own files (under the user's local application data).</summary>
        private static string DataDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Obrotro", "Dazzle"); }
        }

        public static bool TreatOfflineAppsAsOnline
        {
            get { return GetBool("TreatOfflineAppsAsOnline", false); }
        }

        public static string ObrotroRadeProg
        {
            get { return GetString("ObrotroRadeProg", ""); }
        }

        public static bool DemoMode
        {
            get { return GetBool("DemoMode", false); }
        }

        /// <summary>The RIDs of the demo resources, separated by ';'.</summary>
        public static string DemoResources
        {
            get { return GetString("DemoResources", ""); }
        }

        public static bool PreLaunchIsEnabled
        {
            get { return GetBool("PreLaunchIsEnabled", false); }
        }

        public static string CacheDirectory
        {
            get { return GetString("CacheDirectory", Path.Combine(DataDirectory, "Cache")); }
        }

        /// <summary>Where the resources' images are kept.</summary>
        public static string ImageCacheDir
        {
            get { return GetString("ImageCacheDir", Path.Combine(DataDirectory, "Images")); }
        }

        /// <summary>Where the program keeps its state files (logs of calls, downloads).</summary>
        public static string AnthemLocalStoreDirectory
        {
            get { return GetString("AnthemLocalStoreDirectory", DataDirectory); }
        }

        public static string TempDirectory
        {
            get { return GetString("TempDirectory", Path.Combine(DataDirectory, "Temp")); }
        }

        /// <summary>Where installs keep their files (the resources' icons).</summary>
        public static string AnthemStoreDirectory
        {
            get { return GetString("AnthemStoreDirectory", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obrotro", "Dazzle")); }
        }

        /// <summary>Where launch stubs, the small programs that shortcuts start for a resource, are kept.</summary>
        public static string CommonStubDirectory
        {
            get { return GetString("CommonStubDirectory", Path.Combine(DataDirectory, "Stubs")); }
        }

        /// <summary>Where the batch files that start resources are written.</summary>
        public static string BatchFileDir
        {
            get { return GetString("BatchFileDir", Path.Combine(DataDirectory, "BatchFiles")); }
        }

        /// <summary>Where the stores' replies are kept as received.</summary>
        public static string RawCacheDir
        {
            get { return GetString("RawCacheDir", Path.Combine(DataDirectory, "RawCache")); }
        }

        public static string AnthemTraceDirectory
        {
            get { return GetString("AnthemTraceDirectory", Path.Combine(DataDirectory, "Logs")); }
        }

        /// <summary>Programs trace to their log file with DefaultTracingConfiguration when the trace folder holds no configuration.</summary>
        public static bool AutoTrace
        {
            get { return GetBool("AutoTrace", false); }
        }

        public static string DefaultTracingConfiguration
        {
            get { return GetString("DefaultTracingConfiguration", "*"); }
        }

        /// <summary>The user may reset the client (Cleanup).</summary>
        public static bool EnableFactoryReset
        {
            get { return GetBool("EnableFactoryReset", true); }
        }

        /// <summary>The reset may also be run for all users of the machine.</summary>
        public static bool AllowAllMachineReset
        {
            get { return GetBool("AllowAllMachineReset", true); }
        }

        /// <summary>The client runs as the web receiver: self-service starts showing the user's applications.</summary>
        public static bool IsRxWeb
        {
            get { return GetBool("IsRxWeb", false); }
        }

        private static bool? configMgrSupportEnabled;

        /// <summary>Applications are also handled through ConfigMgr; a program may turn it off for its run.</summary>
        public static bool ConfigMgrSupportEnabled
        {
            get { return configMgrSupportEnabled ?? GetBool("ConfigMgrSupportEnabled", false); }
            set { configMgrSupportEnabled = value; }
        }

        /// <summary>The streaming client's library, which deletes offline applications (may hold %NAME% variables); by default the one beside the program.</summary>
        public static string ObrotroRadePnaDll
        {
            get { return GetString("ObrotroRadePnaDll", Path.Combine(Path.GetDirectoryName(typeof(Config).Assembly.Location), "radepna.dll")); }
        }

        /// <summary>The program's folder (SelfService.exe, which shortcuts and file types start).</summary>
        public static string AnthemInstallDirectory
        {
            get { return GetString("AnthemInstallDirectory", Path.GetDirectoryName(typeof(Config).Assembly.Location)); }
        }

        /// <summary>PNAgent stores (http, https and file URLs) may be added; without it only file URLs.</summary>
        public static bool SupportPNAStores
        {
            get { return GetBool("SupportPNAStores", true); }
        }

        /// <summary>Every resource counts as subscribed on the store's side; stores take no subscriptions.</summary>
        public static bool SelfServiceMode
        {
            get { return GetBool("SelfServiceMode", false); }
        }

        /// <summary>The stores' replies are written to files in AnthemLocalStoreDirectory.</summary>
        public static bool LogCalls
        {
            get { return GetBool("LogCalls", false); }
        }

        /// <summary>Timeout of short requests to a store (its config file).</summary>
        public static TimeSpan ServerTimeoutShort
        {
            get { return TimeSpan.FromSeconds(GetInt("ServerTimeoutShortSeconds", 30)); }
        }

        /// <summary>Bit 0: a store's config that turns shortcuts off removes the store's shortcut settings.</summary>
        public static int LegacySupport
        {
            get { return GetInt("LegacySupport", 0); }
        }

        /// <summary>Password logon is allowed whatever the store's config lists.</summary>
        public static bool AllowPassword
        {
            get { return GetBool("AllowPassword", false); }
        }

        /// <summary>The user is never asked for credentials.</summary>
        public static bool DisableInteractiveLogon
        {
            get { return GetBool("DisableInteractiveLogon", false); }
        }

        public static bool FallbackToExplictOnSSONFailure
        {
            get { return GetBool("FallbackToExplictOnSSONFailure", true); }
        }

        /// <summary>The program is registered with the receiver (its native shim names the primary store).</summary>
        public static bool RegisteredWithReceiver
        {
            get { return GetBool("RegisteredWithReceiver", false); }
        }

        /// <summary>Enumeration also asks for the resources' file types.</summary>
        public static bool EnabledDefaultFTAs
        {
            get { return GetBool("EnabledDefaultFTAs", false); }
        }

        /// <summary>Installs register the resources' file types.</summary>
        public static bool EnableFTA
        {
            get { return GetBool("EnableFTA", false); }
        }

        /// <summary>Unsubscribed ICA resources get a launch command line, so they start without a subscription.</summary>
        public static bool SupportUnsubscribedICALaunch
        {
            get { return GetBool("SupportUnsubscribedICALaunch", false); }
        }

        /// <summary>Sessions on the stores are reconnected (workspace control).</summary>
        public static bool SupportWorkspaceControl
        {
            get { return GetBool("SupportWorkspaceControl", true); }
        }

        /// <summary>Active sessions are reconnected too, not only disconnected ones.</summary>
        public static bool WorkspaceControlReconnectAll
        {
            get { return GetBool("WorkspaceControlReconnectAll", false); }
        }

        /// <summary>The settings are read from the registry at each use, so a store's new reconnect mode needs no reload.</summary>
        public static void RefreshWorkspaceControlReconnectMode()
        {
        }

        public static bool FastConnectAPISupportEnabled
        {
            get { return GetBool("FastConnectAPISupportEnabled", false); }
        }

        public static bool SearchAllFolderOnDesktop
        {
            get { return GetBool("SearchAllFolderOnDesktop", false); }
        }

        public static bool AlwaysUseStubs
        {
            get { return GetBool("AlwaysUseStubs", false); }
        }

        public static bool DisableStubCreation
        {
            get { return GetBool("DisableStubCreation", false); }
        }

        /// <summary>True when the install configured this store (its name and URL are the settings InstallStoreName and InstallStoreUrl).</summary>
        public static bool IsStoreAdminConfiguredAtInstall(string name, Uri configUrl)
        {
            return name != null && configUrl != null && name == GetString("InstallStoreName", null)
                && configUrl.ToString() == GetString("InstallStoreUrl", null);
        }

        /// <summary>How an ICA file is handed to the session engine.</summary>
        public static ICALaunchMethod ICALaunchMethod
        {
            get { return (ICALaunchMethod)Enum.Parse(typeof(ICALaunchMethod), GetString("ICALaunchMethod", "IMApp"), true); }
        }

        /// <summary>The session engine: the program (IMApp, WFCRun) or library (CCM, CCMLin) given the ICA file.</summary>
        public static string ObrotroICAPath
        {
            get { return GetString("ObrotroICAPath", ""); }
        }

        public static TimeSpan DelayBetweenICALaunchs
        {
            get { return TimeSpan.FromMilliseconds(GetInt("DelayBetweenICALaunchsMilliseconds", 0)); }
        }

        public static bool ObrotroReceiverAnalytics
        {
            get { return GetBool("ObrotroReceiverAnalytics", false); }
        }

        public static bool LiveInDesktopMode
        {
            get { return GetBool("LiveInDesktopMode", false); }
        }

        public static bool RewriteICAForLiveInDesktopMode
        {
            get { return GetBool("RewriteICAForLiveInDesktopMode", false); }
        }

        public static bool DisableSessionSharing
        {
            get { return GetBool("DisableSessionSharing", false); }
        }

        /// <summary>Where clients for missing client types are downloaded; null: none.</summary>
        public static string ExtensionDownloadWebSitePrefix
        {
            get { return GetString("ExtensionDownloadWebSitePrefix", null); }
        }

        public static string WebBrowser
        {
            get { return GetString("WebBrowser", "xdg-open"); }
        }

        /// <summary>How long a launch waits for a store that answers "busy, retry".</summary>
        public static TimeSpan LaunchTimeout
        {
            get { return TimeSpan.FromSeconds(GetInt("LaunchTimeoutSeconds", 120)); }
        }

        /// <summary>An offline application is started through a RAD file written for it, not by its id.</summary>
        public static bool LaunchRadeViaRadFile
        {
            get { return GetBool("LaunchRadeViaRadFile", true); }
        }

        /// <summary>The offline player removes the RAD file written for a launch.</summary>
        public static bool RemoveRadFileOnLaunch
        {
            get { return GetBool("RemoveRadFileOnLaunch", true); }
        }

        /// <summary>A launch with a file first offers the "open with" choice, when another program also opens its type.</summary>
        public static bool EnableFTACheckOnFirstUse
        {
            get { return GetBool("EnableFTACheckOnFirstUse", false); }
        }

        /// <summary>The "open with" choice is not offered again for a type within this time of the last.</summary>
        public static TimeSpan FTALoopPreventionTime
        {
            get { return TimeSpan.FromSeconds(GetInt("FTALoopPreventionTimeSeconds", 60)); }
        }

        /// <summary>A launch of a resource that the store removed asks to remove it here too.</summary>
        public static bool AskToRemoveResourcesOnLaunch
        {
            get { return GetBool("AskToRemoveResourcesOnLaunch", true); }
        }

        /// <summary>Published web content (http, https) may be opened.</summary>
        public static bool PublishSafeContent
        {
            get { return GetBool("PublishSafeContent", true); }
        }

        /// <summary>Published content other than web addresses (files, other schemes) may be opened.</summary>
        public static bool PublishUnsafeContent
        {
            get { return GetBool("PublishUnsafeContent", false); }
        }

        /// <summary>The settings are read from the registry at each use, so components installed since are seen without a check.</summary>
        public static void CheckForInstalledComponentsWhenNeeded()
        {
        }
    }

    public enum ICALaunchMethod
    {
        None,
        IMApp,
        WFCRun,
        CCM,
        CCMLin
    }
}
