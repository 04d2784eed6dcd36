/*
 * Provides three access managers that differ only in the channel name they pass to
 * RedirectionManagerBase. Each one hands storing and retrieving an IAccessSettings for its session
 * to callbacks registered through RegisterCallback, taken either as native function pointers or as
 * managed delegates. None of them handles pipe data or pipe state changes, so RegisterCallback
 * must run for Get and Set before RetrieveSettings or StoreSettings is called. AccessSettings
 * converts between its properties and a single integer: bits 0 and 1 hold the security setting,
 * bit 2 means remember, bit 3 means disabled and bit 4 means remembering is not allowed.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime;
using System.Security.Permissions;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.Diagnostics;

using Obrotro.RedirectionManager.COM;

namespace Obrotro.RedirectionManager.Manager.Security
{
    /// <summary>
    /// This manager passes an empty channel name to the base class; otherwise it matches the other
    /// two managers here.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None),
    Guid("12CC580F-FB82-495B-85C8-EB2EB28476BA")]
    [ComVisible(true)]
    public sealed class TWAINAccessManager : RedirectionManagerBase, Obrotro.RedirectionManager.COM.IAccessManager
    {
        /// <summary>
        /// Both delegate types are StdCall, so native function pointers can be wrapped as them; the
        /// session id is passed through as an Int32.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate IAccessSettings Delegate_for_RetrieveSettings(Int32 sessionUniqueId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate bool Delegate_for_StoreSettings(Int32 sessionUniqueId, IAccessSettings settings);

        /// <summary>
        /// Both fields are null until RegisterCallback sets them, and StoreSettings and
        /// RetrieveSettings call them without a check.
        /// </summary>
        public Delegate_for_StoreSettings storeSettings;
        public Delegate_for_RetrieveSettings retrieveSettings;


        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public TWAINAccessManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent) :
            base(sessionUniqueId, callbacks, "", parent, false)
        {
           CdfLogger.TraceEntryExitLog("TWAINAccessManager::TWAINAccessManager : Entry and Exit");
        }

        #region Public Methods

        /// <summary>
        /// Picks the delegate type for code and converts the native pointer to it. With any other
        /// code, type stays null and the conversion throws ArgumentNullException.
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
        /// Casts the delegate to the type that matches code, so a delegate of the other type throws
        /// InvalidCastException. A later registration replaces the earlier one.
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

        /// <summary>
        /// Passes this manager's SessionId along with the settings; the result is whatever the Set
        /// callback returns.
        /// </summary>
        public bool StoreSettings(IAccessSettings settings)
        {
            return storeSettings(SessionId, settings);
        }

        public IAccessSettings RetrieveSettings()
        {
            return retrieveSettings(SessionId);
        }

        #endregion

        #region RedirectionManagerBase Members

        /// <summary>
        /// Left empty because pipe data and pipe state play no part here; all settings go through
        /// the callbacks.
        /// </summary>
        protected override void ProcessData(byte[] data)
        {
        }

        protected override void PipeStateChange(bool newActiveState)
        {
        }

        #endregion
    }

    /// <summary>
    /// Follows the same pattern as TWAINAccessManager, with CTXFLACCSS as the channel name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None),
    Guid("658E5786-169F-4A12-942D-216C5F4A27C4")]
    [ComVisible(true)]
    public sealed class FileAccessManager : RedirectionManagerBase, Obrotro.RedirectionManager.COM.IAccessManager
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate IAccessSettings Delegate_for_RetrieveSettings(Int32 sessionUniqueId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate bool Delegate_for_StoreSettings(Int32 sessionUniqueId, IAccessSettings settings);

        public Delegate_for_StoreSettings storeSettings;
        public Delegate_for_RetrieveSettings retrieveSettings;


        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public FileAccessManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent) :
            base(sessionUniqueId, callbacks, "CTXFLACCSS", parent, false)
        {
           CdfLogger.TraceEntryExitLog("FileAccessManager::FileAccessManager : Entry and Exit");
        }

        #region Public Methods

        /// <summary>
        /// Get maps to Delegate_for_RetrieveSettings and Set maps to Delegate_for_StoreSettings;
        /// the Delegate overload then stores the result.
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

        /// <summary>
        /// Throws NullReferenceException if no Set callback has been registered.
        /// </summary>
        public bool StoreSettings(IAccessSettings settings)
        {
            return storeSettings(SessionId, settings);
        }

        public IAccessSettings RetrieveSettings()
        {
            return retrieveSettings(SessionId);
        }

        #endregion

        #region RedirectionManagerBase Members

        protected override void ProcessData(byte[] data)
        {
        }

        protected override void PipeStateChange(bool newActiveState)
        {
        }

        #endregion
    }

    /// <summary>
    /// Packs one access choice and three flags into an int and unpacks them again. The properties
    /// are plain fields, set by the constructors or by SetAbsoluteValue.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None),
    Guid("1AAB6B53-7918-406B-B1F5-27B4CCC4B6D8")]
    [ComVisible(true)]
    public class AccessSettings : Obrotro.RedirectionManager.COM.IAccessSettings
    {
        #region Security Setting Types

        /// <summary>
        /// The values 0 to 3 fill bits 0 and 1 of the packed value, which the flag constants below
        /// leave free.
        /// </summary>
        public enum icoSecuritySetting : int
        {
            Prompt = 0x00000000,
            Read = 0x00000001,
            Read_Write = 0x00000002,
            None = 0x00000003
        };

        #endregion

        /// <summary>
        /// The disabled bit and the disable-remembering bit are read inverted, into Enabled and
        /// AllowPerisit respectively.
        /// </summary>
        private const uint REMEMBER = 0x00000004;
        private const uint DISABLED = 0x00000008;
        private const uint DISABLE_REMEMBERING = 0x00000010;

        icoSecuritySetting _securitySetting;
        public icoSecuritySetting securitySetting
        {
            get { return _securitySetting; }
            set { _securitySetting = value; }
        }

        bool _enabled;
        public bool Enabled
        {
            get { return _enabled; }
            set { _enabled = value; }
        }

        bool _remember;
        public bool Remember
        {
            get { return _remember; }
            set { _remember = value; }
        }

        bool _allowPersist;
        public bool AllowPerisit
        {
            get { return _allowPersist; }
            set { _allowPersist = value; }
        }

        /// <summary>
        /// These defaults differ from AccessSettings(0). Here Enabled, Remember and AllowPerisit
        /// are false and the setting is None, whereas the packed value 0 gives Prompt with Enabled
        /// and AllowPerisit true.
        /// </summary>
        public AccessSettings()
        {
            CdfLogger.TraceEntryExitLog("AccessSettings::AccessSettings : Entry");
            Enabled = false;
            Remember = false;
            securitySetting = icoSecuritySetting.None;
            AllowPerisit = false;
            CdfLogger.TraceEntryExitLog("AccessSettings::AccessSettings : Exit");
        }

        public AccessSettings(int value)
        {
            CdfLogger.TraceEntryExitLog("AccessSettings::AccessSettings(int) : Entry ({0})", value);
            SetAbsoluteValue(value);
            CdfLogger.TraceEntryExitLog("AccessSettings::AccessSettings(int) : Exit");
        }

        /// <summary>
        /// Only Remember and securitySetting are encoded, so bits 0x8 and 0x10 always come out as 0
        /// whatever Enabled and AllowPerisit hold. For example, Remember true with Read_Write gives
        /// 0x4 | 0x2 = 6.
        /// </summary>
        public int GetAbsoluteValue()
        {
            CdfLogger.TraceEntryExitLog("AccessSettings::GetAbsoluteValue : Entry");
            uint value = 0;
            if (Remember)
                value |= REMEMBER;

            value |= (uint)securitySetting;

            CdfLogger.TraceEntryExitLog("AccessSettings::GetAbsoluteValue : Exit ({0})", value);
            return (int)value;
        }

        public void SetAbsoluteValue(int value)
        {
            CdfLogger.TraceEntryExitLog("AccessSettings::SetAbsoluteValue : Entry ({0})", value);       
            // For example, 0x1D (29) sets Remember, clears Enabled and AllowPerisit, and its low
            // bits of 1 give Read. Calling GetAbsoluteValue afterwards returns 0x5.
            Remember = ((value & REMEMBER) != 0);
            Enabled = ((value & DISABLED) == 0);
            AllowPerisit = ((value & DISABLE_REMEMBERING) == 0);

            // Masking with 3 leaves a value from 0 to 3 for any input, negative ones included, so
            // one case always matches and securitySetting is always assigned.
            switch (value & 0x00000003)
            {
                case 0x00000000:
                    securitySetting = icoSecuritySetting.Prompt;
                    break;
                case 0x00000001:
                    securitySetting = icoSecuritySetting.Read;
                    break;
                case 0x00000002:
                    securitySetting = icoSecuritySetting.Read_Write;
                    break;
                case 0x00000003:
                    securitySetting = icoSecuritySetting.None;
                    break;
            };
            CdfLogger.TraceEntryExitLog("AccessSettings::SetAbsoluteValue : Exit");
        }

        /// <summary>
        /// Has the same effect as the Enabled setter; GetAbsoluteValue does not encode this value.
        /// </summary>
        public void SetEnabled(bool value)
        {
            Enabled = value;
        }
    }

    /// <summary>
    /// Follows the same pattern as the other two managers, with CTXADACCSS as the channel name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None),
    Guid("B5DB8ED9-5CC9-4B51-A520-EEE3ED2AACA6")]
    [ComVisible(true)]
    public sealed class AudioAccessManager : RedirectionManagerBase, Obrotro.RedirectionManager.COM.IAccessManager
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate IAccessSettings Delegate_for_RetrieveSettings(Int32 sessionUniqueId);

        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
        public delegate bool Delegate_for_StoreSettings(Int32 sessionUniqueId, IAccessSettings settings);

        public Delegate_for_StoreSettings storeSettings;
        public Delegate_for_RetrieveSettings retrieveSettings;

        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public AudioAccessManager(int sessionUniqueId, InteropCallback callbacks, Win32WindowHandle parent) :
            base(sessionUniqueId, callbacks, "CTXADACCSS", parent, false)
        {
            CdfLogger.TraceEntryExitLog("AudioAccessManager::AudioAccessManager : Entry and Exit");
        }

        #region Public Methods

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

        /// <summary>
        /// Returns whatever the registered Set callback returns for this session; without a
        /// registered callback the call throws NullReferenceException.
        /// </summary>
        public bool StoreSettings(IAccessSettings settings)
        {
            return storeSettings(SessionId, settings);
        }

        public IAccessSettings RetrieveSettings()
        {
            return retrieveSettings(SessionId);
        }
        #endregion

        #region RedirectionManagerBase Members

        /// <summary>
        /// Empty for the same reason as in the other managers: this manager uses no pipe data and
        /// no pipe state.
        /// </summary>
        protected override void ProcessData(byte[] data)
        {
        }

        protected override void PipeStateChange(bool newActiveState)
        {
        }

        #endregion
    }

}
