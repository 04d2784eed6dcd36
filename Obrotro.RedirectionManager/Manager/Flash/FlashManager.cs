/*
 * Exchanges small XML messages with a service (the base class is given the name "CTXFLS2") to
 * learn whether Flash redirection is ready and to read or store its settings. ProcessData handles
 * each incoming message by its root element. A driver status message sets the inherited isActive
 * flag, and a settings reply fills the private SettingsData object and pulses it. RetrieveSettings
 * holds SettingsData's monitor while it sends its request and waits for that pulse, so
 * SettingsData is both the store for replies and the lock that pairs a request with its answer.
 * PipeStateChange and Stop clear isActive, and PipeStateChange also pulses SettingsData so a
 * waiting caller wakes early.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Xml;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.Properties;

namespace Obrotro.RedirectionManager.Manager.Flash
{
    #region Flash Settings
    /// <summary>
    /// COM-visible settings object whose four properties all read and write one FlashSettingsData
    /// value. Get and Set move that whole value in and out, which is how
    /// FlashManager.RetrieveSettings fills a fresh object from its shared settings.
    /// </summary>
    [GuidAttribute("df3e2f2d-6863-4dcb-a174-3c0b2090c420")]
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class FlashSettings : IFlashSettings
    {
        FlashSettingsData _data;

        public FlashFeatureState FeatureState
        {
            set
            {
                _data.FeatureState = value;
            }
            get
            {
                return _data.FeatureState;
            }
        }

        public string DownloadURL
        {
            set
            {
                _data.DownloadURL = value;
            }
            get
            {
                return _data.DownloadURL;
            }
        }

        public string LearnMoreURL
        {
            set
            {
                _data.LearnMoreURL = value;
            }
            get
            {
                return _data.LearnMoreURL;
            }
        }

        public bool FeatureStateReadOnly
        {
            set
            {
                _data.FeatureStateReadOnly = value;
            }
            get
            {
                return _data.FeatureStateReadOnly;
            }
        }

        public FlashSettings()
        {
            CdfLogger.TraceEntryExitLog("FlashSettings::FlashSettings : Entry");
            // Defaults that callers see whenever no settings reply arrives: feature state Prompt,
            // no download URL, and the learn-more URL from resources. FeatureStateReadOnly is not
            // set here.
            _data.FeatureState = FlashFeatureState.Prompt;
            _data.DownloadURL = "";
            _data.LearnMoreURL = Resources.FlashLearnMoreURL;
            CdfLogger.TraceEntryExitLog("FlashSettings::FlashSettings : Exit");
        }

        public FlashSettingsData Get()
        {
            return _data;
        }

        public void Set(FlashSettingsData data)
        {
            _data = data;
        }
    }
    #endregion


	/// <summary>
	/// Manager class that talks to the Flash service
	/// </summary>
    [GuidAttribute("6f27ea93-40eb-4ac4-9332-fa6c2e46a680")]
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
	[ComVisible(true)]
	public sealed class FlashManager : RedirectionManagerBase, IFlashManager
	{
		/// <summary>
        /// Class constructor
		/// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public FlashManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
                            : base(sessionUniqueId, callbacks, "CTXFLS2", parent, true)
		{
			CdfLogger.TraceEntryExitLog("FlashManager::FlashManager : Entry and Exit");
		}

		/// <summary>
		/// Class method to process data received from the service
		/// </summary>
		/// <param name="data">[IN]</param>
		protected override void ProcessData(byte[] data)
        {
            CdfLogger.TraceEntryExitLog("FlashManager::ProcessData : Entry");

            // The message is read as one XML document, and only its first node picks the case
            // below, so the root element must be the first node for any tag to match.
            MemoryStream ms = new MemoryStream(data);
			XmlReader xr = XmlReader.Create(ms);
            
			if (xr.Read())
            {
                CdfLogger.TraceMessage("FlashManager::ProcessData : processing tag {0} ", xr.Name);
                switch (xr.Name)
                {
					// Data on whether the manager is active or not
	                case "FlashDriverStatus":
                        if (xr.Read())
                        {
                            // The next node is the element's text:
                            // <FlashDriverStatus>Ready</FlashDriverStatus> gives Value "Ready" and
                            // sets isActive to true, and any other text clears it.
                            isActive = xr.Value == "Ready";
                            OnStatusActiveChanged();
                        }
                        break;
                    // Settings of the manager
	                case "FlashRetrieveSettings":
                        // Entering here waits until RetrieveSettings has reached Monitor.Wait and
                        // released the lock, so the pulse below cannot come before the wait.
                        Monitor.Enter(SettingsData);
                        try
                        {
                            // ReadToFollowing only moves forward, so FeatureState, DownloadURL and
                            // LearnMoreURL are picked up only in that order. An element that is
                            // missing or out of place keeps its earlier value.
                            if (xr.ReadToFollowing("FeatureState"))
                            {
                                // A missing ReadOnly attribute leaves the flag unchanged. A
                                // present one is compared case-insensitively, so "True" counts as
                                // true.
                                string readOnlyAttribute = xr.GetAttribute("ReadOnly");
                                if (readOnlyAttribute != null)
                                {
                                    SettingsData.FeatureStateReadOnly = readOnlyAttribute.ToLower() == "true";
                                }
                                // Enum.Parse throws unless the text names a FlashFeatureState
                                // member or is a number. In that case the pulse is skipped, but
                                // finally still releases the lock.
                                SettingsData.FeatureState = (FlashFeatureState)Enum.Parse(typeof(FlashFeatureState), xr.ReadString());
                            }
                            if (xr.ReadToFollowing("DownloadURL"))
                            {
                                SettingsData.DownloadURL = xr.ReadString();
                            }
                            if (xr.ReadToFollowing("LearnMoreURL"))
                            {
                                SettingsData.LearnMoreURL = xr.ReadString();
                            }
                            // Wakes the waiting RetrieveSettings caller, which resumes only after
                            // this thread leaves the monitor.
                            Monitor.Pulse(SettingsData);
                        }
                        finally
                        {
                            Monitor.Exit(SettingsData);
                        }
                        break;
                    default:
                        CdfLogger.TraceError("FlashManager::ProcessData : unknown tag {0}", Encoding.UTF8.GetString(data));
                        break;
                }
            }

            ms.Close();

            CdfLogger.TraceEntryExitLog("FlashManager::ProcessData : Exit");
		}

		/// <summary>
		/// Store the device settings
		/// </summary>
        /// <param name="settings">[IN] Settings to store</param>
		/// <returns>Success</returns>
        public bool StoreSettings(IFlashSettings settings)
        {
            CdfLogger.TraceEntryExitLog("FlashManager::StoreSettings : Entry");
            // The cast requires the concrete FlashSettings class.
            FlashSettings flashSettings = (FlashSettings)settings;

            if (isActive)
            {
                // If we have something to store
                if (!flashSettings.FeatureStateReadOnly)
                {
                    // Only the feature state is sent, for example
                    // <FlashStoreSettings><FeatureState>Prompt</FeatureState></FlashStoreSettings>.
                    // The URLs are never stored.
                    StringBuilder cmdString = new StringBuilder("<FlashStoreSettings>");
                    cmdString.Append("<FeatureState>");
                    cmdString.Append(flashSettings.FeatureState.ToString());
                    cmdString.Append("</FeatureState>");
                    cmdString.Append("</FlashStoreSettings>");
                    byte[] data = Encoding.UTF8.GetBytes(cmdString.ToString());
                    TransmitData(data);
                }
                else
                {
                    CdfLogger.TraceMessage("FlashManager::StoreSettings : read-only state");
                }
            }
            else
            {
                CdfLogger.TraceMessage("FlashManager::StoreSettings : Flash manager is not active");
            }
            CdfLogger.TraceEntryExitLog("FlashManager::StoreSettings : Exit ({0})", isActive);
            // Reflects isActive only, so a read-only state that sent nothing still returns true.
            return isActive;
        }

		/// <summary>
		/// Retrieve the Flash settings
		/// </summary>
		/// <returns>The data stored at the data service</returns>
        public IFlashSettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("FlashManager::RetrieveSettings : Entry");
            // Returned with its constructor defaults when the manager is inactive or no reply
            // arrives.
            IFlashSettings flashSettings = new FlashSettings();
            int tries = 2;
            if (isActive)
            {
                // The lock is taken before sending, so ProcessData, which needs the same lock to
                // store and pulse the reply, cannot finish before Wait starts.
                Monitor.Enter(SettingsData);
                byte[] data = Encoding.UTF8.GetBytes("<FlashRetrieveSettings></FlashRetrieveSettings>");
                TransmitData(data);               
                do
                {
                    // Wait releases the lock. It returns true when pulsed, by a reply or by
                    // PipeStateChange, and false after 5000 ms. On a timeout,
                    // PipeStateChange(false) clears isActive if it was set, so the loop usually
                    // ends after one 5-second wait.
                    if (Monitor.Wait(SettingsData, 5000)) 
                        break;
                    PipeStateChange(false);
                    tries--;
                } while (tries > 0 && isActive);

                if (isActive)
                {
                    // Copies the stored data while still holding the lock, so a reply being
                    // processed cannot change it halfway.
                    flashSettings.Set(SettingsData.Get());
                    Monitor.Exit(SettingsData);
                }
                else
                {
                    Monitor.Exit(SettingsData);
                }
            }
            CdfLogger.TraceEntryExitLog("FlashManager::RetrieveSettings : Exit");
            return flashSettings;
        }

        /// <summary>
        /// Handle the pipe state changing
        /// </summary>
        /// <param name="newActiveState">[IN] Is the pipe active or not</param>
        protected override void PipeStateChange(bool newActiveState)
        {
            CdfLogger.TraceEntryExitLog("FlashManager::PipeStateChange : Entry (new state {0})", newActiveState);
            if (isActive == true && newActiveState == false)
            {
                CdfLogger.TraceMessage("FlashManager::PipeStateChange : We seem to have lost the pipe");
                isActive = false;
                OnStatusActiveChanged();
                // Pulse requires the monitor to be held. It wakes a RetrieveSettings call in
                // Monitor.Wait, which then sees isActive false instead of waiting out its timeout.
                Monitor.Enter(SettingsData);
                Monitor.Pulse(SettingsData);
                Monitor.Exit(SettingsData);
            }
            CdfLogger.TraceEntryExitLog("FlashManager::PipeStateChange : Exit");
        }

		/// <summary>
		/// Stop any further actions
		/// </summary>
		public override void Stop()
		{
			CdfLogger.TraceEntryExitLog("FlashManager::Stop : Entry");

			// Cleared before the events are raised, so handlers already see the manager as
			// inactive; base.Stop runs last.
			isActive = false;

			// Tell our parent
			OnStatusActiveChanged();
			OnStopped();
			
			base.Stop();

			CdfLogger.TraceEntryExitLog("FlashManager::Stop : Exit");
		}

		// Contains the settings
		private readonly FlashSettings SettingsData = new FlashSettings();
	}
}
