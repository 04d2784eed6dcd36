/*
 * Represents an application recorded by the local installer as a resource, so ProviderBase can
 * merge its state, entry key and thumbprint into the store's resource with the same RID. Installed
 * builds one LocalResource per entry of Env.Installer.InstalledApps, keyed by its ObrotroId. Each
 * has a Subscribed state, the display name, icon file, registry key and thumbprint, but no
 * provider, description or launch command line. Every image size returns the same raw icon file
 * and ignores writes. The resource offers no file extensions, and Install always reports Failed.
 */
using System.Collections.Generic;
using System.Linq;
using Dazzle.Install;
using Dazzle.Model;

namespace Dazzle.ResourceProvider
{
	/// <summary>An application installed on this machine, as its install recorded it (its entry under HKCU).</summary>
	public class LocalResource : ResourceBase
	{
		private readonly IProvider provider;
		private readonly string rid;

		public LocalResource(IProvider provider, string rid, SubscriptionState state, string friendlyName, string description,
			string rawImageFile, string launchCommandLine, string localRegistryKey, string localThumbprint,
			bool showOnDesktop, bool showOnStartmenu, string startmenuFolder)
		{
			this.provider = provider;
			this.rid = rid;
			State = state;
			FriendlyName = friendlyName;
			Description = description;
			RawImageFile = rawImageFile;
			LaunchCommandLine = launchCommandLine;
			LocalRegistryKey = localRegistryKey;
			LocalThumbprint = localThumbprint;
			ShowOnDesktop = showOnDesktop;
			ShowOnStartmenu = showOnStartmenu;
			StartmenuFolder = startmenuFolder;
		}

		/// <summary>The installs of the user from stores, subscribed, by RID.</summary>
		public static IDictionary<string, LocalResource> Installed()
		{
			// Each call builds a new dictionary, so callers get no shared state between calls.
			Dictionary<string, LocalResource> installed = new Dictionary<string, LocalResource>();
			foreach (InstalledAppData app in Env.Installer.InstalledApps)
			{
				// Assigning by index means a later app with the same ObrotroId replaces an earlier
				// one instead of throwing.
				installed[app.ObrotroId] = new LocalResource(null, app.ObrotroId, SubscriptionState.Subscribed, app.DisplayName, null,
					app.DisplayIcon, null, app.RegistryKey, app.Thumbprint, false, false, null);
			}
			return installed;
		}

		/// <summary>The file of the application's icon.</summary>
		public string RawImageFile { get; private set; }

		public override string RID
		{
			get { return rid; }
		}

		public override IProvider Provider
		{
			get { return provider; }
		}

		public override bool HaveSuitableClient
		{
			get { return true; }
		}

		public override string ImageFile16
		{
			get { return RawImageFile; }
			// The setter discards the value, so all four sizes stay tied to RawImageFile.
			protected set { }
		}

		public override string ImageFile32
		{
			get { return RawImageFile; }
			protected set { }
		}

		public override string ImageFile48
		{
			get { return RawImageFile; }
			protected set { }
		}

		public override string ImageFile256
		{
			get { return RawImageFile; }
			protected set { }
		}

		public override string ExtensionClientTypes
		{
			get { return ""; }
		}

		public override IEnumerable<string> FileExtensions
		{
			get { return Enumerable.Empty<string>(); }
		}

		/// <summary>An install without its store is not installed again.</summary>
		public override InstallerJob.Status Install(bool isInitialSubscribe, bool allowCredUI)
		{
			return InstallerJob.Status.Failed;
		}

		public override string GetThumbprint()
		{
			return LocalThumbprint;
		}
	}
}
