namespace LorroTix.AppInstallExtension
{
	public class AppInfo
	{
		public string ResourceId;
		public string ContentAddress;
		public string FriendlyName;
		public string Description;
		public string AppType;
	}

	public class InstallationInfo
	{
		public InstallReturnCode Reason;
		public string LauncherRegistryKey;
		public string LauncherRegistryValueName;
		public string PathToLauncherExe;
		public string[] LaunchArgs;
		public string[] FileTypes;
		public string Tag;
	}

	public enum UpdateStatusCode
	{
		NoUpdateRequired,
		CouldNotCheck,
		UpgradeAvailable
	}

	public enum ProgressStatus
	{
		Waiting,
		Downloading,
		Finishing,
		ErrorCanRetry,
		ErrorNoRetry,
		Finished,
	}

	public enum InstallReturnCode
	{
		NotApplicable, // In IInstallerExtension.Install(AppInfo) this means that the extension does not recognize the AppInfo.AppType and  passes on the AppInfo to the next extension.
		LaunchNotInstall,
		Success,
		NeedsDownload,
		Error,
		Cancel,
	}
	public enum LaunchReadiness
	{
		Error,
		ReadyToLauch,
		MustDownloadOrUpdate,
		NotYetReady,
	}
}
