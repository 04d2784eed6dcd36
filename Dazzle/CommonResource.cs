using System.Resources;

namespace Dazzle
{
    /// <summary>Text shown to the user by several parts (CommonResource.resx).</summary>
    public static class CommonResource
    {
        private static readonly ResourceManager resourceManager = new ResourceManager("Dazzle.CommonResource", typeof(CommonResource).Assembly);

        public static ResourceManager ResourceManager
        {
            get { return resourceManager; }
        }

        public static string ToolTipWorksOffline
        {
            get { return ResourceManager.GetString("ToolTipWorksOffline"); }
        }

        public static string MessageBoxProvider_Show_Obrotro_Receiver
        {
            get { return ResourceManager.GetString("MessageBoxProvider_Show_Obrotro_Receiver"); }
        }

        /// <summary>Format: {0} store name, {1} store id, {2} config URL.</summary>
        public static string LogMsgNoAuthMethod
        {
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
    }
}
