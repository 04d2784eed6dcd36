/*
 * Keeps one session's relative-mouse settings and exchanges them with the VC as XML over the base
 * class's size-prefixed pipe. InputManager owns a single InputSettings instance that holds the
 * values and also serves as the monitor lock. RetrieveSettings sends a request and waits on that
 * lock. ProcessData, running on the receive-loop thread, fills the settings from the
 * RespRelativeMouseData reply and pulses the waiter. PipeStateChange(false) also pulses, so a
 * waiting caller is released when the pipe drops. StoreSettings sends only the user's
 * EnableRelativeMouse flag and returns without waiting for a reply.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Threading;
using System.Diagnostics;
using Obrotro.Diagnostics;
using Trace = System.Diagnostics.Trace;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.COM;
using System.Runtime.InteropServices;

namespace Obrotro.RedirectionManager.Manager.Input
{
    [Guid("9A3DB6DE-527C-49C7-8860-034AB59BB036")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class InputSettings : IInputSettings
    {
        private RelativeMouseSettings _setting;

        // Settings used inside Win32 client to control redirection settings
        public bool HostSupported
        {
            get { return _setting.RelativeMouseSupportedByHost; }
            set { _setting.RelativeMouseSupportedByHost = value; }
        }
        public bool FeatureSupported
        {
            get { return _setting.RelativeMouseSuppportedByFeature; }
            set { _setting.RelativeMouseSuppportedByFeature = value; }
        }
        public bool EnableRelativeMouse
        {
            get { return _setting.RelativeMouseEnabledByUser; }
            set { _setting.RelativeMouseEnabledByUser = value; }
        }
        public InputSettings()
        {
            CdfLogger.TraceEntryExitLog("InputSettings::InputSettings:Entry");
            _setting.RelativeMouseSupportedByHost = false;
            _setting.RelativeMouseSuppportedByFeature = false;
            _setting.RelativeMouseEnabledByUser = false;
            CdfLogger.TraceEntryExitLog("InputSettings::InputSettings:Exit");
        }
        #region IInputSettings Members

        /// <summary>
        /// return inputsettings setting
        /// </summary>
        /// <returns>The relative mouse inputsettings information.</returns>
        public RelativeMouseSettings Get()
        {
            return _setting;
        }

        /// <summary>
        /// set inputsettings setting
        /// </summary>
        public void Set(RelativeMouseSettings data)
        {
            _setting = data;
        }
        #endregion
    }

    [Guid("8F2D9584-456E-40BF-BDCC-5F40CE14E07D")]
    [ComVisible(true)]
    public sealed class InputManager : RedirectionManagerBase, IInputManager
    {
        private readonly InputSettings _settingsdata = new InputSettings();

        /// <summary>
        /// The channel name "CTXICA " is seven characters including its trailing space. The base Go
        /// loop runs only for names of length 7 and trims the name when building the pipe name.
        /// Passing singleton false makes KeepAlive start true and creates no named event.
        /// </summary>
        public InputManager(int sessionUniqueId,
                            InteropCallback callbacks,
                            Win32WindowHandle parent)
            :
            base(sessionUniqueId, callbacks, "CTXICA ", parent, false)// Input is not singleton
        {
            CdfLogger.TraceEntryExitLog("InputManager::InputManager::Contructor");
        }

        /// <summary>
        /// Process incoming data from VC
        /// </summary>
        /// <param name="data">bytearray containing xml data</param>
        protected override void ProcessData(byte[] data)
        {
            CdfLogger.TraceEntryExitLog("InputManager::ProcessData: Entry");
            
            MemoryStream ms = new MemoryStream(data);
            XmlReader xr = XmlReader.Create(ms);

            Trace.WriteLine("Received: " + xr.ToString());

            if (xr.Read())
            {
                CdfLogger.TraceMessage("InputManager::ProcessData: processing tag {0} ", xr.Name);

                // Only the first node read is checked, and only RespRelativeMouseData updates
                // settings. Any other tag is logged and its data ignored.
                if (xr.Name == "RespRelativeMouseData")
                {
                    // Holding the lock while all three fields change lets RetrieveSettings, which
                    // waits on the same object, see them updated together. The Pulse then wakes
                    // that waiter.
                    Monitor.Enter(_settingsdata);
                    // ReadToFollowing scans forward to the end of the document, so the elements
                    // must come in this order. If one is missing, the reader ends up at the end,
                    // and that value and all later ones keep their previous values.
                    if (xr.ReadToFollowing("HostSupported"))
                    {
                        // The text is lower-cased first, so "True" or "TRUE" gives true and any
                        // other text gives false.
                        _settingsdata.HostSupported = (xr.ReadString().ToLower() == "true");
                    }
                    else
                    {
                        System.Diagnostics.Trace.WriteLine("ProcessData: Failed to find HostSupported flag");
                    }
                    if (xr.ReadToFollowing("FeatureSupported"))
                    {
                        _settingsdata.FeatureSupported = (xr.ReadString().ToLower() == "true");
                    }
                    if (xr.ReadToFollowing("EnableRelativeMouse"))
                    {
                        _settingsdata.EnableRelativeMouse = (xr.ReadString().ToLower() == "true");
                    }
                    Monitor.Pulse(_settingsdata);
                    Monitor.Exit(_settingsdata);
                }
                else
                    CdfLogger.TraceError(
                                "InputManager::ProcessData Incorrect tag <{0}>detected",
                                xr.Name
                            );
            }
            else
                CdfLogger.TraceError("InputManager::ProcessData Failed to read data from engine");

            ms.Close();
            CdfLogger.TraceEntryExitLog("InputManager::ProcessData: Exit");
        }

        /// <summary>
        /// Store information given in the inputsettings object. The return
        /// value is always true since there is no guarantee that the VC
        /// engine has processed the message by the time this method returns.
        /// </summary>
        /// <param name="settings">input settings information</param>
        public bool StoreSettings(IInputSettings settings)
        {
            CdfLogger.TraceEntryExitLog("InputManager::StoreSettings:Entry");
            // The cast throws if settings is an IInputSettings from another implementation.
            InputSettings inputSettings = (InputSettings)settings;
            StringBuilder theMessage = new StringBuilder("<SetRelativeMouseData>");

            theMessage.Append("<EnableRelativeMouse>");
            // bool.ToString yields "True"/"False", which is lower-cased to the same "true"/"false"
            // text that ProcessData parses. HostSupported and FeatureSupported are not sent.
            theMessage.Append(inputSettings.EnableRelativeMouse.ToString().ToLower());
            theMessage.Append("</EnableRelativeMouse>");
            theMessage.Append("</SetRelativeMouseData>");

            Trace.WriteLine("Sending settings: " + theMessage.ToString());

            // TransmitData sends nothing once KeepAlive is false, and WriteAsync only starts the
            // write, so the true returned below says nothing about delivery.
            TransmitData(Encoding.UTF8.GetBytes(theMessage.ToString()));

            CdfLogger.TraceEntryExitLog("InputManager::StoreSettings:Exit");
            return (true);
        }

        public IInputSettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("InputManager::RetrieveSettings:Entry");
            InputSettings ret = new InputSettings();

            // lock the _settingsdata so we avoid race conditions
            Monitor.Enter(_settingsdata);
            // With two retries of 5000 ms each, a reply that never arrives blocks the caller for
            // about 10 s before the last stored values are returned.
            int retriesleft = 2;
            // The request is sent while the lock is held. ProcessData for the reply therefore
            // blocks on Monitor.Enter until Wait releases the lock, so its Pulse cannot fire
            // before this thread is waiting.
            TransmitData(Encoding.UTF8.GetBytes("<ReqRelativeMouseData></ReqRelativeMouseData>"));
            do
            {
                // Note: we are releasing the lock while waiting. This allows the data 
                //       to be been processed.
                if (Monitor.Wait(_settingsdata, 5000)) break;

                // On timeout this thread still holds the lock, so the Enter inside PipeStateChange
                // re-enters it and its Pulse reaches no other waiter here.
                this.PipeStateChange(false);
                retriesleft--;
            }
            while (retriesleft > 0);

            // We have the lock so safe to just copy
            ret.Set(_settingsdata.Get());

            // all done release the lock
            Monitor.Exit(_settingsdata);
            CdfLogger.TraceEntryExitLog("InputManager::RetrieveSettings:Exit");
            return ret;
        }

        protected void DumpSettings()
        {
            System.Diagnostics.Trace.WriteLine("DumpSettings: Host Supported:" + _settingsdata.HostSupported.ToString() + 
                " stored user setting: " + _settingsdata.EnableRelativeMouse.ToString());
        }

        protected override void PipeStateChange(bool newActiveState)
        {
            CdfLogger.TraceEntryExitLog(
                    "InputManager::PipeStateChange: Entry new state {0}",
                    newActiveState
                );

            // we disconnected, release any waiting threads!
            if (newActiveState == false)
            {
                // We are going to pulse the thread waiting. We need to get the lock first.
                Monitor.Enter(_settingsdata);
                // Wakes a RetrieveSettings caller blocked in Wait. Its Wait returns true, so it
                // stops retrying and returns whatever values are currently stored.
                Monitor.Pulse(_settingsdata);
                Monitor.Exit(_settingsdata);
            }

            CdfLogger.TraceEntryExitLog("InputManager::PipeStateChange: Exit");
        }

        
    }
}
