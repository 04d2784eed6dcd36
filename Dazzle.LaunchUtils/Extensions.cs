/*
 * Warns that no suitable client exists for some or all requested client types and, when a download
 * site is configured, offers to open it in the configured browser. WarnNoClient suppresses a
 * second prompt for the same client-type string while the first is open. _WarnNoClient chooses the
 * message, and DownloadClient turns the type list into a URL suffix.
 */
using System;
using System.Windows;
using Dazzle.CustomMessageBox;
using System.Collections.Generic;
using System.Diagnostics;

namespace Dazzle.LaunchUtils
{
	public static class Extensions
	{
		/// <summary>
		/// Matched exactly and case-sensitively against each comma-separated entry, with no
		/// trimming.
		/// </summary>
		public const string Android = "application/android";
		public const string iOS = "application/ios";
		public const string RadeOffline = "radeOffline";
		public const string RadeOnline = "radeOnline";
		/// <summary>
		/// Prompt user to go to download site
		/// </summary>
		/// <param name="clientTypes">comma-separated string of client types.</param>
		public static void WarnNoClient(bool onlySome, string clientTypes)
		{
			// make sure we prompt once only for each client/clientTypes:
			lock (showing)
			{
				// A prompt for an identical string already on screen makes this call return at
				// once; the same types in another order count as a different string.
				if (showing.Contains(clientTypes))
				{
					return;
				}
				showing.Add(clientTypes);
			}
			try
			{
				_WarnNoClient(onlySome, clientTypes);
			}
			finally
			{
				// Removal in finally lets a later call prompt again even if the dialog threw.
				lock (showing)
				{
					showing.Remove(clientTypes);
				}
			}
		}
		static IList<string> showing = new List<string>();

		static void _WarnNoClient(bool onlySome, string clientTypes)
		{
			// Without a download prefix, or with no types to append to it, only an OK warning is
			// shown.
			if (Config.ExtensionDownloadWebSitePrefix == null || clientTypes == null)
			{
				string warningMsg;
				if (onlySome)
				{
					warningMsg = CommonResource.NoSuitableClientForSome;
				}
				else
				{
					warningMsg = CommonResource.NoSuitableClient;
					if (clientTypes != null)
					{
						foreach (string clientType in clientTypes.Split(new[] { ',' }))
						{
							// A mobile type ends the scan, while a rade match sets its message and
							// the scan continues, so radeOnline,application/ios yields
							// CannotRunMobileApps.
							if (string.Equals(clientType, Android) || string.Equals(clientType, iOS))
							{
								warningMsg = CommonResource.CannotRunMobileApps;
								break;
							}
							if (string.Equals(clientType, RadeOffline) || string.Equals(clientType, RadeOnline))
							{
								warningMsg = CommonResource.RadePluginNeeded;
							}
						}
					}
				}
				MessageBoxProvider.Show(warningMsg, MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			else
			{
				MessageBoxResult result = MessageBoxProvider.Show(onlySome ? CommonResource.NoSuitableClientForSomeGoGet : CommonResource.NoSuitableClientGoGet, MessageBoxButton.OKCancel, MessageBoxImage.Warning);
				if (result == MessageBoxResult.OK)
				{
					DownloadClient(clientTypes);
				}
			}
		}

		public static void DownloadClient(string clientTypes)
		{
			try
			{
				// For example, " application/ios, radeOnline;" becomes application/ios-radeOnline:
				// outer separators are trimmed, inner ones become dashes and spaces are dropped.
				clientTypes = clientTypes.Trim(new[] { ' ', ',', ';', '|' }).Replace(',', '-').Replace('|', '-').Replace(';', '-').Replace(" ", "");
				Process.Start(Config.WebBrowser, Config.ExtensionDownloadWebSitePrefix + Uri.EscapeUriString(clientTypes));
			}
			catch (Exception ex)
			{
				// Failures, including a null clientTypes, are traced here rather than rethrown.
				DB.Tracer.Install.Error(ex, "Error launching web browser");
			}
		}
	}
}
