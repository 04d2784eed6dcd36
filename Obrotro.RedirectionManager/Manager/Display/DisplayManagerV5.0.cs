/*
 * Lets a host store and fetch per-session display settings through two callbacks that it registers
 * on DisplayManager. The manager only forwards each call along with its SessionId, and it ignores
 * pipe data and pipe state. DisplaySettings holds a single DisplaySettingsData that starts in
 * ActualSize mode.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Security.Permissions;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.Diagnostics;

using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Display
{
    [ClassInterface(ClassInterfaceType.None),
    Guid("B6A4F036-4A8E-436F-864F-764F2DCBB158")]
    [ComVisible(true)]
    public sealed class DisplayManager : RedirectionManagerBase, Obrotro.RedirectionManager.COM.IDisplayManager
    {
        /// <summary>
        /// Both delegate types use StdCall, so that native function pointers handed to
        /// RegisterCallback can be wrapped as them.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate IDisplaySettings Delegate_for_RetrieveSettings(Int32 sessionUniqueId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate bool Delegate_for_StoreSettings(Int32 sessionUniqueId, IDisplaySettings settings);

        /// <summary>
        /// Both fields stay null until RegisterCallback supplies them. StoreSettings and
        /// RetrieveSettings call them without a check, so calling either before registration throws
        /// NullReferenceException.
        /// </summary>
        public Delegate_for_StoreSettings storeSettings;
        public Delegate_for_RetrieveSettings retrieveSettings;


        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public DisplayManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent) :
            base(sessionUniqueId, callbacks, "CTXDSPLY", parent, false)
        {
           CdfLogger.TraceEntryExitLog("DisplayManager::DisplayManager : Entry and Exit");
        }

        #region Public Methods

        /// <summary>
        /// Wraps the native function pointer as the delegate type that matches code, then stores it
        /// through the Delegate overload. For a code other than Get or Set, type stays null and
        /// GetDelegateForFunctionPointer throws.
        /// </summary>
        public void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction)
        {
            Type type = null;

            switch (code)
            {
                case SettingsCallbackFunction.Get:
                    type = typeof(Delegate_for_RetrieveSettings);
                    break;
                case SettingsCallbackFunction.Set:
                    type = typeof(Delegate_for_StoreSettings);
                    break;
            };

            RegisterCallback(code, Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, type));
        }

        /// <summary>
        /// A delegate of the wrong type for code fails the cast with InvalidCastException, and
        /// other codes are ignored. Registering again replaces the earlier callback.
        /// </summary>
        public void RegisterCallback(SettingsCallbackFunction code, Delegate method)
        {
            switch (code)
            {
                case SettingsCallbackFunction.Get:
                    this.retrieveSettings = (Delegate_for_RetrieveSettings)method;
                    break;
                case SettingsCallbackFunction.Set:
                    this.storeSettings = (Delegate_for_StoreSettings)method;
                    break;
            };
        }

        public bool StoreSettings(IDisplaySettings settings)
        {
            return storeSettings(SessionId, settings);
        }

        public IDisplaySettings RetrieveSettings()
        {
            return retrieveSettings(SessionId);
        }

        #endregion

        #region RedirectionManagerBase Members

        /// <summary>
        /// Empty because this manager takes no data from the pipe and reacts to no pipe state; all
        /// settings traffic goes through the callbacks.
        /// </summary>
        protected override void ProcessData(byte[] data)
        {
        }

        protected override void PipeStateChange(bool newActiveState)
        {
        }

        #endregion
    }

   
    [ClassInterface(ClassInterfaceType.None),
    Guid("37344F01-EF11-45B8-90EB-5FFF94A07EC0")]
    [ComVisible(true)]
    public class DisplaySettings : Obrotro.RedirectionManager.COM.IDisplaySettings
    {
        DisplaySettingsData _data;

        public DisplaySettings()
        {
            CdfLogger.TraceEntryExitLog("DisplaySettings::DisplaySettings : Entry");
            _data.displayMode = DisplayMode.ActualSize;
            CdfLogger.TraceEntryExitLog("DisplaySettings::DisplaySettings : Exit");
        }

        #region IDisplaySettings Members

        public DisplaySettingsData Get()
        {
            return _data;
        }

        public void Set(DisplaySettingsData data)
        {
            _data = data;
        }

        #endregion
    }
}
