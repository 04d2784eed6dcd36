/*
 * Holds the USB insertion settings in one UsbSettingsData record and exposes its fields as
 * COM-visible properties. It also converts between UsbInsertionAction and its text form. Each
 * property reads or writes the matching field of _data, so Get returns and Set replaces everything
 * the properties show. The constructor starts both actions at Ask. The static ToString and
 * FromString map the same three values, Always, Ask and Ignore, so text written by one is read
 * back by the other.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Usb
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("22ffb406-4de5-4877-9fb8-5c6621d7a778")]
    public class UsbSettings : IUsbSettings
    {
        /// <summary>
        /// Single backing record for all four properties; replacing it through Set changes every
        /// property at once.
        /// </summary>
        private UsbSettingsData _data;

        /// <summary>
        /// Specifies what action to perform when devices are connected when the application is launched.
        /// </summary>
        public UsbInsertionAction ExistingDevices       
        {
            get { return _data.ExistingDevices; }
            set { _data.ExistingDevices = value;  }
        }

        /// <summary>
        /// Specifies if ExistingDevices is a read-only setting. If true, the setting is view only.
        /// </summary>
        public Boolean            ExistingDevicesReadOnly       
        {
            get { return _data.ExistingDevicesReadOnly; }
            set { _data.ExistingDevicesReadOnly = value; }
        }

        /// <summary>
        /// Specifies what action to perform when new devices are plugged in post launch.
        /// </summary>
        public UsbInsertionAction NewDevices            
        {
            get { return _data.NewDevices; }
            set { _data.NewDevices = value; } 
        }

        /// <summary>
        /// Specifies if NewDevices is a read-only setting. If true, the setting is view only.
        /// </summary>
        public Boolean            NewDevicesReadOnly            
        {
            get { return _data.NewDevicesReadOnly; }
            set { _data.NewDevicesReadOnly = value; }
        }

        public UsbSettings()
        {
            CdfLogger.TraceEntryExitLog("UsbSettings::UsbSettings : Entry");
            _data                   = new UsbSettingsData();
            // Both actions start at Ask; the two read-only flags are not set here and keep
            // whatever new UsbSettingsData() gives them.
            _data.NewDevices        = UsbInsertionAction.Ask;
            _data.ExistingDevices   = UsbInsertionAction.Ask;
            CdfLogger.TraceEntryExitLog("UsbSettings::UsbSettings : Exit");
        }

        public UsbSettingsData Get()
        { 
            return _data; 
        } //Getter
       
        public void Set(UsbSettingsData data) 
        { 
            _data = data; 
        } // Setter

        public static String ToString(UsbInsertionAction action)
        {
            switch (action)
            {
                case UsbInsertionAction.Always:
                    {
                        return "Always";
                    }

                case UsbInsertionAction.Ask:
                    {
                        return "Ask";
                    }

                case UsbInsertionAction.Ignore:
                    {
                        return "Ignore";
                    }

                // Any value outside the three named ones, such as an integer cast to the enum,
                // throws instead of returning text.
                default:
                    {
                        throw new System.IO.InvalidDataException("Unrecognised UsbInsertAction passed in.");
                    }
            }
        }

        public static UsbInsertionAction FromString(string value)
        {
            // Matching is exact and case-sensitive, so "ask" or " Ask" falls to the default and
            // throws; a null value also throws, with nothing between the quotes in the message.
            switch (value)
            {
                case "Always":
                    {
                        return UsbInsertionAction.Always;
                    }

                case "Ask":
                    {
                        return UsbInsertionAction.Ask;
                    }

                case "Ignore":
                    {
                        return UsbInsertionAction.Ignore;
                    }

                default:
                    {
                        throw new System.IO.InvalidDataException("Unrecognised UsbInsertAction string \"" + value + "\" passed in.");
                    }
            }
        }
    }
}
