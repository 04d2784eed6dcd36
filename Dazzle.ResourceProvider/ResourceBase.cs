/*
 * Abstract base for a resource model that holds its name, description, categories, subscription
 * and server states, display order and launch settings, and calls NotifyPropertyChanged whenever
 * one of these changes. SaveServerStateToXml and the XmlElement constructor round-trip a subset of
 * this state, so the two must agree on tag names and formats. DbDumpSelf writes a diagnostic
 * snapshot. MergeFromNewerVersion and MergeFromServerVersion copy a refreshed copy's values onto
 * this instance. State and ServerState are linked: a Revoked server state is stored as
 * Pending_Revocation while the resource is logically subscribed, and this is re-checked on every
 * State change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Xml;
using System.Collections;
using Microsoft.Win32;
using Dazzle.DB;
using Dazzle.Model;

namespace Dazzle.ResourceProvider
{
	public abstract class ResourceBase : ObservableBase, IResource, INotifyPropertyChanged, IResourceViewModel, IDbDump
	{
		/// <summary>
		/// Starts as NullProgressInfo.Singleton rather than null; this is the object DbDumpSelf
		/// dumps as a child.
		/// </summary>
		private IProgressInfo progress = NullProgressInfo.Singleton;
		private string friendlyName;
		private string description;

		public abstract string RID { get; }

		public abstract IProvider Provider { get; }

		public abstract bool HaveSuitableClient { get; }

		public abstract string ImageFile16 { get; protected set; }

		public abstract string ImageFile32 { get; protected set; }

		public abstract string ImageFile48 { get; protected set; }

		public abstract string ImageFile256 { get; protected set; }

		public abstract string ExtensionClientTypes { get; }

		public abstract IEnumerable<string> FileExtensions { get; }

		private bool supportsFallbackFromOffline;

		/// <summary>
		/// Owned by this resource and created in the protected constructor, which the XML
		/// constructor chains to so the collection exists before categories are added.
		/// </summary>
		private readonly OwnedObservableCollection<IResource, string> publishedCategories;

		private RecommendedMode recommendedMode;

		private SubscriptionState state;

		private ServerSubscriptionState serverState;

		/// <summary>
		/// MergeFromNewerVersion assigns this field directly, bypassing the LocalRegistryKey
		/// setter, so no change notification is raised there.
		/// </summary>
		protected string localRegistryKey;

		public bool IsPreLaunchResource
		{
			get
			{
				return isPrelaunchResource;
			}
			set
			{
				isPrelaunchResource = value;
			}
		}

		private bool isPrelaunchResource;

		private bool showOnDesktop;

		private bool showOnStartmenu;

		private string startmenufolder;

		private bool vPrefer;

		private string appLimit;

		private string path;

		private string commandLineArgument;

		private string workingDirectory;

		private bool isLocalLaunchSuccessfull;

		private IComparable _DisplayOrder;

		private IComparable _ServerSideDisplayOrder;

		/// <summary>
		/// Null means SupportsOfflineUse falls back to the configuration-derived value;
		/// OnPropertyChanges clears it once State is no longer logically subscribed.
		/// </summary>
		protected bool? supportsOfflineUseOverride;

		private bool _showBorder;

		private bool _IsLaunching;

		private IMarker _Marker;

		private string _LaunchCommandLine;

		private string _Keywords;

		private ResourceType _resourceType;

		private string _LocalThumbprint;

		public abstract InstallerJob.Status Install(bool isInitialSubscribe, bool allowCredUI);

		public abstract string GetThumbprint();

		/// <summary>
		/// Writes the elements that the XmlElement constructor reads back.
		/// SupportsFallbackFromOffline is stored as a bare element whose presence alone means true.
		/// IsPrelaunchResource is written only when true, and prompt mode, keywords and display
		/// order only when non-null. Each category becomes its own repeated Category element.
		/// </summary>
		public virtual void SaveServerStateToXml(XmlElement e)
		{
			Utils.AppendChild(e, "FriendlyName").InnerText = friendlyName;
			Utils.AppendChild(e, "Description").InnerText = description;
			Utils.AppendChild(e, "ServerState").InnerText = serverState.ToString();
			Utils.AppendChild(e, "resourceType").InnerText = _resourceType.ToString();
			if (supportsFallbackFromOffline)
			{
				Utils.AppendChild(e, "SupportsFallbackFromOffline");
			}
			foreach (string publishedCategory in publishedCategories)
			{
				Utils.AppendChild(e, "Category").InnerText = publishedCategory;
			}
			Utils.AppendChild(e, "startmenupath").InnerText = startmenufolder;
			Utils.AppendChild(e, "RecommendedMode").InnerText = recommendedMode.ToString();
			Utils.AppendChild(e, "showondesktop").InnerText = showOnDesktop.ToString();
			Utils.AppendChild(e, "showonstartmenu").InnerText = showOnStartmenu.ToString();
			Utils.AppendChild(e, "SubscriptionResponseReason").InnerText = SubscriptionResponseReason;
			if (isPrelaunchResource)
			{
				Utils.AppendChild(e, "IsPrelaunchResource").InnerText = "true";
			}
			// Reading through the property means a null cached value first triggers the registry
			// lookup in the LaunchCommandLine getter.
			Utils.AppendChild(e, "LaunchCommandLine").InnerText = LaunchCommandLine;
			if (ObrotroOnlinePromptMode != null)
			{
				Utils.AppendChild(e, "ObrotroOnlinePromptMode").InnerText = ObrotroOnlinePromptMode.ToString();
			}
			if (Keywords != null)
			{
				Utils.AppendChild(e, "Keywords").InnerText = Keywords;
			}
			if (ServerSideDisplayOrder != null)
			{
				// Only the server-side order is persisted; the constructor restores it from this
				// element as an OrderMarker.
				Utils.AppendChild(e, "DisplayOrder").InnerText = ServerSideDisplayOrder.ToString();
			}
		}

		/// <summary>
		/// Chains to the protected constructor so publishedCategories exists first. Elements read
		/// with a direct .InnerText are treated as required, and Enum.Parse throws on an unknown
		/// name. The last five elements are optional and are left at their defaults when absent.
		/// </summary>
		public ResourceBase(XmlElement e)
			: this()
		{
			friendlyName = Utils.GetChildByTagName(e, "FriendlyName").InnerText;
			description = Utils.GetChildByTagName(e, "Description").InnerText;
			serverState = (ServerSubscriptionState)Enum.Parse(typeof(ServerSubscriptionState), Utils.GetChildByTagName(e, "ServerState").InnerText);
			supportsFallbackFromOffline = (Utils.GetChildByTagName(e, "SupportsFallbackFromOffline") != null);
			// Assigned through the property, so its setter's change notification runs during
			// construction.
			SubscriptionResponseReason = Utils.GetChildByTagName(e, "SubscriptionResponseReason").InnerText;
			_resourceType = (ResourceType)Enum.Parse(typeof(ResourceType), Utils.GetChildByTagName(e, "resourceType").InnerText);
			string recommendedModeText = Utils.GetChildByTagName(e, "RecommendedMode").InnerText;
			startmenufolder = Utils.GetChildByTagName(e, "startmenupath").InnerText;
			recommendedMode = (RecommendedMode)Enum.Parse(typeof(RecommendedMode), recommendedModeText);
			// Convert.ToBoolean accepts the "True"/"False" text written by bool.ToString in
			// SaveServerStateToXml.
			showOnDesktop = Convert.ToBoolean(Utils.GetChildByTagName(e, "showondesktop").InnerText);
			showOnStartmenu = Convert.ToBoolean(Utils.GetChildByTagName(e, "showonstartmenu").InnerText);
			foreach (string category in Utils.GetChildListByTagName(e, "Category"))
			{
				publishedCategories.Add(category);
			}
			XmlElement child = Utils.GetChildByTagName(e, "ObrotroOnlinePromptMode");
			if (child != null)
			{
				ObrotroOnlinePromptMode = (ObrotroOnlinePromptMode)Enum.Parse(typeof(ObrotroOnlinePromptMode), child.InnerText);
			}
			child = Utils.GetChildByTagName(e, "IsPrelaunchResource");
			if (child != null)
			{
				isPrelaunchResource = Convert.ToBoolean(child.InnerText);
			}
			child = Utils.GetChildByTagName(e, "LaunchCommandLine");
			if (child != null)
			{
				LaunchCommandLine = child.InnerText;
			}
			child = Utils.GetChildByTagName(e, "Keywords");
			if (child != null)
			{
				Keywords = child.InnerText;
			}
			child = Utils.GetChildByTagName(e, "DisplayOrder");
			if (child != null)
			{
				// Restores into ServerSideDisplayOrder, not DisplayOrder, mirroring what
				// SaveServerStateToXml wrote under this tag.
				ServerSideDisplayOrder = new OrderMarker(child.InnerText);
			}
		}

		protected ResourceBase()
		{
			publishedCategories = new OwnedObservableCollection<IResource, string>(this);
		}

		public override string ToString()
		{
			return RID;
		}

		/// <summary>
		/// Fans a change out to the properties that depend on it before passing it to the base
		/// class.
		/// </summary>
		protected override void OnPropertyChanges(ref ObservableBase.PropertyChangeBlock block, string name)
		{
			if (ObservableBase.Eq(name, "State"))
			{
				NotifyPropertyChanged(ref block, "CanSubscribe");
				NotifyPropertyChanged(ref block, "CanUnSubscribe");
				// Leaving a logically subscribed state drops any override, so SupportsOfflineUse
				// returns to the configuration-derived value and its change is announced.
				if (!SubscriptionStateUtils.IsLogicallySubscribed(State) && supportsOfflineUseOverride.HasValue)
				{
					supportsOfflineUseOverride = null;
					NotifyPropertyChanged(ref block, "SupportsOfflineUse");
				}
			}
			// Both tooltips embed FriendlyName.
			if (ObservableBase.Eq(name, "FriendlyName"))
			{
				NotifyPropertyChanged(ref block, "StoreToolTip");
				NotifyPropertyChanged(ref block, "MyAppToolTip");
			}
			if (ObservableBase.Eq(name, "SupportsOfflineUse"))
			{
				// MyAppToolTip depends on SupportsOfflineUse. Here it is raised with
				// NotifyPropertyChanged_NoCheck rather than through the block.
				NotifyPropertyChanged_NoCheck("MyAppToolTip");
			}
			base.OnPropertyChanges(ref block, name);
		}

		public override void DbDumpChild(XmlElement parent, string options)
		{
			DbDumpSelf(Utils.AppendChild(parent, "ResourceBase"), options);
		}

		/// <summary>
		/// Any exception while dumping is recorded as an Exception element, so the elements written
		/// before it remain in the output.
		/// </summary>
		public override void DbDumpSelf(XmlElement e, string options)
		{
			try
			{
				Utils.AppendChild(e, "RID").InnerText = RID;
				// Reads the backing field, not the virtual State, so a derived override of State
				// does not change what is dumped.
				Utils.AppendChild(e, "State").InnerText = Enum.GetName(typeof(SubscriptionState), state);
				Utils.AppendChild(e, "FriendlyName").InnerText = FriendlyName;
				Utils.AppendChild(e, "Description").InnerText = Description;
				foreach (string publishedCategory in PublishedCategories)
				{
					Utils.AppendChild(e, "Category").InnerText = publishedCategory;
				}
				if (Progress != null)
				{
					((IDbDump)Progress).DbDumpChild(e, options + ",!presource");
				}
				Utils.AppendChild(e, "SubscriptionResponseReason").InnerText = SubscriptionResponseReason;
				base.DbDumpSelf(e, options);
			}
			catch (Exception ex)
			{
				Utils.AppendChild(e, "Exception").InnerText = ex.Message;
			}
		}

		/// <summary>
		/// Like most setters below, this compares with the current value first, so a notification
		/// is raised only on an actual change.
		/// </summary>
		public bool VPrefer
		{
			get
			{
				return vPrefer;
			}
			set
			{
				if (vPrefer != value)
				{
					vPrefer = value;
					NotifyPropertyChanged("VPrefer");
				}
			}
		}

		public string AppLimit
		{
			get
			{
				return appLimit;
			}
			set
			{
				if (appLimit != value)
				{
					appLimit = value;
					NotifyPropertyChanged("AppLimit");
				}
			}
		}

		public string Path
		{
			get
			{
				return path;
			}
			set
			{
				if (path != value)
				{
					path = value;
					NotifyPropertyChanged("Path");
				}
			}
		}

		public string CommandLineArgument
		{
			get
			{
				return commandLineArgument;
			}
			set
			{
				if (commandLineArgument != value)
				{
					commandLineArgument = value;
					NotifyPropertyChanged("CommandLineArgument");
				}
			}
		}

		public string WorkingDirectory
		{
			get
			{
				return workingDirectory;
			}
			set
			{
				if (workingDirectory != value)
				{
					workingDirectory = value;
					NotifyPropertyChanged("WorkingDirectory");
				}
			}
		}

		public bool IsLocalLaunchSuccessfull
		{
			get
			{
				return isLocalLaunchSuccessfull;
			}
			set
			{
				if (isLocalLaunchSuccessfull != value)
				{
					isLocalLaunchSuccessfull = value;
					NotifyPropertyChanged("IsLocalLaunchSuccessfull");
				}
			}
		}

		public string LocalRegistryKey
		{
			get
			{
				return localRegistryKey;
			}
			set
			{
				if (localRegistryKey != value)
				{
					localRegistryKey = value;
					NotifyPropertyChanged("LocalRegistryKey");
				}
			}
		}

		public string FriendlyName
		{
			get
			{
				return friendlyName;
			}
			protected set
			{
				if (friendlyName != value)
				{
					friendlyName = value;
					NotifyPropertyChanged("FriendlyName");
				}
			}
		}

		public bool ShowOnDesktop
		{
			get
			{
				return showOnDesktop;
			}
			protected set
			{
				if (showOnDesktop != value)
				{
					showOnDesktop = value;
					NotifyPropertyChanged("ShowOnDesktop");
				}
			}
		}

		public bool ShowOnStartmenu
		{
			get
			{
				return showOnStartmenu;
			}
			protected set
			{
				if (showOnStartmenu != value)
				{
					showOnStartmenu = value;
					NotifyPropertyChanged("ShowOnStartmenu");
				}
			}
		}

		public string StartmenuFolder
		{
			get
			{
				return startmenufolder;
			}
			protected set
			{
				if (startmenufolder != value)
				{
					startmenufolder = value;
					NotifyPropertyChanged("StartmenuFolder");
				}
			}
		}

		/// <summary>
		/// Uses ShowAsOfflineInUI, whereas MyAppToolTip uses SupportsOfflineUse. For example, with
		/// FriendlyName "Editor" and offline shown, the result is "Editor - " followed by
		/// ToolTipWorksOffline.
		/// </summary>
		public string StoreToolTip
		{
			get
			{
				if (ShowAsOfflineInUI)
				{
					return FriendlyName + " - " + CommonResource.ToolTipWorksOffline;
				}
				return FriendlyName;
			}
		}

		public string MyAppToolTip
		{
			get
			{
				if (SupportsOfflineUse)
				{
					return FriendlyName + " - " + CommonResource.ToolTipWorksOffline;
				}
				return FriendlyName;
			}
		}

		/// <summary>
		/// This setter notifies even when the value is unchanged; ServerSideDisplayOrder and
		/// LocalThumbprint behave the same way.
		/// </summary>
		public IComparable DisplayOrder
		{
			get
			{
				return _DisplayOrder;
			}
			set
			{
				_DisplayOrder = value;
				NotifyPropertyChanged("DisplayOrder");
			}
		}

		public IComparable ServerSideDisplayOrder
		{
			get
			{
				return _ServerSideDisplayOrder;
			}
			set
			{
				_ServerSideDisplayOrder = value;
				NotifyPropertyChanged("ServerSideDisplayOrder");
			}
		}

		public string Description
		{
			get
			{
				return description;
			}
			protected set
			{
				if (description != value)
				{
					description = value;
					NotifyPropertyChanged("Description");
				}
			}
		}

		/// <summary>
		/// By default true unless the configuration treats offline apps as online; derived classes
		/// may override this.
		/// </summary>
		protected virtual bool ShowAsOfflineInUI
		{
			get
			{
				return !Config.TreatOfflineAppsAsOnline;
			}
		}

		/// <summary>
		/// An explicit override wins. Otherwise the value is true only when offline apps are not
		/// treated as online and ObrotroRadeProg is non-empty.
		/// </summary>
		public virtual bool SupportsOfflineUse
		{
			get
			{
				if (supportsOfflineUseOverride!=null)
				{
					return supportsOfflineUseOverride.Value;
				}
				return !Config.TreatOfflineAppsAsOnline && !string.IsNullOrEmpty(Config.ObrotroRadeProg);
			}
			set
			{
				// Compares against the effective value, so setting the value the configuration
				// already yields leaves the override null and later configuration changes still
				// show through.
				if (value != SupportsOfflineUse)
				{
					supportsOfflineUseOverride = value;
					NotifyPropertyChanged("SupportsOfflineUse");
				}
			}
		}

		public virtual bool SupportsFallbackFromOffline
		{
			get
			{
				return supportsFallbackFromOffline;
			}
			protected set
			{
				if (supportsFallbackFromOffline != value)
				{
					supportsFallbackFromOffline = value;
					NotifyPropertyChanged("SupportsFallbackFromOffline");
				}
			}
		}

		public ObservableCollection<string> PublishedCategories
		{
			get
			{
				return publishedCategories;
			}
		}

		public RecommendedMode Recommended
		{
			get
			{
				return recommendedMode;
			}
			set
			{
				if (value != recommendedMode)
				{
					recommendedMode = value;
					NotifyPropertyChanged("Recommended");
				}
			}
		}

		public ServerSubscriptionState ServerState
		{
			get
			{
				return serverState;
			}
			set
			{
				// For example, Revoked arriving while State is logically subscribed is stored as
				// Pending_Revocation.
				ServerSubscriptionState serverSubscriptionState = OverrideStateForRevokeApp(value);
				if (serverSubscriptionState != serverState)
				{
					serverState = serverSubscriptionState;
					NotifyPropertyChanged("ServerState");
				}
			}
		}

		/// <summary>
		/// Maps only Revoked, and only while State is logically subscribed; every other value
		/// passes through unchanged.
		/// </summary>
		private ServerSubscriptionState OverrideStateForRevokeApp(ServerSubscriptionState newServerState)
		{
			if (newServerState == ServerSubscriptionState.SubscriptionStatus_Revoked && SubscriptionStateUtils.IsLogicallySubscribed(State))
			{
				return ServerSubscriptionState.SubscriptionStatus_Pending_Revocation;
			}
			return newServerState;
		}

		public string SubscriptionResponseReason
		{
			get
			{
				return subscriptionResponseReason;
			}
			set
			{
				if (value != subscriptionResponseReason)
				{
					subscriptionResponseReason = value;
					NotifyPropertyChanged("SubscriptionResponseReason");
				}
			}
		}

		private string subscriptionResponseReason;

		public SyncAction RequiredSync { get; set; }

		public bool CanSubscribe
		{
			get
			{
				return SubscriptionStateUtils.CanSubscribe(State);
			}
		}

		/// <summary>
		/// Never true for a Required resource. Otherwise, unsubscribing is allowed by the local
		/// state or by an approved, pending, denied or revoked server state.
		/// </summary>
		public bool CanUnSubscribe
		{
			get
			{
				return Recommended != RecommendedMode.Required && (SubscriptionStateUtils.CanUnsubscribe(State) || ServerSubscriptionStateUtils.IsApprovedPendingDeniedOrRevoked(ServerState));
			}
		}

		public virtual SubscriptionState State
		{
			get
			{
				return state;
			}
			set
			{
				if (value != state)
				{
					state = value;
					// Re-applies the revoke mapping for the new State. A stored Pending_Revocation
					// is not turned back into Revoked when the resource later leaves the
					// subscribed state, because the mapping changes only Revoked. ServerState is
					// notified before State.
					ServerState = OverrideStateForRevokeApp(ServerState);
					NotifyPropertyChanged("State");
				}
			}
		}

		public IProgressInfo Progress
		{
			get
			{
				return progress;
			}
			set
			{
				if (progress != value)
				{
					progress = value;
					NotifyPropertyChanged("Progress");
				}
			}
		}

		public bool ShowBorder
		{
			get
			{
				return _showBorder;
			}
			set
			{
				if (value != _showBorder)
				{
					_showBorder = value;
					NotifyPropertyChanged("ShowBorder");
				}
			}
		}

		public bool IsLaunching
		{
			get
			{
				return _IsLaunching;
			}
			set
			{
				if (value != _IsLaunching)
				{
					_IsLaunching = value;
					NotifyPropertyChanged("IsLaunching");
				}
			}
		}

		public IMarker Marker
		{
			get
			{
				return _Marker;
			}
			set
			{
				if (value != _Marker)
				{
					_Marker = value;
					NotifyPropertyChanged("Marker");
				}
			}
		}

		public virtual bool SupportsServerSideSubscription
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Only ResourceBase instances are merged; any other IResource is ignored.
		/// </summary>
		public virtual void MergeFromNewerVersion(IResource newVersion)
		{
			ResourceBase resourceBase = newVersion as ResourceBase;
			if (resourceBase != null)
			{
				// A resource in a transition state keeps its current State rather than taking the
				// newer copy's.
				if (!SubscriptionStateUtils.IsATranssitionState(State))
				{
					// State is set before MergeFromServerVersion so that the revoke mapping
					// applied to the incoming ServerState sees the updated State.
					State = resourceBase.State;
				}
				localRegistryKey = resourceBase.localRegistryKey;
				LocalThumbprint = resourceBase.LocalThumbprint;
				MergeFromServerVersion(resourceBase);
			}
		}

		/// <summary>
		/// Copies server-provided values through the property setters, so each change raises its
		/// own notification.
		/// </summary>
		protected void MergeFromServerVersion(IResource newVersion)
		{
			try
			{
				FriendlyName = newVersion.FriendlyName;
				Description = newVersion.Description;
				// In demo mode, demo resources keep their local ServerState; all other resources
				// take the server's.
				if (Config.DemoMode)
				{
					if (!Utils.IsDemoResource(RID))
					{
						ServerState = newVersion.ServerState;
					}
				}
				else
				{
					ServerState = newVersion.ServerState;
				}
				Recommended = newVersion.Recommended;
				ShowOnDesktop = newVersion.ShowOnDesktop;
				ShowOnStartmenu = newVersion.ShowOnStartmenu;
				StartmenuFolder = newVersion.StartmenuFolder;
				SubscriptionResponseReason = newVersion.SubscriptionResponseReason;
				// The launch command line is copied only for Native resources. Reading it on
				// newVersion may trigger that object's registry lookup.
				if (ResourceType == ResourceType.Native)
				{
					LaunchCommandLine = newVersion.LaunchCommandLine;
				}
				// A null order from the newer copy leaves the local order in place instead of
				// clearing it.
				if (newVersion.DisplayOrder != null)
				{
					DisplayOrder = newVersion.DisplayOrder;
				}
				if (newVersion.ServerSideDisplayOrder != null)
				{
					ServerSideDisplayOrder = newVersion.ServerSideDisplayOrder;
				}
				ListUtils.ReplaceContents(PublishedCategories, newVersion.PublishedCategories);
				// Prompt mode and keywords are copied even when null, so they can be cleared.
				ObrotroOnlinePromptMode = newVersion.ObrotroOnlinePromptMode;
				Keywords = newVersion.Keywords;
			}
			catch (Exception)
			{
				throw;
			}
		}

		public string LaunchCommandLine
		{
			get
			{
				// Lazily resolved while the cache is null. A lookup that finds nothing leaves it
				// null, so the registry is searched again on the next read.
				if (_LaunchCommandLine == null)
				{
					using (RegistryKey uninstallKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall"))
					{
						if (uninstallKey != null)
						{
							// Scans the current user's Uninstall subkeys for one whose ObrotroID
							// value equals RID and takes its LaunchString.
							foreach (string name in uninstallKey.GetSubKeyNames())
							{
								using (RegistryKey appKey = uninstallKey.OpenSubKey(name))
								{
									if (RID == (appKey.GetValue("ObrotroID") as string))
									{
										string launchCommandLine = appKey.GetValue("LaunchString") as string;
										if (launchCommandLine != null)
										{
											_LaunchCommandLine = launchCommandLine;
											return _LaunchCommandLine;
										}
										// A matching key without a LaunchString stops the scan and
										// falls through to the Native key.
										break;
									}
								}
							}
						}
					}
					// Second source: the per-RID key under Software\Obrotro\Dazzle\Native in the
					// current user's hive.
					using (RegistryKey nativeKey = Registry.CurrentUser.OpenSubKey("Software\\Obrotro\\Dazzle\\Native\\" + RID))
					{
						if (nativeKey != null)
						{
							string launchCommandLine = nativeKey.GetValue("LaunchString") as string;
							if (launchCommandLine != null)
							{
								_LaunchCommandLine = launchCommandLine;
								return launchCommandLine;
							}
						}
					}
					if (_LaunchCommandLine != null)
					{
						Tracer.Misc.Trace("WARNING found launchCommandLine in registry, but not set on object {0}", _LaunchCommandLine);
					}
				}
				return _LaunchCommandLine;
			}
			// Unlike most setters here, this one raises no change notification.
			set
			{
				if (_LaunchCommandLine != value)
				{
					_LaunchCommandLine = value;
				}
			}
		}

		public virtual bool RequiresReinstall()
		{
			return false;
		}

		/// <summary>
		/// Nullable; SaveServerStateToXml writes it only when it has a value.
		/// </summary>
		public ObrotroOnlinePromptMode? ObrotroOnlinePromptMode { get; set; }

		public string Keywords
		{
			get
			{
				return _Keywords;
			}
			set
			{
				if (_Keywords != value)
				{
					_Keywords = value;
					NotifyPropertyChanged("Keywords");
				}
			}
		}

		public ResourceType ResourceType
		{
			get
			{
				return _resourceType;
			}
			set
			{
				if (_resourceType != value)
				{
					_resourceType = value;
					NotifyPropertyChanged("ResourceType");
				}
			}
		}

		/// <summary>
		/// The base implementation ignores its arguments and returns a new SubscriptionData;
		/// derived classes may override it.
		/// </summary>
		public virtual ISubscriptionData Subscribe(ISubscriptionData workflowData, bool allowCredUi)
		{
			return new SubscriptionData();
		}

		/// <summary>
		/// No-op in the base class, as is SetServerDisplayOrder below.
		/// </summary>
		public virtual void Unsubscribe(bool allowCredUi)
		{
		}

		public virtual void SetServerDisplayOrder(bool allowCredUi)
		{
		}

		/// <summary>
		/// Copied from the newer copy in MergeFromNewerVersion.
		/// </summary>
		public string LocalThumbprint
		{
			get
			{
				return _LocalThumbprint;
			}
			set
			{
				_LocalThumbprint = value;
				NotifyPropertyChanged("LocalThumbprint");
			}
		}
	}
}
