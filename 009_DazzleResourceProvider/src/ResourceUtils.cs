using System;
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

		/// <summary>The folder under the Programs menu for the resource's shortcut. Not written yet: it comes with the installing side.</summary>
		public static string RelativePathUnderProgramsMenu(IResource r)
		{
			throw new NotImplementedException();
		}

		/// <summary>The folder under the desktop for the resource's shortcut. Not written yet: it comes with the installing side.</summary>
		public static string RelativePathUnderDesktop(IResource r)
		{
			throw new NotImplementedException();
		}

		/// <summary>The name of the resource's shortcut from format. Not written yet: it comes with the installing side.</summary>
		public static string ShortcutName(IResource r, string format)
		{
			throw new NotImplementedException();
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
