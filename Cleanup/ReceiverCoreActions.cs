/*
 * Removes per-user settings under HKCU Software\Obrotro\Receiver. Whether the per-user uninstall
 * entry ObrotroOnlinePluginPackWeb exists decides how much goes. Without it, the whole Receiver
 * key tree is deleted. With it, only four subtrees and a fixed list of values are removed, and
 * every other value and subkey stays. Both paths then delete the per-user
 * %LOCALAPPDATA%\Obrotro\Receiver folder.
 */
using Dazzle.DB;
using Dazzle.Install;

namespace Cleanup {
    public static class ReceiverCoreActions {
        public static void CleanUserConfig() {
            bool hasRegKey = RegUtils.HasRegKey(false, @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ObrotroOnlinePluginPackWeb");
            // The lookup result is traced under the label isPerUser.
            Tracer.CleanUp.Trace("ReceiverCore.CleanUserConfig isPerUser={0}", hasRegKey);
            if (!hasRegKey) {
                // Deleting the whole tree also removes every value that the other branch deletes
                // one by one.
                RegUtils.DeleteSubKeyTree(Microsoft.Win32.Registry.CurrentUser, @"Software\Obrotro\Receiver", false);
            } else {
                // Partial cleanup: only these subtrees and the named values below go, so the
                // Receiver key and anything not listed survive.
                RegUtils.DeleteSubKeyTree(Microsoft.Win32.Registry.CurrentUser, @"Software\Obrotro\Receiver\CtxAccount", false);
                RegUtils.DeleteSubKeyTree(Microsoft.Win32.Registry.CurrentUser, @"Software\Obrotro\Receiver\SR", false);
                RegUtils.DeleteSubKeyTree(Microsoft.Win32.Registry.CurrentUser, @"Software\Obrotro\Receiver\InstallDetect", false);
                RegUtils.DeleteSubKeyTree(Microsoft.Win32.Registry.CurrentUser, @"Software\Obrotro\Receiver\Inventory", false);
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "EnableX1FTU");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "ConnectivityStatusMessage");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "UpgradeDone");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "VPNInstalled");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "VPNIsFB");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "VPNConnected");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "NetworkConnectivity");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "PrimaryDomain");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "CertRootKey");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "PendingUpdateCheck");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "PendingUpdateCheckFlags");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "ToasterDockedHorizontal");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "LastToasterX");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "ToasterDockedVertical");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "LastToasterY");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "ShowActiveApps");
                RegUtils.DeleteHKCUValue(@"Software\Obrotro\Receiver", "HideAddAccountOnRestart");
            }
            // Runs on both branches, after the registry work.
            FileUtils.SafeDeleteDirectory(@"%LOCALAPPDATA%\Obrotro\Receiver");
        }
    }
}
