/*
 * Declares the COM contract between native code and this managed component: enums that pick
 * callbacks, event handlers and manager kinds, data structs, and the interfaces that pass them.
 * IController receives an IInteropCallback and a parent window handle, and tracks managers by a
 * session id plus a ManagerCategory; GetManager returns the generic IManager for that pair. Each
 * settings-bearing manager follows one pattern: RetrieveSettings returns a settings object whose
 * Get and Set exchange a plain data struct, and StoreSettings accepts such an object. Native code
 * hooks in by passing raw function pointers as IntPtr, chosen by an enum code.
 */
namespace Obrotro.RedirectionManager.COM
{
    using System;
    using System.Runtime.InteropServices;

    // interop callback functions for internal use
    [ComVisible(true), Guid("782b14ce-d70b-4aa3-bb69-be823b83ed36")]
    public enum InteropCallbackFunction
    {
        /// <summary>
        /// Members take implicit values counting up from 0 in declaration order, and native callers
        /// pass these integers across COM, so inserting or reordering members in this or any enum
        /// here changes what each existing value means.
        /// </summary>
        GetGlobalChannelNumber,
        CreateChannelComms,
        WaitForUIShowup,
        StartOrEndSeamlessModalMode,
        GetSessionMainWindow
    }

    // manager type handled by iManager
    [ComVisible(true), Guid("362E1B72-7D89-4BA7-9002-899026F4EB7C")]
    public enum ManagerCategory
    {
        /// <summary>
        /// A category's position is its integer value across COM; IController pairs it with a
        /// session id to name exactly one manager.
        /// </summary>
        USB,
        Flash,
        Display,
        FileAccess,
        AudioAccess,
        TWAINAccess,
        WC,
        Input,
        LocalIME
    }

    [ComVisible(true), Guid("58321056-F662-4F07-8B79-A1D3F899A576")]
    public enum ManagerEventHandler
    {
        /// <summary>
        /// Used as the code in IManager.RegisterEventHandler to choose which event the supplied
        /// native function pointer is bound to.
        /// </summary>
        OnStatusChanged,
        OnStopped
    }

	[ComVisible(true),  Guid("282756C7-7342-43BE-A109-05B9B3771143")]
	public enum SettingsCallbackFunction
	{
		/// <summary>
		/// The code passed to the RegisterCallback methods of the access, display and WC managers,
		/// choosing which of two callbacks the native pointer is registered as.
		/// </summary>
		Get,
		Set
	}

	/// <summary>
	/// Dual interfaces allow both vtable calls and IDispatch late binding; the GUID is the COM
	/// identity of the interface, so changing it breaks clients built against it.
	/// </summary>
	[ComVisible(true), Guid("415B66A2-711E-40C5-9EA9-DF84118E2886"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IAccessManager
	{
		/// <summary>
		/// Takes a settings object of the same type RetrieveSettings returns, so a caller can
		/// retrieve one, change it through its setters and hand it back.
		/// </summary>
		bool StoreSettings (IAccessSettings settings);
		IAccessSettings RetrieveSettings ();
        void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction);
    }

	[ComVisible(true), Guid("90CB0C51-C016-4848-AC11-AC913852B365"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IAccessSettings
	{
		int GetAbsoluteValue ();
		void SetAbsoluteValue (int value);
		void SetEnabled (bool value);
	}

    [ComVisible(true), Guid("B7C3461E-D982-4F7B-9D81-67D0B800A120"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IController
    {
        /// <summary>
        /// hWndParent is a native window handle carried as IntPtr; the callbacks object exposes
        /// RegisterCallback, which ties a native function pointer to an InteropCallbackFunction
        /// code.
        /// </summary>
        void Initialize(IInteropCallback callbacks, IntPtr hWndParent);
        /// <summary>
        /// A manager is identified by the session id and category together; RemoveManager and
        /// GetManager take the same pair.
        /// </summary>
        void AddManager(int sessionUniqueId, ManagerCategory type);
        void RemoveManager(int sessionUniqueId, ManagerCategory type);
        void RemoveAll();
        IManager GetManager(int sessionUniqueId, ManagerCategory type);
    }

	[ComVisible(true), Guid("96DC19B3-3648-4F18-A00D-F8466917C1BE"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IDisplayManager
	{
		bool StoreSettings (IDisplaySettings settings);
		IDisplaySettings RetrieveSettings ();
		void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction);
    }

	[ComVisible(true), Guid("35F2085B-9D2D-408D-B891-CD714F1AFCBC"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IDisplaySettings
	{
		DisplaySettingsData Get ();
		void Set (DisplaySettingsData data);
	}

	[ComVisible(true), Guid("cd60f3e6-2b98-4e0a-8009-d54cc7f987e4")]
	public struct FlashSettingsData
	{
		public FlashFeatureState FeatureState;
		/// <summary>
		/// BStr marshaling sends each string as a length-prefixed COM BSTR, so native code must
		/// read and release it by BSTR rules.
		/// </summary>
		[MarshalAs(UnmanagedType.BStr)] public String DownloadURL;    
		[MarshalAs(UnmanagedType.BStr)] public String LearnMoreURL;   
		/// <summary>
		/// UnmanagedType.Bool marshals as a 4-byte Win32 BOOL rather than one byte, so the native
		/// struct must declare this field as BOOL.
		/// </summary>
		[MarshalAs(UnmanagedType.Bool)] public bool FeatureStateReadOnly;
	}

	[ComVisible(true), Guid("ef7bc983-566f-4a8e-9e3a-32db95f46fa6"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IFlashManager
	{
		bool StoreSettings (IFlashSettings settings);
		IFlashSettings RetrieveSettings ();
	}

	[ComVisible(true), Guid("f8f466df-86f0-44d5-9da9-01db6851cfa2"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IFlashSettings
	{
		FlashSettingsData Get ();
		void Set (FlashSettingsData data);
	}

	[ComVisible(true), Guid("0EAA54EC-0052-46B9-BCEE-8F70C1CE9A06")]
	public struct RelativeMouseSettings
	{
		/// <summary>
		/// Three BOOL fields in sequential layout make a 12-byte native struct; the native
		/// declaration must keep this exact field order.
		/// </summary>
		[MarshalAs(UnmanagedType.Bool)]
		public bool RelativeMouseSupportedByHost;
		[MarshalAs(UnmanagedType.Bool)]
		public bool RelativeMouseSuppportedByFeature;
		[MarshalAs(UnmanagedType.Bool)]
		public bool RelativeMouseEnabledByUser;
	}

	[ComVisible(true), Guid("CDF4644D-2094-45E6-A26A-593449470DEA"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IInputManager
	{
		bool StoreSettings (IInputSettings settings);
		IInputSettings RetrieveSettings ();
	}

	[ComVisible(true), Guid("F8DDC330-956A-483A-9577-B5987A0D6A2F"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IInputSettings
	{
		RelativeMouseSettings Get ();
		void Set (RelativeMouseSettings data);
	}

    /// <summary>
    /// Unlike the other interfaces this one is IUnknown-only, so it has no IDispatch and cannot be
    /// reached by late binding.
    /// </summary>
    [ComVisible(true), Guid("8a15e2fc-b1bd-4aab-8f8e-9cb339ae6852"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IInteropCallback
    {
        /// <summary>
        /// The pointer is a raw native address whose type says nothing of the function signature,
        /// so both sides must agree on the signature for each code.
        /// </summary>
        void RegisterCallback(InteropCallbackFunction code, IntPtr ptrNativeFunction);
    }

	[ComVisible(true), Guid("B6B7A9D1-30D9-430C-AE5A-FC9634620772")]
	public enum LocalIMEMode
	{
		Off,
		Buffered,
		Seamless
	}

	[ComVisible(true), Guid("8A3676AC-75DF-463A-9FAA-3493BD709B3A")]
	public enum IMEPageShownMode
	{
		Yes,
		No
	}

	[ComVisible(true), Guid("569A66FC-3BD5-48F5-9B01-188D796B7229")]
	public struct LocalIMESettingsData
	{
		public LocalIMEMode IMEMode;
		[MarshalAs(UnmanagedType.BStr)] public String LearnMoreURL;
		public IMEPageShownMode IMEPageShownMode;
	}

	[ComVisible(true), Guid("EB438CDB-3CE7-4100-A686-8B6918929F80"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface ILocalIMEManager
	{
		bool StoreSettings (ILocalIMESettings settings);
		ILocalIMESettings RetrieveSettings ();
	}

	[ComVisible(true), Guid("093A6E8E-0916-492E-AE86-E3B1E6FEE185"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface ILocalIMESettings
	{
		LocalIMESettingsData Get ();
		void Set(LocalIMESettingsData data);
	}

    [ComVisible(true), Guid("4359b265-f969-428d-afe0-c6b8dff3356b"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IManager
    {
        bool IsActive();
        /// <summary>
        /// ptrNativeFunction is bound to the event named by code; OnStatusChanged and OnStopped are
        /// the only choices.
        /// </summary>
        void RegisterEventHandler(ManagerEventHandler code, IntPtr ptrNativeFunction);
    }

	[ComVisible(true), Guid("96717021-9FC9-45a0-8F49-1370520C4B07")]
	public enum UsbDeviceConnectionStatus
	{
		Unknown,
		Local,
		Busy,
		ThisSession,
		OtherSession
	}


    /// <summary>
    /// Field order fixes the sequential native layout, with BSTRs, an enum and BOOLs interleaved
    /// exactly as declared, so adding or moving a field shifts every later offset.
    /// </summary>
    [ComVisible(true), Guid("d242c42b-3154-4f7d-bd5e-2af3e9c117df")]
    public struct UsbDeviceData
    {
        [MarshalAs(UnmanagedType.BStr)] public String DeviceId;
        [MarshalAs(UnmanagedType.BStr)] public String DisplayName;
        public UsbDeviceConnectionStatus ConnectionStatus;
        [MarshalAs(UnmanagedType.Bool)] public bool Attach;
        [MarshalAs(UnmanagedType.Bool)] public bool GenericDevice;
		[MarshalAs(UnmanagedType.Bool)] public bool OptiVCEnabled;
		[MarshalAs(UnmanagedType.BStr)] public String ParentDisplayName;
		[MarshalAs(UnmanagedType.Bool)] public bool DenyRule;
		[MarshalAs(UnmanagedType.Bool)] public bool GUsbMode;
		[MarshalAs(UnmanagedType.BStr)] public String VID;
		[MarshalAs(UnmanagedType.BStr)] public String PID;
		[MarshalAs(UnmanagedType.BStr)] public String Release;
    }

	[ComVisible(true), Guid("fc099ded-e1e7-4fd6-8d58-0243877017e2"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IUsbDevice
	{
		UsbDeviceData Get ();
		void Set (UsbDeviceData data);
	}


    [ComVisible(true), Guid("695d73be-e06d-4037-8283-74da4f200023"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUsbManager
    {
        bool StoreSettings(IUsbSettings settings);
        IUsbSettings RetrieveSettings();
        /// <summary>
        /// Devices come back as IUsbDevice wrappers around UsbDeviceData, the same type
        /// AttachDevice, ReleaseDevice and SetRedirectionMode accept.
        /// </summary>
        IUsbDevice[] ListDevices();
        IUsbDevice[] GetInsertList();
        /// <summary>
        /// The insert list is exchanged as a whole array; SendInsertList takes no argument, so it
        /// works from list state the manager holds.
        /// </summary>
        void SetInsertList(IUsbDevice[] devices);
        void AttachDevice(IUsbDevice device);
        void ReleaseDevice(IUsbDevice device);
        bool AreDevicesAttached();
		void SetRedirectionMode(IUsbDevice device, bool gUsb);
		/// <summary>
		/// The notifier and receiver pointer given here match the arguments of
		/// IUsbInsertNotification.Initialize, which also takes a session id and an IUsbManager.
		/// </summary>
		void RegisterUSBInsertNotification(IUsbInsertNotification	iuin,IntPtr ptrAppReceiverInstance);
		void SendInsertList();
    }

	[ComVisible(true), Guid("652a4ede-6bf5-470f-9311-ec2f4ed6552d")]
	public enum UsbInsertionAction
	{
		Ignore,
		Always,
		Ask
	}

	[ComVisible(true), Guid("d9057076-f1e4-4330-b06b-ecf73831489f")]
	public struct UsbSettingsData
	{
		/// <summary>
		/// Two action and read-only pairs, one for devices already present and one for new devices,
		/// each marshaled with an enum followed by a 4-byte BOOL.
		/// </summary>
		public UsbInsertionAction ExistingDevices;
		[MarshalAs(UnmanagedType.Bool)] public bool ExistingDevicesReadOnly;
		public UsbInsertionAction NewDevices;
		[MarshalAs(UnmanagedType.Bool)] public bool NewDevicesReadOnly;
	}

	[ComVisible(true), Guid("be06b02a-6651-479a-9ce6-eabb61ba9699"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IUsbSettings
	{
		UsbSettingsData Get ();
		void Set (UsbSettingsData data);
	}

    [ComVisible(true), Guid("7708861B-B2D7-49B3-B118-1A296FD297F0"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUsbInsertNotification : IDisposable
    {
        void Initialize(int sessionID, IUsbManager usbManager, IntPtr ptrAppReceiverInstance);
        bool ShowInsertNotification();
    }

	[ComVisible(true), Guid("CE6FC689-A980-49F3-86CD-D7D8D999B88E")]
	public struct WCSettingsData
	{
		/// <summary>
		/// Unlike the strings in the other structs, these carry no MarshalAs attribute and take the
		/// default string marshaling of the context they cross.
		/// </summary>
		public string DefWebCamName;
		public string ServerName;
	}

	[ComVisible(true), Guid("e7a89a08-2d62-43ef-bfe0-14c75ee39775"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IWCManager
	{
		bool StoreSettings (IWCSettings settings);
		IWCSettings RetrieveSettings ();
		void RegisterCallback(SettingsCallbackFunction code, IntPtr ptrNativeFunction);
    }

	[ComVisible(true), Guid("ea67a298-25c1-4f2c-91d9-2f8cfbe09485"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
	public interface IWCSettings
	{
		WCSettingsData Get ();
		void Set (WCSettingsData data);
	}
}
