using System.Collections.Generic;

namespace LorroTix.AppInstallExtension
{
	public interface IInstallerExtension
	{
		string Id { get; }

		// Returns true iff this extension can install the specified AppType
		bool CanInstall(string AppType);

		// Returns the AppType attribute of the first keyword or null if none of the keywords could be interpreted as an AppType
		string AppTypeFromKeywords(IEnumerable<string> keywords);

		// if this method returns anything but InstallReturnCode.NotApplicable then the AppInfo is considered
		// taken by this extension and no other extension gets a chance to handle it.
		// When the return code is Success the install succeeds without user input.
		// When the return code is NeedsDownload the user is prompted for confirmation of the download unless InteractiveMode==false in which case the download is immediately begun. 
		InstallationInfo Install(AppInfo app);

		//Tags are per item installed by the extension, the extension includes the tag in the LaunchArgs of the response from install and is resolved here.
		UpdateStatusCode CheckForUpdate(string Tag, bool Interactive);
		void DownloadOrUpdate(string Tag, IInstallerProgressCallback callback);

		//fails on no tag found
		void CancelDownload(string Tag);
		// returns false if an uninstall was attempted, and Tag is the extensions tag for the thing being uninstalled
		// should create or delete LauncherRegistryKeys as approprite 
		bool Uninstall(string Tag); 

		//Check if tag is installed, up to date, and ready to launch
		LaunchReadiness CheckLaunchReadiness(string Tag);
	}

	public interface IInstallerProgressCallback
	{
		void Update(ProgressStatus status, double Percentage);
		// Receiver may ask the extension for extra privileges which may involve launching a plugin with more privileges
		// an example is VPN perms when installing an application
		// true means the callback believes the privileges are available
		// false means the callback does not have the privileges
		bool RequestVPN();
	}
}
