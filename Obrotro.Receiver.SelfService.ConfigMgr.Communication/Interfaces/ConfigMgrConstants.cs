/*
 * Gathers the string constants that the communication code shares: command-line options for
 * enumerating, installing and uninstalling, a keyword, and registry key paths and value names.
 * Being const, the values are compiled into every assembly that uses them, so changing one means
 * rebuilding each consumer.
 */
namespace Obrotro.Receiver.SelfService.ConfigMgr.Communication.Interfaces
{
    public static class ConfigMgrConstants
    {
        #region A&ASSP command line option strings

        public const string EnumerateApplicationsCommand = "-EnumerateConfigMgrApplications";
        public const string InstallApplicationsCommand = "-InstallConfigMgrApplications";
        public const string UninstallApplicationsCommand = "-UninstallConfigMgrApplications";

        #endregion A&ASSP command line option strings

        #region ConfigMgr client command line option strings

        public const string ConfigMgrKeyword = "ConfigMgr";

        #endregion

        #region SSP settings registry values

        /// <summary>
        /// Each 64 variant puts the same path under Wow6432Node, where 64-bit Windows exposes the
        /// 32-bit view of the registry.
        /// </summary>
        public const string SSPSettingsKeyName32 = @"Software\Obrotro\Dazzle";
        public const string SSPSettingsKeyName64 = @"Software\Wow6432Node\Obrotro\Dazzle";

        public const string SSPStartCommandValueName = "Launcher";

        #endregion

        #region ConfigMgr client registry values

        public const string ClientInstalledOverrideKeyValue = "OverrideConfigMgrClientInstalled";

        public const string ConfigMgrHKLMRegistryKey32 = @"SOFTWARE\Obrotro\ConfigMgr";
        public const string ConfigMgrHKLMRegistryKey64 = @"SOFTWARE\Wow6432Node\Obrotro\ConfigMgr";

        #endregion
        
        #region Communication structures

        public const string UserConfigMgrKeyPath32 = @"SOFTWARE\Obrotro\ConfigMgr\Receiver";
        public const string UserconfigMgrKeyPath64 = @"SOFTWARE\Wow6432Node\Obrotro\ConfigMgr\Receiver";

        public const string UserCommunicationFolderRegistryValueName = "SSPData";

        #endregion

        public const string XenAppDTClientInstalledKeyName = "XenAppDTHandlerInstalled";
    }
}
