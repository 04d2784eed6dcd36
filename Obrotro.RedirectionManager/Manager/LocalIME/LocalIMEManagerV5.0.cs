/*
 * Exchanges local IME settings with the remote side as small XML messages over the manager's pipe.
 * RetrieveSettings sends a request while holding the monitor on SettingsData and then waits.
 * ProcessData handles each incoming message: it fills SettingsData under the same monitor and
 * pulses the waiter, and it also tracks the driver's readiness in isActive. StoreSettings sends
 * only the IME mode, and sends nothing while inactive. PipeStateChange and Stop both clear
 * isActive, and PipeStateChange also wakes any waiting RetrieveSettings.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Runtime;
using System.Xml;
using System.IO;
using System.Security.Permissions;
using System.Threading;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.Diagnostics;

using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.LocalIME
{
    [ClassInterface(ClassInterfaceType.None),
    Guid("3733CC70-3471-48BF-82B6-0117F2312FA8")]
    [ComVisible(true)]
    public sealed class LocalIMEManager : RedirectionManagerBase, Obrotro.RedirectionManager.COM.ILocalIMEManager
    {
        /// <summary>
        /// Serves as both a shared buffer and a lock object; its monitor pairs the request made in
        /// RetrieveSettings with the reply parsed in ProcessData.
        /// </summary>
        readonly LocalIMESettings SettingsData = new LocalIMESettings();

        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public LocalIMEManager(Int32 sessionUniqueId, InteropCallback callbacks,  Win32WindowHandle parent) :
            base(sessionUniqueId, callbacks, "CTXIME ", parent, true)
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::LocalIMEManager : Entry and Exit");
        }
      
        protected override void ProcessData(byte[] data)
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::ProcessData : Entry");
            
            MemoryStream memoryStream = new MemoryStream(data);
            XmlReader xmlReader = XmlReader.Create(memoryStream);

         
            // Only the first node read decides the message, and the switch goes by its name. Any
            // other name, including that of an XML declaration, lands in the default branch.
            if (xmlReader.Read())
            {
                CdfLogger.TraceMessage("LocalIMEManager::ProcessData : processing tag {0} ",xmlReader.Name);
                switch (xmlReader.Name)
                {                    
                    case "LocalIMEDriverStatus":
                        // The next node, the element's text, decides readiness: the value Ready
                        // sets isActive and anything else clears it. Listeners are notified either
                        // way.
                        if (xmlReader.Read())
                        {
                            isActive = (xmlReader.Value == "Ready");
                            OnStatusActiveChanged();
                        }
                        break;

                    case "LocalIMERetrieveSettings":
                        {
                            Monitor.Enter(SettingsData);
                            try
                            {
                                // ReadToFollowing only moves forward, so the three elements must
                                // arrive in this order. Once one is missing, the reader runs to
                                // the end and the later ones are not found either. Enum.Parse
                                // throws on a name the enum does not define.
                                if (xmlReader.ReadToFollowing("FeatureState"))
                                {
                                    SettingsData.FeatureState = (LocalIMEMode)(Enum.Parse(typeof(LocalIMEMode), xmlReader.ReadString()));
                                }
                                if (xmlReader.ReadToFollowing("LearnMoreURL"))
                                {
                                    SettingsData.LearnMoreURL = xmlReader.ReadString();
                                }
                                if (xmlReader.ReadToFollowing("IsIMEPageShown"))
                                {
                                    SettingsData.IsIMEPageShown = (IMEPageShownMode)(Enum.Parse(typeof(IMEPageShownMode), xmlReader.ReadString()));
                                }
                                // The pulse happens even if no element matched, so a waiting
                                // RetrieveSettings still wakes and copies whatever SettingsData
                                // holds.
                                Monitor.Pulse(SettingsData);
                            }
                            finally
                            {
                                Monitor.Exit(SettingsData);
                            }
                        }
                        break;

                    default:
                        CdfLogger.TraceError("LocalIMEManager::ProcessData : unknown tag {0}", Encoding.UTF8.GetString(data));
                        break;
                }
            }
            memoryStream.Close();
            CdfLogger.TraceEntryExitLog("LocalIMEManager::ProcessData : Exit");
        }

        public bool StoreSettings(ILocalIMESettings settings)
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::StoreSettings : Entry");

            // The argument is cast to the concrete class, so an ILocalIMESettings from another
            // implementation throws InvalidCastException here.
            LocalIMESettings imeSettings = (LocalIMESettings)settings;
            if (isActive)
            {
                // For FeatureState Off this sends
                // <LocalIMEStoreSettings><LocalIMEMode>Off</LocalIMEMode></LocalIMEStoreSettings>.
                // LearnMoreURL and IsIMEPageShown are never sent.
                StringBuilder storeData = new StringBuilder("<LocalIMEStoreSettings>");
                storeData.Append("<LocalIMEMode>");
                storeData.Append(imeSettings.FeatureState.ToString());
                storeData.Append("</LocalIMEMode>");
                storeData.Append("</LocalIMEStoreSettings>");
                TransmitData(Encoding.UTF8.GetBytes(storeData.ToString()));
            }
            else
            {
                CdfLogger.TraceMessage("LocalIMEManager::StoreSettings : LocalIME manager is not active");
            }

            CdfLogger.TraceEntryExitLog("LocalIMEManager::StoreSettings : Exit ({0})", isActive);
            return isActive;
        }

        public ILocalIMESettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::RetrieveSettings : Entry");

            ILocalIMESettings imeSettings = new LocalIMESettings();

            // Allows at most two waits of 5000 ms each.
            int retryCount = 2;
            if (isActive)
            {
                // The monitor is taken before the request goes out, so a reply cannot be pulsed
                // before Wait starts. Wait releases the monitor, which lets ProcessData fill
                // SettingsData.
                Monitor.Enter(SettingsData);
                TransmitData(Encoding.UTF8.GetBytes("<LocalIMERetrieveSettings></LocalIMERetrieveSettings>"));

                do
                {
                    // Wait returns true when pulsed within 5000 ms. On a timeout,
                    // PipeStateChange(false) clears isActive, so the loop condition then ends the
                    // wait. PipeStateChange re-enters a monitor that this thread already holds.
                    if (Monitor.Wait(SettingsData, 5000))
                        break;

                    // assume VM is gone
                    PipeStateChange(false);

                    retryCount--;
                    CdfLogger.TraceError("LocalIMEManager::RetrieveSettings : Timeout while waiting for LocalIMESettings. Attempt = {0}", retryCount);
                } while (retryCount > 0 && isActive);

                // If the wait ended through a lost pipe, isActive is false and the caller gets the
                // constructor defaults: mode Off and an empty LearnMoreURL.
                if (isActive)
                {
                    imeSettings.Set(SettingsData.Get());
                }
                Monitor.Exit(SettingsData);
            }
    
            CdfLogger.TraceEntryExitLog("LocalIMEManager::RetrieveSettings : Exit");

            return imeSettings;
        }

        protected override void PipeStateChange(bool newActiveState)
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::PipeStateChange : Entry (new state {0})", newActiveState);
            // Acts only on a change from active to inactive. Becoming active here does nothing,
            // because readiness is set by the driver status message.
            if ( (isActive)  && (!newActiveState))
            {
                CdfLogger.TraceMessage("LocalIMEManager::PipeStateChange : We seem to have lost the pipe");
                isActive = false;
                OnStatusActiveChanged();
                
                // Wakes a RetrieveSettings waiting on SettingsData, so it stops waiting without
                // running into its timeout.
                Monitor.Enter(SettingsData);
                Monitor.Pulse(SettingsData);
                Monitor.Exit(SettingsData);
            }
            CdfLogger.TraceEntryExitLog("LocalIMEManager::PipeStateChange : Exit");
        }

        /// <summary>
        /// Clears isActive and raises the status and stop notifications before the base class
        /// stops.
        /// </summary>
        public override void Stop()
        {
            CdfLogger.TraceEntryExitLog("LocalIMEManager::Stop : Entry");  
            isActive = false;
            OnStatusActiveChanged();
            OnStopped();
            base.Stop();
            CdfLogger.TraceEntryExitLog("LocalIMEManager::Stop : Exit");
        }

    }

    [ClassInterface(ClassInterfaceType.None),
    Guid("73D9E69B-7EC0-4CEE-AA14-BC3E6737C2AC")]
    [ComVisible(true)]
    public class LocalIMESettings : Obrotro.RedirectionManager.COM.ILocalIMESettings
    {
        LocalIMESettingsData _data;

        /// <summary>
        /// All three properties read and write fields of _data, so Get and Set see the same values
        /// the properties do.
        /// </summary>
        public LocalIMEMode FeatureState { get { return _data.IMEMode; } set { _data.IMEMode = value; } }

        public string LearnMoreURL { get { return _data.LearnMoreURL; } set { _data.LearnMoreURL = value; } }

        public IMEPageShownMode IsIMEPageShown { get { return _data.IMEPageShownMode; } set { _data.IMEPageShownMode = value; } }

        public LocalIMESettings()
        {
            CdfLogger.TraceEntryExitLog("LocalIMESettings::LocalIMESettings : Entry");
            _data.IMEMode = LocalIMEMode.Off;
            _data.LearnMoreURL = "";
            CdfLogger.TraceEntryExitLog("LocalIMESettings::LocalIMESettings : Exit");
        }

        #region ILocalIMESettings Members

        public LocalIMESettingsData Get()
        {
            return _data;
        }

        public void Set(LocalIMESettingsData data)
        {
            _data = data;
        }

        #endregion
    }
}
