using System;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Obrotro.RedirectionManager.Manager.WC
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("34EFCA90-D9A2-468E-A2A1-E86C4AFFD3B6")]
    [ComVisible(true)]
    public sealed class WCManager : RedirectionManagerBase, IWCManager
    {
        // These callback definitions and the method definitions below must match each other.
        public Delegate_for_StoreSettings storeSettings;
        public Delegate_for_RetrieveSettings retrieveSettings;
       
        #region Calls from COM client

        /// <summary>
        /// Constructs a new instance of this WCManager class.
        /// Creates a manager to communicate with server and start up listening.
        /// </summary>
        /// <param name="sessionUniqueId">the ICA session "HDX Switch" that this manager will operate in.</param>
        /// <param name="callbacks">an interface pointer to the callback function object</param>
        /// <param name="parent">an Win32 HWND for UI</param>
        #region Constructor
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public WCManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent)
            : base(sessionUniqueId, callbacks, "CTXWC", parent, false)
        {
            CdfLogger.TraceEntryExitLog("WCManager::WCManager : Entry and Exit");
        }
        #endregion
        #endregion
        #region Delegates for listening for callbacks

        public delegate IWCSettings Delegate_for_RetrieveSettings(int sessionUniqueId);
        public delegate bool Delegate_for_StoreSettings(int sessionUniqueId, IWCSettings settings);

        #endregion

        #region COM callback registration

        /// <summary>
        /// Registers callback methods to be made to the caller for specific events.
        /// </summary>
        /// <param name="code">Identifies the type of callback function to register</param>
        public void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction)
        {
            Type callbackDelegateType = null;
            switch (code)
            {
                case SettingsCallbackFunction.Get:
                    callbackDelegateType = typeof(Manager.WC.WCManager.Delegate_for_RetrieveSettings);
                    break;

                case SettingsCallbackFunction.Set:
                    callbackDelegateType = typeof(Manager.WC.WCManager.Delegate_for_StoreSettings);
                    break;
            }
            RegisterCallback(code, Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, callbackDelegateType));
        }

        /// <summary>
        /// Registers callback methods to be made to the caller for specific events, 
        /// when the caller is an internal EPA module running within the RedirectionManager module.
        /// </summary>
        /// <param name="code">Identifies the type of callback function to register</param>
        public void RegisterCallback(SettingsCallbackFunction code, Delegate method)
        {
            switch (code)
            {
                case SettingsCallbackFunction.Get:
                    retrieveSettings = (Delegate_for_RetrieveSettings)method;
                    break;

                case SettingsCallbackFunction.Set:
                    storeSettings = (Delegate_for_StoreSettings)method;
                    break;
            }
        }

        #endregion


        #region Interface implementation

        /// <summary>
        /// Stores the specified WCSettings object.
        /// </summary>
        /// <param name="settings">The interface for a WCSettings object. This interface is implemented by our WCSettings class."</param>
        /// <returns>true for success</returns>
        public bool StoreSettings(COM.IWCSettings settings)
        {
            return storeSettings(SessionId, settings);
        }

        /// <summary>
        /// Retrieves the specified WCSettings object.
        /// </summary>
        /// <returns>The retrieved WCSettings object</returns>
        public COM.IWCSettings RetrieveSettings()
        {
            return retrieveSettings(SessionId);
        }

        #endregion

        #region Abstract method implementation
        /// <summary>
        /// Processes a block of data received from the client.
        /// </summary>
        /// <param name="data">The data block to be processed.</param>
        protected override void ProcessData(byte[] data)
        {                
        }

        /// <summary>
        /// Changes the active state of the endpoint.
        /// </summary>
        /// <param name="newActiveState">The new active state for the endpoint.</param>
        protected override void PipeStateChange(bool newActiveState)
        {            
        }

        #endregion  
    }
}
