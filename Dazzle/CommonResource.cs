/*
 * Gives user-facing text as static properties, each reading one key through a single shared
 * ResourceManager built over this assembly's embedded CommonResource resources. Lookups happen at
 * every property read and use the current thread's CurrentUICulture, falling back to the neutral
 * resources when a culture has no entry, so the same property can return different languages over
 * one run.
 */
using System.Resources;

namespace Dazzle
{
    /// <summary>Text shown to the user by several parts (CommonResource.resx).</summary>
    public static class CommonResource
    {
        /// <summary>
        /// Built once by the static initializer; the base name must match the embedded .resources
        /// manifest name, otherwise the first GetString throws MissingManifestResourceException and
        /// every property here fails with it.
        /// </summary>
        private static readonly ResourceManager resourceManager = new ResourceManager("Dazzle.CommonResource", typeof(CommonResource).Assembly);

        public static ResourceManager ResourceManager
        {
            // Exposed so callers can read keys that lack a property here, or pass an explicit
            // CultureInfo to GetString.
            get { return resourceManager; }
        }

        public static string ToolTipWorksOffline
        {
            // Each getter passes a key spelled like its property name; a key absent from every
            // resource set in the fallback chain returns null rather than throwing, so callers
            // receive null text.
            get { return ResourceManager.GetString("ToolTipWorksOffline"); }
        }

        public static string MessageBoxProvider_Show_Obrotro_Receiver
        {
            get { return ResourceManager.GetString("MessageBoxProvider_Show_Obrotro_Receiver"); }
        }

        /// <summary>Format: {0} store name, {1} store id, {2} config URL.</summary>
        public static string LogMsgNoAuthMethod
        {
            // Callers fill the {0} to {2} placeholders with string.Format; a translation that
            // drops a placeholder silently leaves that argument out, while an extra placeholder
            // such as {3} throws FormatException.
            get { return ResourceManager.GetString("LogMsgNoAuthMethod"); }
        }

        public static string LoginFailure
        {
            get { return ResourceManager.GetString("LoginFailure"); }
        }

        public static string PasswordExpiredChangePassword
        {
            get { return ResourceManager.GetString("PasswordExpiredChangePassword"); }
        }

        public static string PasswordExpiredChangePasswordNotAllowed
        {
            get { return ResourceManager.GetString("PasswordExpiredChangePasswordNotAllowed"); }
        }

        public static string NoSuitableClient
        {
            get { return ResourceManager.GetString("NoSuitableClient"); }
        }

        public static string NoSuitableClientForSome
        {
            get { return ResourceManager.GetString("NoSuitableClientForSome"); }
        }

        public static string NoSuitableClientGoGet
        {
            get { return ResourceManager.GetString("NoSuitableClientGoGet"); }
        }

        public static string NoSuitableClientForSomeGoGet
        {
            get { return ResourceManager.GetString("NoSuitableClientForSomeGoGet"); }
        }

        public static string CannotRunMobileApps
        {
            get { return ResourceManager.GetString("CannotRunMobileApps"); }
        }

        public static string RadePluginNeeded
        {
            get { return ResourceManager.GetString("RadePluginNeeded"); }
        }

        public static string NoCredentialsSupplied
        {
            get { return ResourceManager.GetString("NoCredentialsSupplied"); }
        }

        public static string CouldNotStartApp
        {
            get { return ResourceManager.GetString("CouldNotStartApp"); }
        }

        /// <summary>Format: {0} store name.</summary>
        public static string FarmUnReachable
        {
            // Used with one argument; a lookup returning null would make string.Format throw
            // ArgumentNullException in the caller.
            get { return ResourceManager.GetString("FarmUnReachable"); }
        }

        public static string StoreNotFound
        {
            get { return ResourceManager.GetString("StoreNotFound"); }
        }

        public static string NotDownloaded
        {
            get { return ResourceManager.GetString("NotDownloaded"); }
        }

        public static string LaunchFailedCertificate
        {
            get { return ResourceManager.GetString("LaunchFailedCertificate"); }
        }

        /// <summary>Format: {0} resource name.</summary>
        public static string LaunchCurrentDesktop
        {
            get { return ResourceManager.GetString("LaunchCurrentDesktop"); }
        }

        public static string SessionExceeded
        {
            get { return ResourceManager.GetString("SessionExceeded"); }
        }

        /// <summary>Format: {0} resource name.</summary>
        public static string LaunchFailedAppUnavailableRemove
        {
            // Same one-argument format as LaunchFailedAppUnavailable, but a separate key, so each
            // text is translated on its own.
            get { return ResourceManager.GetString("LaunchFailedAppUnavailableRemove"); }
        }

        /// <summary>Format: {0} resource name.</summary>
        public static string LaunchFailedAppUnavailable
        {
            get { return ResourceManager.GetString("LaunchFailedAppUnavailable"); }
        }

        public static string LaunchFailed
        {
            get { return ResourceManager.GetString("LaunchFailed"); }
        }

        public static string Launch_AppIsRevoked
        {
            get { return ResourceManager.GetString("Launch_AppIsRevoked"); }
        }

        /// <summary>Format: {0} content address.</summary>
        public static string DisabledPublishedContent
        {
            get { return ResourceManager.GetString("DisabledPublishedContent"); }
        }

        public static string MessageBoxTitle
        {
            get { return ResourceManager.GetString("MessageBoxTitle"); }
        }

        public static string LaunchFailedInternalError
        {
            get { return ResourceManager.GetString("LaunchFailedInternalError"); }
        }

        public static string LaunchProgressUI_Show_Contacting_store
        {
            get { return ResourceManager.GetString("LaunchProgressUI_Show_Contacting_store"); }
        }

        /// <summary>Format: {0} application name.</summary>
        public static string LaunchBoxMoreInfo
        {
            // Keys match case-sensitively, since IgnoreCase on the manager is left false, so the
            // key string must be spelled exactly as in the resource file.
            get { return ResourceManager.GetString("LaunchBoxMoreInfo"); }
        }
    }
}
