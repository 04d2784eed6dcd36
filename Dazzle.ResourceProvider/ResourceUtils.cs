using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dazzle.Model;

namespace Dazzle.ResourceProvider
{
	/// <summary>Resource ids: providerId@@idWithinProvider.</summary>
	public static class ResourceUtils
	{
		private const string Separator = "@@";

		public static string RIDFromParts(string providerId, string idWithinProvider)
		{
			return providerId + Separator + idWithinProvider;
		}

		public static string ProviderIdFromRID(string rid)
		{
			return rid.Substring(0, rid.IndexOf(Separator));
		}

		public static string IdWithinProviderFromRID(string rid)
		{
			return rid.Substring(rid.IndexOf(Separator) + Separator.Length);
		}

		/// <summary>After delay, marks the resource as no longer launching, through dispatcher (an IDispatcher).</summary>
		public static void ClearLaunchAfterDelay(IResource resource, object dispatcher, TimeSpan delay)
		{
			Task.Delay(delay).ContinueWith(t => ((IDispatcher)dispatcher).Invoke(new Action(() => resource.IsLaunching = false)));
		}

		/// <summary>
		/// The folder under the Programs menu for the resource's shortcut: the store's StartMenuRootUnderPrograms,
		/// then the resource's category (UseCategoryAsStartMenuPath) or its start-menu folder.
		/// </summary>
		public static string RelativePathUnderProgramsMenu(IResource r)
		{
			ProviderSettings settings = r.Provider.Settings;
			return Path.Combine(settings.StartMenuRootUnderPrograms, SubPath(r, settings.UseCategoryAsStartMenuPath));
		}

		/// <summary>
		/// The folder under the desktop for the resource's shortcut: the store's DesktopRoot, then the resource's
		/// category when UseCategoryAsDesktopPath (with UseDifferentPathsforStartmenuAndDesktop), else the same as under the Programs menu.
		/// </summary>
		public static string RelativePathUnderDesktop(IResource r)
		{
			ProviderSettings settings = r.Provider.Settings;
			return Path.Combine(settings.DesktopRoot, settings.UseDifferentPathsforStartmenuAndDesktop
				? (settings.UseCategoryAsDesktopPath ? SubPath(r, true) : "") : SubPath(r, settings.UseCategoryAsStartMenuPath));
		}

		/// <summary>The name of the resource's shortcut: format with the resource's name as {0}, without the characters a file name may not hold.</summary>
		public static string ShortcutName(IResource r, string format)
		{
			return new string(string.Format(format, r.FriendlyName).Where(c => "\\/:*?\"<>|".IndexOf(c) < 0).ToArray()).Trim();
		}

		/// <summary>The resource's first category, or else its start-menu folder.</summary>
		private static string SubPath(IResource r, bool useCategory)
		{
			return (useCategory ? r.PublishedCategories.FirstOrDefault() : r.StartmenuFolder) ?? "";
		}
	}

	/// <summary>A resource's subscription state through an install.</summary>
	public static class ResourceSubscriptionStateUtils
	{
		public static void MarkRequestedSubscription(IResource r)
		{
			((ResourceBase)r).State = SubscriptionState.Subscribing;
		}

		public static void MarkSubscriptionSucceeded(IResource r, bool isInitialSubscribe)
		{
			((ResourceBase)r).State = SubscriptionState.Subscribed;
		}

		public static void MarkSubscriptionFailed(IResource r)
		{
			((ResourceBase)r).State = SubscriptionState.SubscribeFailed;
		}
	}
}
