/*
 * Declares the calls into the native ReceiverShim library and the integer-backed enums for launch
 * outcomes, network location and VPN status codes. The enums are plain values here, so their
 * numbers matter wherever they are stored or compared.
 */
using System.Runtime.InteropServices;
using Dazzle.DB;
using Dazzle.Model;
using Dazzle.Streaming;

namespace Dazzle.Launcher
{
    /// <summary>
    /// The native entry points are resolved at their first call, so a missing DLL or export raises
    /// an exception at that call rather than when the assembly loads.
    /// </summary>
    internal static class AppReceiverDLL
    {
        /// <summary>
        /// Both strings are marshalled as null-terminated UTF-16 wide strings.
        /// </summary>
        [DllImport("ReceiverShim.dll")]
        internal static extern uint ShowProgressNotification([MarshalAs(UnmanagedType.LPWStr)] string title, [MarshalAs(UnmanagedType.LPWStr)] string text);

        [DllImport("ReceiverShim.dll")]
        internal static extern void CloseProgressNotification(uint id);

        /// <summary>
        /// The result is a one-byte bool, and the location is written back through the ref
        /// parameter, so callers must pass an assigned variable.
        /// </summary>
        [DllImport("ReceiverShim.dll")]
        [return: MarshalAs(UnmanagedType.U1)]
        internal static extern bool GetNetworkLocationForStore([MarshalAs(UnmanagedType.LPWStr)] string store, ref uint location);

        /// <summary>
        /// The bool argument uses default marshalling as a four-byte Win32 BOOL, and the result
        /// comes back as an unsigned 32-bit value.
        /// </summary>
        [DllImport("ReceiverShim.dll")]
        [return: MarshalAs(UnmanagedType.U4)]
        internal static extern uint ConnectivityCheck(bool connect);
    }

    /// <summary>
    /// The values run from 0 in declaration order, so SessionLimitExceeded is 11, and inserting or
    /// reordering members shifts every later number.
    /// </summary>
    internal enum LaunchResult : int
    {
        Success = 0,
        MissingSoftware,
        CouldNotFindStore,
        CouldNotContactStore,
        NoCredentials,
        Error,
        Cancelled,
        NotDownloaded,
        CertificateError,
        PassthroughClientError,
        AppRemoved,
        SessionLimitExceeded
    };

    public enum NetworkLocation : int
    {
        NetworkLocationDeciding,
        NetworkLocationLAN,
        NetworkLocationOutside,
        NetworkLocationNone,
        NetworkLocationVPN,
        NetworkLocationHotspot
    }

    // SSLVPN
    public enum VPNStatus : int
    {
        /// <summary>
        /// Every code here is given explicitly, so a new member needs its own value.
        /// </summary>
        AR_STATUS_SUCCESS = 0x0000,

        AR_STATUS_VPN_STARTED = 0x0070,
        AR_STATUS_VPN_CONNECTED = 0x0071,
        AR_STATUS_VPN_DISCONNECTED = 0x0072,
        AR_STATUS_VPN_ERROR = 0x0073,
        AR_STATUS_VPN_NOT_CONFIGURED = 0x0074,
        AR_STATUS_VPN_NO_CREDENTIALS = 0x0075,
        AR_STATUS_VPN_LAUNCHED = 0x0076,
        AR_STATUS_VPN_EXITED = 0x0077,

        AR_STATUS_NETWORK_ALIVE = 0x0080,
        AR_STATUS_NETWORK_DEAD = 0x0081,

        AR_STATUS_VPN_ALREADY_CONNECTED = 0X0082,
        AR_STATUS_VPN_ERROR_INVALID_INPUT = 0X0083,
        AR_STATUS_VPN_ERROR_NOT_INSTALLED = 0X0084,
        AR_STATUS_VPN_ERROR_NOT_LAUNCHED = 0X0085,
        AR_STATUS_VPN_ERROR_PORT_NOT_DETECTED = 0X0086,
        AR_STATUS_VPN_ERROR_LOGIN_FAILED = 0X0087,
        AR_STATUS_VPN_ERROR_LOGIN_REPLY_INVALID = 0X0088,
        AR_STATUS_VPN_ERROR_MEMORY_ERROR = 0X0089,
        AR_STATUS_VPN_ERROR_PROXY_AUTH_FAILED = 0X0090,
        AR_STATUS_VPN_ERROR_CREDENTIALS_INVALID = 0X0091,
        AR_STATUS_VPN_ERROR_UNKNOWN = 0X0092,

        AR_STATUS_VPN_CLIENTLESS_SUCCESS = 0X0093,
        AR_STATUS_VPN_CLIENTLESS_ERROR = 0X0094
    }
}
