/*
 * Holds webcam settings in one WCSettingsData record that Get returns and Set replaces as a whole.
 */
using System;
using System.Runtime.InteropServices;
using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.WC
{
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    [Guid("829C4FE4-A7F1-4973-BAE1-4F0C5D54CC12")]    
    public class WCSettings : IWCSettings
    {        
        private WCSettingsData _data;
        public WCSettings()
        {
            CdfLogger.TraceEntryExitLog("WCSettings::WCSettings : Entry");
            // Appends placeholder text to the default ServerName and DefWebCamName, so a fresh
            // object reports these names until Set replaces the record.
            _data.ServerName += "default servername during construction";
            _data.DefWebCamName += "default web cam during construction";
            CdfLogger.TraceEntryExitLog("WCSettings::WCSettings : Exit");
        }

        public WCSettingsData Get() { return _data; } //Getter
       
        public void Set(WCSettingsData data) { _data = data; } // Setter
    }
}
