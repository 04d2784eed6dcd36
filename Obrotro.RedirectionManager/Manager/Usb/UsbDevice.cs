using System;
using System.Runtime.InteropServices;
using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Usb
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("48d3af09-bb6f-455b-b1cb-e5459b194aa4")]
    public class UsbDevice : IUsbDevice
    {
        private UsbDeviceData _data;

        public String InterfaceNumber;
        public UsbDevice[] DeviceInterfaceListData;
        public Boolean IsExpanded; //Used for storing the expand/contract state of a parent device.

        /// <summary>
        /// 32-bit identifier for the device. This is the upper 32 bits of the PNP ID.
        /// </summary>
        public String  DeviceId
        {
            get { return _data.DeviceId; }
            set { _data.DeviceId = value; }
        }

        /// <summary>
        /// Name used to display the device to the user.
        /// </summary>
        public String DisplayName
        {
            get { return _data.DisplayName; }
            set { _data.DisplayName = value; }
        }

        /// <summary>
        /// Availability of the device to redirect.
        /// </summary>
        public UsbDeviceConnectionStatus ConnectionStatus
        {
            get { return _data.ConnectionStatus; }
            set { _data.ConnectionStatus = value; }
        }

        /// <summary>
        /// True if the device is selected for redirection.
        /// </summary>
        public Boolean Attach
        {
            get { return _data.Attach; }
            set { _data.Attach = value; }
        }

        /// <summary>
        /// True if GenericUsb is enabled for this device.
        /// </summary>
        public Boolean GenericDevice
        {
            get { return _data.GenericDevice; }
            set { _data.GenericDevice = value; }
        }

        /// <summary>
        /// True if OptiVc is enabled for this device.
        /// </summary>
        public Boolean OptiVCEnabled
        {
            get { return _data.OptiVCEnabled; }
            set { _data.OptiVCEnabled = value; }
        }

        /// <summary>
        /// True for a generic deny rule. If this is true, subsequent fields may not be used.
        /// </summary>
        public Boolean DenyRule
        {
            get { return _data.DenyRule; }
            set { _data.DenyRule = value; }
        }

        /// <summary>
        /// True if GUsb mode is selected for this device on VDA.
        /// </summary>
        public Boolean GUsbMode
        {
            get { return _data.GUsbMode; }
            set { _data.GUsbMode = value; }
        }

        /// <summary>
        /// Digital identifier for the device manufacturer.
        /// </summary>
        public String VID
        {
            get { return _data.VID; }
            set { _data.VID = value; }
        }

        /// <summary>
        /// Digital identifier for the device product.
        /// </summary>
        public String PID
        {
            get { return _data.PID; }
            set { _data.PID = value; }
        }

        /// <summary>
        /// Unique number assigned to this product by the manufacturer.
        /// </summary>
        public String Release
        {
            get { return _data.Release; }
            set { _data.Release = value; }
        }


        /// <summary>
        /// DisplayName of the Parent Device.
        /// </summary>
        public String ParentDisplayName
        {
            get { return _data.ParentDisplayName; }
            set { _data.ParentDisplayName = value; }
        }
        
        /// <summary>
        /// Constructor, takes no parameters.
        /// </summary>
        public UsbDevice()
        {
            CdfLogger.TraceEntryExitLog("UsbDevice::UsbDevice : Entry");
            _data.Attach            = false;
            _data.ConnectionStatus  = UsbDeviceConnectionStatus.Unknown;
            _data.GenericDevice     = false;
            _data.OptiVCEnabled     = false;
            _data.DenyRule          = false;
            _data.GUsbMode          = false;
            IsExpanded              = false;
            CdfLogger.TraceEntryExitLog("UsbDevice::UsbDevice : Exit");
        }
        
        /// <summary>
        /// Returns internal data
        /// </summary>
        public UsbDeviceData Get()
        {
            return _data;
        }

        /// <summary>
        /// Sets all the internal parameters to the given data
        /// </summary>
        public void Set(UsbDeviceData data)
        {
            _data = data;
        }

        /// <summary>
        /// Converts a string to a UsbDeviceConnectionStatus.
        /// No default is defined, a blank sets the connection status to Unknown.
        /// </summary>
        /// <param name="value">string - to convert</param>
        /// <returns>UsbDeviceConnectionStatus</returns>
        public static UsbDeviceConnectionStatus FromString( string value )
        {
            switch (value)
            {
                case "Local"        : { return UsbDeviceConnectionStatus.Local; }
                case "Busy"         : { return UsbDeviceConnectionStatus.Busy; }
                case "ThisSession"  : { return UsbDeviceConnectionStatus.ThisSession; }
                case "OtherSession" : { return UsbDeviceConnectionStatus.OtherSession; }
                default             : { return UsbDeviceConnectionStatus.Unknown; };
            }
        }
    };
}
