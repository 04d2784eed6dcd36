/*
 * Subscribes to a global state object's property changes; each time a refresh finishes, it looks
 * for a resource keyword entry named FollowMeDataAccess and, if that entry has a non-empty value,
 * writes two fixed values under a per-user registry key. Init must run first to attach the
 * handler, and it ignores its window and flag arguments.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Dazzle.DB;
using Dazzle.Model;
using Microsoft.Win32;
using System.Windows;

namespace Dazzle.FMD
{
    public class FmdSetup
    {
        internal static IGlobalState s_mainState;

        public static void Init(IGlobalState mainState, Window ownerWindow, bool showPasswordError)
        {
            s_mainState = mainState;
            // Each call adds another handler, so calling Init twice runs the handler twice per
            // change.
            mainState.PropertyChanged += new PropertyChangedEventHandler(state_PropertyChanged);
        }

        static void state_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            try
            {
                var theState = sender as IGlobalState;
                // Only the IsRefreshInProgress property is handled, and only once it returns to
                // None.
                if (theState != null && e.PropertyName == "IsRefreshInProgress")
                {
                    if (theState.IsRefreshInProgress == RefreshInProgress.None)
                    {
                        // Takes the first matching resource only; this filter is case-sensitive,
                        // while the prefix test below ignores case.
                        IResource tenantResource = theState.Resources.FirstOrDefault(r => r.Keywords != null && r.Keywords.Contains("FollowMeDataAccess="));
                        string urlValue = string.Empty;
                        if (tenantResource != null && !string.IsNullOrEmpty(tenantResource.Keywords))
                        {
                            // For example, "A=1;FollowMeDataAccess=abc" yields "abc" from the
                            // second entry.
                            foreach (string keyword in tenantResource.Keywords.Split(';'))
                            {
                                if (keyword.StartsWith("FollowMeDataAccess", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    Tracer.FMD.Trace("FollowMeDataAccess found: " + keyword);
                                    int index = keyword.IndexOf('=');
                                    // The value is everything after the first '='.
                                    // "FollowMeDataAccess=" yields an empty value and still ends
                                    // the loop, so nothing is written.
                                    if (index > 0)
                                    {
                                        urlValue = keyword.Substring(index + 1);
                                        Tracer.FMD.Trace("url: " + urlValue);
                                        break;
                                    }
                                }
                            }
                        }
                        // The value itself is never stored; it only decides whether the write
                        // happens.
                        if (!string.IsNullOrEmpty(urlValue))
                        {
                            const string keyName = @"SOFTWARE\Obrotro\ShareFile\SSO";
                            const string methodName = "Method";
                            const string methodValue = "receiver";
                            const string userConfigurableName = "UserConfigurable";
                            // CreateSubKey opens the key or creates it, so the values are
                            // rewritten after every finished refresh.
                            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyName))
                            {
                                if (key != null)
                                {
                                    key.SetValue(methodName, methodValue);
                                    key.SetValue(userConfigurableName, 0);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are traced and not rethrown, so a failure here does not reach the
                // code raising PropertyChanged.
                Tracer.FMD.Error(ex, "state_PropertyChanged Exception");
            }
        }
    }
}
