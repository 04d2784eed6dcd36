/*
 * Drives a USB redirection service (the base class is given the name "CTXGUSB") by sending XML
 * commands and handling XML replies in ProcessData, which dispatches on each message's root
 * element. ListDevices and RetrieveSettings hold a monitor (DeviceListLock or SettingsData) while
 * sending a request, then wait until ProcessData stores the reply and pulses it. ParseItemList and
 * ParseItem turn device lists into UsbDevice arrays, recursing into a composite device's interface
 * list. Insertion messages fill InsertDeviceListData, which is either shown through a registered
 * IUsbInsertNotification or sent straight back by SendInsertList.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.Properties;

// Manager class that talks to the USB service
namespace Obrotro.RedirectionManager.Manager.Usb
{
    /// <summary>
    /// The device and settings operations, apart from SendInsertList, check the inherited isActive
    /// flag first. When it is clear they only log, then return false, null or a default
    /// UsbSettings, or do nothing. Device IDs placed in commands are escaped with
    /// SecurityElement.Escape, so characters such as &lt; or &amp; cannot break the XML.
    /// </summary>
    [GuidAttribute("a8bef34f-f1b4-41a0-9a04-f4bf9f2fd1de")]
    [ClassInterfaceAttribute(ClassInterfaceType.None)]
	[ComVisible(true)]
	public sealed class UsbManager : RedirectionManagerBase, IUsbManager
    {
		/// <summary>
		/// Class constructor
		/// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public UsbManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
                            : base(sessionUniqueId, callbacks, "CTXGUSB", parent, true)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::UsbManager : Entry and Exit");
        }


		/// <summary>
		/// Parse an XML item list
		/// </summary>
		/// <param name="xReader">[in]</param>
		/// <param name="deviceListData">[IN] [OUT] For parsing into</param>
        /// <returns>Success</returns>
        private bool ParseItemList(ref XmlReader xReader, ref UsbDevice[] deviceListData)
        {
            // Starting with an empty array means the caller gets a non-null array even when no
            // Item element follows.
            deviceListData = new UsbDevice[0];
            if (xReader.ReadToFollowing("Item"))
            {
                Queue<UsbDevice> deviceDataQueue = new Queue<UsbDevice>();
                do
                {
                    // Get the next device item and add it to the list
                    UsbDevice deviceData = new UsbDevice();
                    // Each Item is read through its own subtree reader. ParseItem closes that
                    // reader, which leaves xReader on the Item's end tag so ReadToNextSibling can
                    // move on to the next Item.
                    XmlReader deviceReader = xReader.ReadSubtree();
                    // The first item that fails to parse ends the loop. Items already queued are
                    // kept, and any later items are dropped.
                    if (!ParseItem(ref deviceReader, ref deviceData))
                    {
                        break;
                    }
                    deviceDataQueue.Enqueue(deviceData);
                }
                while (xReader.ReadToNextSibling("Item"));

                // Closes the reader passed in; both callers pass a subtree reader of a larger
                // document.
                xReader.Close();

                // Convert it into the array to return
                deviceListData = new UsbDevice[deviceDataQueue.Count];
                // The queue keeps document order, so devices appear in the array in the order they
                // appeared in the message.
                for (int index = 0; index < deviceListData.Length; index++)
                {
                    deviceListData[index] = deviceDataQueue.Dequeue();
                }
            }

            // Always true; neither shown caller uses the result.
            return true;
        }


		/// <summary>
		/// Parse an XML device
		/// </summary>
		/// <param name="xReader">[in]</param>
		/// <param name="device">[IN] [OUT] For parsing into</param>
		/// <returns>Success</returns>
        private bool ParseItem(ref XmlReader xReader, ref UsbDevice device)
        {
            // Fields must come in exactly this order: DeviceName, DeviceID, InterfaceNumber,
            // Connection, DeviceType, OptiEnabled, RedirectionMode, DenyRule, VID, PID, Release.
            // ReadToFollowing only moves forward within this Item's subtree, so any of these that
            // is missing or out of order makes the method return false.
            if (xReader.ReadToFollowing("DeviceName"))
            {
                string deviceName = xReader.ReadString();
                if (xReader.ReadToFollowing("DeviceID"))
                {
                    string deviceId = xReader.ReadString();
                    if (xReader.ReadToFollowing("InterfaceNumber"))
                    {
                        string interfaceNumber = xReader.ReadString();
                        if (xReader.ReadToFollowing("Connection"))
                        {
                            string deviceConnection = xReader.ReadString();
                            if (xReader.ReadToFollowing("DeviceType"))
                            {
                                string deviceType = xReader.ReadString();
                                if (xReader.ReadToFollowing("OptiEnabled"))
                                {
                                    string optiEnabled = xReader.ReadString();
                                    if (xReader.ReadToFollowing("RedirectionMode"))
                                    {
                                        string redirectionMode = xReader.ReadString();
                                        if (xReader.ReadToFollowing("DenyRule"))
                                        {
                                            string denyRule = xReader.ReadString();
                                            if (xReader.ReadToFollowing("VID"))
                                            {
                                                string vid = xReader.ReadString();
                                                if (xReader.ReadToFollowing("PID"))
                                                {
                                                    string pid = xReader.ReadString();
                                                    if (xReader.ReadToFollowing("Release"))
                                                    {
                                                        string release = xReader.ReadString();
                                                        if (xReader.ReadToFollowing("ParentDisplayName"))
                                                        {
                                                            string parentDisplayName = xReader.ReadString();
                                                            // A fresh object replaces the one passed in, so
                                                            // values set on the caller's object are discarded.
                                                            device = new UsbDevice();
                                                            device.DisplayName = deviceName;
                                                            device.DeviceId = deviceId;
                                                            device.InterfaceNumber = interfaceNumber;
                                                            // The flag fields below compare exactly and
                                                            // case-sensitively. DeviceType "generic" or
                                                            // OptiEnabled "true" give true, while "Generic" or
                                                            // "True" give false.
                                                            device.ConnectionStatus = UsbDevice.FromString(deviceConnection);
                                                            device.GenericDevice = deviceType == "generic";
                                                            device.OptiVCEnabled = optiEnabled == "true";
                                                            device.GUsbMode = redirectionMode == "true";
                                                            device.DenyRule = denyRule == "true";
                                                            device.VID = vid;
                                                            device.PID = pid;
                                                            // An empty ParentDisplayName element is stored as
                                                            // null rather than as an empty string.
                                                            if (string.Compare(parentDisplayName, "") == 0)
                                                            {
                                                                device.ParentDisplayName = null;
                                                            }
                                                            else
                                                            {
                                                                device.ParentDisplayName = parentDisplayName;
                                                            }
                                                            device.Release = release;
                                                        }

                                                        // If this is a composite device then it will have sub-device 
                                                        // information, so parse that too.
                                                        if (xReader.ReadToFollowing("USBInterfaceList"))
                                                        {
                                                            XmlReader subIntReader = xReader.ReadSubtree();
                                                            ParseItemList(ref subIntReader, ref device.DeviceInterfaceListData);
                                                        }
                                                        else
                                                        {
                                                            device.DeviceInterfaceListData = new UsbDevice[0];
                                                        }
                                                        // Closing this subtree reader moves the parent
                                                        // reader to the Item's end tag, which ParseItemList
                                                        // needs in order to continue with the next sibling.
                                                        xReader.Close();
                                                        return true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }


		/// <summary>
		/// Class method to process data received from the service
		/// </summary>
        /// <param name="data">[IN]</param>
        protected override void ProcessData(byte[] data)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::ProcessData : Entry");

            MemoryStream ms = new MemoryStream(data);
            XmlReader xr = XmlReader.Create(ms);

            // Only the first node picks the case, so the root element must be the message's first
            // node. A leading XML declaration, for example, falls to the default case.
            if (xr.Read())
            {
                CdfLogger.TraceMessage("UsbManager::ProcessData : processing tag {0}", xr.Name);

                switch (xr.Name)
                {
                    default:
                        CdfLogger.TraceError("UsbManager::ProcessData : unknown tag {0}", Encoding.UTF8.GetString(data));
                        break;

                    // Data on whether the USB manager is active or not
                    case "USBDriverStatus":
                        if (xr.Read())
                        {
                            // Reads the element's text: <USBDriverStatus>Ready</USBDriverStatus>
                            // sets isActive to true, and any other text sets it false. The parent
                            // is notified either way.
                            isActive = xr.Value == "Ready";
                            OnStatusActiveChanged();
                        }
                        break;

                    // List of devices
                    case "USBDeviceList":
                        // Entering waits until ListDevices has reached Monitor.Wait and released
                        // DeviceListLock, so the pulse below cannot come before the wait.
                        Monitor.Enter(DeviceListLock);
                        try
                        {
                            XmlReader deviceListItemsReader = xr.ReadSubtree();
                            // DeviceListData is replaced by every USBDeviceList message, whether
                            // or not ListDevices asked for it.
                            ParseItemList(ref deviceListItemsReader, ref DeviceListData);
                            Monitor.Pulse(DeviceListLock);
                        }
                        finally
                        {
                            Monitor.Exit(DeviceListLock);
                        }
                        break;

                    // Settings of the USB service
                    case "USBRetrieveSettings":
                        // While inactive, the reply is dropped and SettingsData is neither updated
                        // nor pulsed.
                        if (isActive)
                        {
                            Monitor.Enter(SettingsData);

                            try
                            {
                                // NewDevices must come before ExistingDevices, because
                                // ReadToFollowing only moves forward. A missing ReadOnly attribute
                                // keeps the previous flag, and "True" in any case counts as true.
                                if (xr.ReadToFollowing("NewDevices"))
                                {
                                    string readOnlyAttribute = xr.GetAttribute("ReadOnly");
                                    if (readOnlyAttribute != null)
                                    {
                                        SettingsData.NewDevicesReadOnly = readOnlyAttribute.ToLower() == "true";
                                    }
                                    SettingsData.NewDevices = UsbSettings.FromString(xr.ReadString());
                                }

                                if (xr.ReadToFollowing("ExistingDevices"))
                                {
                                    string readOnlyAttribute = xr.GetAttribute("ReadOnly");
                                    if (readOnlyAttribute != null)
                                    {
                                        SettingsData.ExistingDevicesReadOnly = readOnlyAttribute.ToLower() == "true";
                                    }
                                    SettingsData.ExistingDevices = UsbSettings.FromString(xr.ReadString());
                                }

                                // Wakes the RetrieveSettings caller, which resumes once this
                                // thread releases the monitor.
                                Monitor.Pulse(SettingsData);
                            }
                            finally
                            {
                                Monitor.Exit(SettingsData);
                            }
                        }
                        break;

                    // List of devices to attach on session start or new device insertions
                    case "USBInsertionAction":
                        if (isActive)
                        {
                            bool sessionStart = false;
                            if (xr.MoveToAttribute("SessionStart"))
                            {
                                sessionStart = xr.Value == "true";
                            }

                            // Each Item yields a device with only DisplayName and DeviceId set. An
                            // Item lacking DeviceName, or a DeviceID after it, adds nothing.
                            Queue<UsbDevice> deviceDataQueue = new Queue<UsbDevice>();
                            if (xr.ReadToFollowing("Item"))
                            {
                                do
                                {
                                    XmlReader subreader = xr.ReadSubtree();
                                    if (subreader.ReadToFollowing("DeviceName"))
                                    {
                                        string deviceName = subreader.ReadString();
                                        if (subreader.ReadToFollowing("DeviceID"))
                                        {
                                            string deviceId = subreader.ReadString();
                                            UsbDevice deviceData = new UsbDevice();
                                            deviceData.DisplayName = deviceName;
                                            deviceData.DeviceId = deviceId;
                                            deviceDataQueue.Enqueue(deviceData);
                                        }
                                    }
                                    xr.ReadEndElement();
                                }
                                while (xr.ReadToFollowing("Item"));
                            }
                            // Replaced by every insertion message, so a message with no usable
                            // items leaves an empty pending list.
                            InsertDeviceListData = new UsbDevice[deviceDataQueue.Count];
                            for (int index = 0; index < InsertDeviceListData.Length; index++)
                            {
                                InsertDeviceListData[index] = deviceDataQueue.Dequeue();
                            }
                            // An empty list triggers nothing. Otherwise the callbacks'
                            // WaitForUIShowup is called with the session id, and then a registered
                            // notification object shows the list. With none registered,
                            // SendInsertList sends it back at once and clears it.
                            if (InsertDeviceListData.Length > 0)
                            {
                                Callbacks.WaitForUIShowup(SessionId);

                                if (usbInsertNotification != null)
                                    usbInsertNotification.ShowInsertNotification();
                                else
                                    SendInsertList();
                            }
                        }
                        break;

                    // Device attach error
                    case "USBDeviceAttach":
                        {
                            // The reply is read in the order DeviceName, ErrorCode, DeviceID.
                            // DeviceID is looked for only after the user answers Yes, so it must
                            // follow ErrorCode in the message.
                            if (xr.ReadToFollowing("DeviceName") == true)
                            {
                                string deviceName = xr.ReadString();
                                if (xr.ReadToFollowing("ErrorCode") == true)
                                {
                                    string errorCode = xr.ReadString();

                                    // Prompt to see if we should force devices that are already in use by another session
                                    DialogResult userResponse = this.ShowDialog(
                                                                    Parent,
                                                                    string.Format(Resources.UsbAttachFailure, deviceName),
                                                                    string.Format(CultureInfo.CurrentUICulture, 
                                                                                  string.Format(Resources.UsbInUseWarningCaption, deviceName)),
                                                                    MessageBoxButtons.YesNo,
                                                                    MessageBoxIcon.Warning);
                                    // Force attachment of devices that are already in use on another session
                                    if (userResponse == DialogResult.Yes)
                                    {
                                        if (xr.ReadToFollowing("DeviceID") == true)
                                        {
                                            string deviceId = xr.ReadString();
                                            // Re-sends the attach with <Force>1</Force>, for
                                            // example
                                            // <USBDeviceAttach><DeviceID>id</DeviceID><Force>1</Force></USBDeviceAttach>.
                                            // AttachDevice sends the same command without the
                                            // Force element.
                                            StringBuilder command = new StringBuilder("<USBDeviceAttach>");
                                            command.Append("<DeviceID>");
                                            command.Append(SecurityElement.Escape(deviceId));
                                            command.Append("</DeviceID>");
                                            command.Append("<Force>1</Force>");
                                            command.Append("</USBDeviceAttach>");
                                            byte[] commandData = Encoding.UTF8.GetBytes(command.ToString());
                                            TransmitData(commandData);
                                        }
                                        else
                                        {
                                            CdfLogger.TraceError("XMLError: Unable to read the DeviceID tag.");
                                        }
                                    }
                                }
                            }
                            break;
                        }
                    // Device release error
                    case "USBDeviceRelease":
                        {
                            if (xr.ReadToFollowing("DeviceName") == true)
                            {
                                string deviceName = xr.ReadString();
                                if (xr.ReadToFollowing("ErrorCode") == true)
                                {
                                    string errorCode = xr.ReadString();
                                    // Shows the device name and the service's error code in an
                                    // error box; nothing is sent back.
                                    ShowPopup(Parent,
                                              string.Format(CultureInfo.CurrentUICulture, Resources.UsbReleaseFailure, deviceName, errorCode),
                                              string.Format(CultureInfo.CurrentUICulture, Resources.UsbErrorCaption),
                                              MessageBoxButtons.OK,
                                              MessageBoxIcon.Error);
                                }
                            }
                            break;
                        }
                }
            }

            ms.Close();

            CdfLogger.TraceEntryExitLog("UsbManager::ProcessData : Exit");
        }


		/// <summary>
		/// Store the USB device settings
		/// </summary>
        /// <param name="settings">[IN] Settings to store</param>
		/// <returns>Success</returns>
        public bool StoreSettings(IUsbSettings settings)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::StoreSettings : Entry");
            
            // The cast requires the concrete UsbSettings class.
            UsbSettings usbSettings = (UsbSettings)settings;

            if (isActive)
            {
                // If we have something to store
                if (!usbSettings.ExistingDevicesReadOnly || !usbSettings.NewDevicesReadOnly)
                {
                    // Only writable parts are included. With NewDevicesReadOnly true and
                    // ExistingDevicesReadOnly false, the message is
                    // <USBStoreSettings><ExistingDevices>…</ExistingDevices></USBStoreSettings>.
                    // If both parts are read-only, nothing is sent.
                    StringBuilder cmdString = new StringBuilder("<USBStoreSettings>");

                    if (!usbSettings.NewDevicesReadOnly)
                    {
                        cmdString.Append("<NewDevices>");
                        cmdString.Append(UsbSettings.ToString(usbSettings.NewDevices));
                        cmdString.Append("</NewDevices>");
                    }

                    if (!usbSettings.ExistingDevicesReadOnly)
                    {
                        cmdString.Append("<ExistingDevices>");
                        cmdString.Append(UsbSettings.ToString(usbSettings.ExistingDevices));
                        cmdString.Append("</ExistingDevices>");
                    }

                    cmdString.Append("</USBStoreSettings>");

                    byte[] data = Encoding.UTF8.GetBytes(cmdString.ToString());
                    TransmitData(data);
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::StoreSettings : USB manager is not active");
            }

            CdfLogger.TraceEntryExitLog("UsbManager::StoreSettings : Exit");
            // Reflects isActive only, so it is true even when both parts were read-only and
            // nothing was sent.
            return isActive;
        }


        /// <summary>
        /// Retrieve the USB device settings
        /// </summary>
        /// <returns>The data stored at the data service</returns>
        public IUsbSettings RetrieveSettings()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::RetrieveSettings : Entry");
            
            IUsbSettings usbSettings = new UsbSettings();

            if (isActive)
            {
                // SettingsData is locked before sending, so ProcessData cannot store and pulse the
                // reply before Wait releases the lock.
                Monitor.Enter(SettingsData);
                byte[] data = Encoding.UTF8.GetBytes("<USBRetrieveSettings></USBRetrieveSettings>");
                TransmitData(data);
                // No timeout. The wait ends on the settings reply or on the pulse PipeStateChange
                // sends when the pipe is lost.
                Monitor.Wait(SettingsData);

                // Checked again because a pulse from PipeStateChange also ends the wait, and in
                // that case no settings arrived.
                if (isActive)
                {
                    usbSettings = SettingsData;
                    Monitor.Exit(SettingsData);
                }
                else
                {
                    Monitor.Exit(SettingsData);
                    CdfLogger.TraceMessage("UsbManager::RetrieveSettings : USB manager is not active");
                }
            }

            CdfLogger.TraceEntryExitLog("UsbManager::RetrieveSettings : Exit");
            return usbSettings;
        }

        #region IUsbManager Members

		/// <summary>
		/// Get the list of USB devices from the service
		/// </summary>
		/// <returns>Array of devices found</returns>
        public IUsbDevice[] ListDevices()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::ListDevices : Entry");

            UsbDevice[] theList = null;

            if (isActive)
            {
                // Same pattern as RetrieveSettings: the lock is held across sending so the
                // USBDeviceList reply cannot be pulsed before Wait.
                Monitor.Enter(DeviceListLock);
                byte[] data = Encoding.UTF8.GetBytes("<USBDeviceList></USBDeviceList>");
                TransmitData(data);
                // No timeout. The wait ends on the device list reply or on PipeStateChange's
                // pulse.
                Monitor.Wait(DeviceListLock);

                if (isActive)
                {
                    // theList is the same array object as DeviceListData, so the sort below
                    // reorders the stored list in place, after the lock has been released.
                    theList = DeviceListData; 
                    Monitor.Exit(DeviceListLock);

                    // An empty array means the service listed no devices; null means no list has
                    // been parsed yet.
                    if (theList == null || theList.Length == 0)
                    {
                        CdfLogger.TraceMessage("UsbManager::ListDevices : {0} devices");
                        return theList;
                    }

                    // Sort the device list by the display name
                    if (theList.Length >= 2)
                    {
                        // Sorts by DisplayName, then by DeviceId when names are equal, using
                        // culture-sensitive string.CompareTo. Two devices named "Mouse" with IDs
                        // "B" and "A" end up as A, then B.
                        Array.Sort(theList, delegate(UsbDevice udd1, UsbDevice udd2)
                        {
                            int result = udd1.DisplayName.CompareTo(udd2.DisplayName);
                            if (result == 0)
                            {
                                result = udd1.DeviceId.CompareTo(udd2.DeviceId);
                            }
                            return result;
                        });
                    }
                }
                else
                {
                    Monitor.Exit(DeviceListLock);
                    CdfLogger.TraceMessage("UsbManager::ListDevices : USB manager became inactive");
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::ListDevices : USB manager is not active");
            }

            CdfLogger.TraceEntryExitLog("UsbManager::ListDevices : Exit ({0} devices)", ((theList == null) ? 0 : theList.Length));
            // Null when the manager was inactive or became inactive during the wait.
            return theList;
        }


		/// <summary>
		/// Get the list of USB devices to be re/attached
		/// </summary>
		/// <returns>Array of devices to be redirect</returns>
		public IUsbDevice[] GetInsertList()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::GetInsertList : Entry");

            UsbDevice[] theList = null;
            
            if (isActive)
            {
                // Returns the pending array itself. SendInsertList nulls its entries and then the
                // field, so this gives null once the list has been sent.
                theList = InsertDeviceListData;
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::GetInsertList : USB manager is not active");
            }

            CdfLogger.TraceEntryExitLog("UsbManager::GetInsertList : Exit ({0} devices)", ((theList == null) ? 0 : theList.Length));
            return theList;
        }


		/// <summary>
		/// Set the list of USB devices to be re/attached
		/// </summary>
		/// <remarks>Must call SendInsertList to actually send it on</remarks>
		/// <param name="devices">[IN] List of devices to be redirected</param>
		public void SetInsertList(IUsbDevice[] devices)
        {
            // devices must not be null, since its Length is read for the trace first. Each element
            // must be a UsbDevice or the cast throws.
            CdfLogger.TraceEntryExitLog("UsbManager::SetInsertList : Entry ({0} devices)", devices.Length);
            
            if (isActive)
            {
                int index = 0;
                // Replaces any pending list; SendInsertList or a later insertion message uses
                // whatever is stored here.
                InsertDeviceListData = new UsbDevice[devices.Length];
                foreach (IUsbDevice device in devices)
                {
                    InsertDeviceListData[index++] = (UsbDevice)device;
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::SetInsertList : USB manager is not active");
            }
            
            CdfLogger.TraceEntryExitLog("UsbManager::SetInsertList : Exit");
        }


		/// <summary>
		/// Attach a device
		/// </summary>
		/// <remarks>Attaches any attached children plus the device</remarks>
        /// <param name="device">[IN] Device to redirect</param>
        public void AttachDevice(IUsbDevice device)
        {
            // The device is cast to UsbDevice for the trace even when inactive, so any other
            // IUsbDevice implementation throws here.
            CdfLogger.TraceEntryExitLog("UsbManager::AttachDevice : Entry (D{0})", ((UsbDevice)device).DeviceId);

            if (isActive)
            {
                // Sends <USBDeviceAttach><DeviceID>…</DeviceID></USBDeviceAttach> with the ID
                // escaped. ProcessData handles USBDeviceAttach messages from the service by
                // offering a forced retry.
                StringBuilder command = new StringBuilder("<USBDeviceAttach>");
                command.Append("<DeviceID>");
                command.Append(SecurityElement.Escape(((UsbDevice)device).DeviceId));
                command.Append("</DeviceID>");
                command.Append("</USBDeviceAttach>");
                byte[] data = Encoding.UTF8.GetBytes(command.ToString());
                TransmitData(data);
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::AttachDevice : USB manager is not active");
            }
            
            CdfLogger.TraceEntryExitLog("UsbManager::AttachDevice : Exit");
        }


		/// <summary>
		/// Release a device
		/// </summary>
		/// <remarks>Releases any attached children plus the device</remarks>
		/// <param name="device">[IN] Device to release</param>
		public void ReleaseDevice(IUsbDevice device)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::ReleaseDevice : Entry (D{0})", ((UsbDevice)device).DeviceId);
            
            if (isActive)
            {   
                // Same form as AttachDevice. A USBDeviceRelease message from the service leads to
                // an error popup in ProcessData.
                StringBuilder command = new StringBuilder("<USBDeviceRelease>");
                command.Append("<DeviceID>");
                command.Append(SecurityElement.Escape(((UsbDevice)device).DeviceId));
                command.Append("</DeviceID>");
                command.Append("</USBDeviceRelease>");
                byte[] data = Encoding.UTF8.GetBytes(command.ToString());
                TransmitData(data);
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::ReleaseDevice : USB manager is not active");
            }
            
            CdfLogger.TraceEntryExitLog("UsbManager::ReleaseDevice : Exit");
        }


        /// <summary>
        /// Are there any USB devices attached 
        /// </summary>
        /// <returns>Returns true if there are USB devices attached</returns>
        public bool AreDevicesAttached()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::AreDevicesAttached : Entry");
            bool result = false;

            if (isActive)
            {
                // Makes a full ListDevices round trip, so this blocks until the service replies or
                // the pipe is lost.
                UsbDevice[] theList = (UsbDevice[])ListDevices();

                if ((theList != null) && (theList.Length > 0))
                {
	                foreach (UsbDevice device in theList)
        	        {
        	            // Check for devices attached to this session
        	        	if (device.ConnectionStatus == UsbDeviceConnectionStatus.ThisSession)
        	            {
        	                result = true;
        	                break;
        	            }
        	        }
                }
                else
                {
                    CdfLogger.TraceMessage("DeviceMenu::AreDevicesAttached : No devices are attached");
                }
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::AreDevicesAttached : USB manager is not active");
            }

            CdfLogger.TraceEntryExitLog("UsbManager::AreDevicesAttached : Exit ({0})", result);
            return result;
        }
        #endregion


        #region Redirection mode setting

		/// <summary>
		/// Set the redirection mode of a device 
		/// </summary>
		/// <remarks>
		/// Note that this only applies during this new instance of "USB connect". 
		/// It's a one time only.
		/// </remarks>
		/// <param name="device">[IN] The object representing a USB device</param>
		/// <param name="gUsb">[IN] Access Generic mode.</param>
		public void SetRedirectionMode(IUsbDevice device, bool gUsb)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::SetRedirectionMode : Entry (D{0} as {1})", ((UsbDevice)device).DeviceId, gUsb ? "Generic" : "Optimized");

            if (isActive)
            {
                // gUsb true gives <Generic>true</Generic> and false gives
                // <Generic>false</Generic>; the ID is escaped as in AttachDevice.
                StringBuilder command = new StringBuilder("<USBSetRedirectionMode><DeviceID>");
                command.Append(SecurityElement.Escape(((UsbDevice)device).DeviceId));
                command.Append("</DeviceID><Generic>");
                command.Append(gUsb ? "true" : "false");
                command.Append("</Generic></USBSetRedirectionMode>");
                byte[] data = Encoding.UTF8.GetBytes(command.ToString());
                TransmitData(data);
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::SetRedirectionMode : USB manager is not active");
            }
            
            CdfLogger.TraceEntryExitLog("UsbManager::SetRedirectionMode : Exit");
        }
        #endregion

        /// <summary>
        /// Send the list of devices to be re/attached to the service
        /// </summary>
        public void SendInsertList()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::SendInsertList : Entry");
            // Does not check isActive. Each pending device becomes an attach or release element
            // according to its Attach flag. One device "d1" with Attach true gives
            // <USBInsertionAction><USBDeviceAttach><DeviceID>d1</DeviceID></USBDeviceAttach></USBInsertionAction>.
            // With no pending list, an empty <USBInsertionAction></USBInsertionAction> is still
            // sent.
            StringBuilder commandString = new StringBuilder("<USBInsertionAction>");
            // Build the USB command string composed of the sessions device list item
            if ((InsertDeviceListData != null) && (InsertDeviceListData.Length != 0))
            {
                for (int index = 0; index < InsertDeviceListData.Length; index++)
                {
                    UsbDevice device = InsertDeviceListData[index];
                    commandString.Append(device.Attach ? "<USBDeviceAttach>" : "<USBDeviceRelease>");
                    commandString.Append("<DeviceID>");
                    commandString.Append(SecurityElement.Escape(device.DeviceId));
                    commandString.Append("</DeviceID>");
                    commandString.Append(device.Attach ? "</USBDeviceAttach>" : "</USBDeviceRelease>");
                    // Entries and then the field are cleared, so the same list is not sent twice.
                    InsertDeviceListData[index] = null;
                }
                InsertDeviceListData = null;
            }
            commandString.Append("</USBInsertionAction>");
  
            // Convert the list to a UTF-8 encoded byte array
            byte[] dataSend = Encoding.UTF8.GetBytes(commandString.ToString());
            TransmitData(dataSend);
            CdfLogger.TraceEntryExitLog("UsbManager::SendInsertList : Exit");
        }

        /// <summary>
        /// Handle the pipe state changing
        /// </summary>
        /// <param name="newActiveState">[IN] Is the pipe active or not</param>
        protected override void PipeStateChange(bool newActiveState)
        {
            // Only a change from active to inactive acts. Reporting the pipe as active does not
            // set isActive; only a USBDriverStatus message does.
            if (isActive && newActiveState == false)
            {
                // Tell our parent if we weren't aware already
                isActive = false;
                OnStatusActiveChanged();

                // Send signals to anything that we may be waiting on
                Monitor.Enter(DeviceListLock);
                // Pulse requires the monitor to be held. Pulsing each lock wakes a ListDevices or
                // RetrieveSettings caller stuck in Monitor.Wait, which then sees isActive false
                // and returns its default.
                Monitor.Pulse(DeviceListLock);
                Monitor.Exit(DeviceListLock);
                Monitor.Enter(SettingsData);
                Monitor.Pulse(SettingsData);
                Monitor.Exit(SettingsData);
            }
        }

		/// <summary>
		/// Stop processing USB events
		/// </summary>
		public override void Stop()
		{
			CdfLogger.TraceEntryExitLog("UsbManager::Stop : Entry");

			// Cleared before the events are raised, so handlers see the manager as inactive;
			// base.Stop runs last.
			isActive = false;

			// Tell our parent
			OnStatusActiveChanged();
			OnStopped();
			
			base.Stop();

			CdfLogger.TraceEntryExitLog("UsbManager::Stop : Exit");
		}

        /// <summary>
        /// No isActive check. Stores the object and initialises it with the session id, this
        /// manager and the receiver pointer. Passing null leaves no notification object, so
        /// ProcessData sends insertion lists back at once.
        /// </summary>
        public void RegisterUSBInsertNotification(IUsbInsertNotification iuin, IntPtr ptrAppReceiverInstance)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::RegisterUSBInsertNotification : Entry");
            uin = iuin;
            if (uin != null)
            {
                uin.Initialize(SessionId, this, ptrAppReceiverInstance);
            }
            else
            {
                CdfLogger.TraceMessage("UsbManager::RegisterUSBInsertNotification : Invalid IUsbInsertNotification");
            }
            CdfLogger.TraceEntryExitLog("UsbManager::RegisterUSBInsertNotification : Exit");
        }

        // Get the UsbInsertNotification object
        public IUsbInsertNotification usbInsertNotification
        {
            get
            {
                return this.uin;
            }
        }

        /// <summary>
        /// Disposes the registered notification object and nulls the field, so a second call has
        /// nothing left to dispose. The disposing argument is only logged.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            CdfLogger.TraceEntryExitLog("UsbManager::Dispose(bool) : Entry ({0})", disposing);

            if (uin != null)
            {
                uin.Dispose();
                uin = null;
            }
            
            CdfLogger.TraceEntryExitLog("UsbManager::Dispose(bool) : Exit");
        }

        // Implement IDisposable interface.
        // Call the above Method to perform the necessary cleanup.
        public override void Dispose()
        {
            CdfLogger.TraceEntryExitLog("UsbManager::Dispose : Entry");
            // Own cleanup runs first, then finalization is suppressed and base.Dispose runs.
            Dispose(true);
            GC.SuppressFinalize(this);
            base.Dispose();
            CdfLogger.TraceEntryExitLog("UsbManager::Dispose : Exit");
        }

        /// <summary>
        /// Set by RegisterUSBInsertNotification and cleared by Dispose. Through
        /// usbInsertNotification, ProcessData uses it to choose between showing an insertion list
        /// and sending it at once.
        /// </summary>
        private IUsbInsertNotification uin;

		// Contains data send by the service when we ask for it
		private UsbDevice[] DeviceListData;

		// List of items for insert
		private UsbDevice[] InsertDeviceListData;

		// Lock for void UI lockups
		private readonly object DeviceListLock = new object();

		// Contains the redirection settings
		private readonly UsbSettings SettingsData = new UsbSettings();
    }
}
