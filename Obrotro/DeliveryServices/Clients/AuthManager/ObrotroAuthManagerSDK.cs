/*
 * Declares the native entry points of ObrotroAuthManagerApi.dll and the callback type the library
 * can call. Handles are 32-bit unsigned integers. Strings go in as UTF-16 through LPWStr, and
 * strings or structures coming back arrive as raw IntPtr values that the marshaller leaves alone.
 * Every call except GetAMResultDescription returns a uint result code, and AMHttpRequest passes
 * these codes to AuthManagerException.ThrowOnFailure.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
	/// <summary>
	/// Holds only static extern members and one delegate type, and keeps no state.
	/// GetAMResultDescription returns an IntPtr rather than string, so the marshaller does not try
	/// to free the returned text; ThrowOnFailure reads it with Marshal.PtrToStringUni.
	/// </summary>
	public class ObrotroAuthManagerSDK
	{
        /// <summary>
        /// Declared Cdecl, so a delegate passed to CreateConnection is called with that convention.
        /// If the library keeps the function pointer after the call returns, the caller must keep
        /// the delegate instance referenced, or the garbage collector can collect it before a later
        /// callback.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void StatusChangeCallback(UInt32 handle, IntPtr callbackContext, UInt32 currentStatus, Int32 windowHandle);

        #region Dll Imports
        /// <summary>
        /// No CallingConvention is given on these imports, so they use the DllImport default
        /// (Winapi), unlike the Cdecl callback.
        /// </summary>
        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_Initialize();

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_Uninitialize();

        /// <summary>
        /// The new handle comes back through the out parameter; the IntPtr context is opaque to the
        /// marshaller and passed as a raw pointer value.
        /// </summary>
        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_CreateConnection([MarshalAs(UnmanagedType.LPWStr)] string connectionName, StatusChangeCallback statusCallbackFunction, IntPtr statusCallbackContext, out UInt32 connectionHandle);

        /// <summary>
        /// Takes a connection handle and yields a separate request context handle, which is the
        /// kind the later context functions take.
        /// </summary>
        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_CreateRequestContext(UInt32 connectionHandle, [MarshalAs(UnmanagedType.LPWStr)] string url, UInt32 authenticationFlags, out UInt32 requestContextHandle);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_DestroyConnection(UInt32 connectionHandle);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_ClearAllCredentials(UInt32 connectionHandle);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_CancelAllCalls(UInt32 connectionHandle);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_LogOff(UInt32 connectionHandle);

        /// <summary>
        /// gatewayInfo here, and in CreateVpnAuthContext and RetrieveGatewayDiscoveryData, is a raw
        /// IntPtr, so the caller builds that native memory and keeps it valid during the call.
        /// </summary>
        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_LogOffGateway(UInt32 connectionHandle, IntPtr gatewayInfo);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_LogOffAuthService(UInt32 connectionHandle, [MarshalAs(UnmanagedType.LPWStr)] string tokenServiceUrl);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_GetLogonStatus(UInt32 connectionHandle, [MarshalAs(UnmanagedType.LPWStr)] string tokenServiceUrl, out UInt32 outLogonStatus);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_DestroyContext(UInt32 requestContextHandle);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_Prepare(UInt32 requestContextHandle, IntPtr challenges, out UInt32 authenticationResult);

        /// <summary>
        /// The out IntPtr is native memory that the marshaller neither copies nor frees;
        /// FreeHeaders below takes an IntPtr of the same kind.
        /// </summary>
        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_GetHeaders(UInt32 requestContextHandle, out IntPtr headers);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_FreeHeaders(IntPtr headers);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_GetTranslatedUrl(UInt32 requestContextHandle, out IntPtr translatedUrl);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_FreeTranslatedUrl(IntPtr translatedUrl);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_Prepare2(UInt32 requestContextHandle, out UInt32 authenticationResult);

        /// <summary>
        /// httpStatus is a plain uint, and headers is again a caller-supplied raw pointer.
        /// </summary>
        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_ReportHttpResponse(UInt32 requestContextHandle, UInt32 httpStatus, IntPtr headers);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_ReportHttpFailure(UInt32 requestContextHandle, UInt32 failureReason);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_SetReferenceUrl(UInt32 requestContextHandle, [MarshalAs(UnmanagedType.LPWStr)] string referenceUrl);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_CreateVpnAuthContext(UInt32 connectionHandle, IntPtr gatewayInfo, UInt32 flags, out UInt32 vpnAuthContextHandle);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_DestroyVpnAuthContext(UInt32 vpnAuthContextHandle);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_GetVpnAuthorizationInfo(UInt32 vpnAuthContextHandle, out IntPtr vpnAuthorizationInfo);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_FreeVpnAuthorizationInfo(IntPtr vpnAuthorizationInfo);

        /// <summary>
        /// Returns two values through out parameters, a native string pointer and a separate
        /// authentication result, apart from the call's own result code.
        /// </summary>
        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_GenerateTrampolineUrl(UInt32 connectionHandle, [MarshalAs(UnmanagedType.LPWStr)] string serviceUrl, UInt32 authenticationFlags, [MarshalAs(UnmanagedType.LPWStr)] string optionalReferenceUrl, out IntPtr trampolineUrl, out UInt32 authenticationResult);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_FreeString(IntPtr str);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_GetApiLevel(out UInt32 level);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_GetVersion(UInt32 connectionHandle, out IntPtr version);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_SetClientWindow(UInt32 connectionHandle, IntPtr windowId);

        /// <summary>
        /// uint and UInt32 are the same type, so these signatures match the others despite the
        /// different spelling.
        /// </summary>
        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern uint ObrotroAuthManager_DetermineServerType(uint connectionHandle, [MarshalAs(UnmanagedType.LPWStr)] string serverUrl, out IntPtr outServerInfo);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern uint ObrotroAuthManager_RetrieveGatewayDiscoveryData(
            uint connectionHandle,
            IntPtr gatewayInfo,
            uint authenticationFlags,
            out IntPtr outDiscoveryData,
            out uint outAuthenticationResult);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern uint ObrotroAuthManager_GetAuthEpoch(uint connectionHandle, out uint epoch);

        /// <summary>
        /// The out httpHandle is the kind AMHttpRequest wraps; AMHttpRequest treats 0 as no handle
        /// and refuses it.
        /// </summary>
        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_CreateAMHttpRequest(UInt32 connectionHandle, out UInt32 httpHandle);

        /// <summary>
        /// The SetRequest* and AddRequestHeader calls below are the ones AMHttpRequest's setters
        /// and GetResponse invoke before sending. Each result is checked against InvalidArgsResult
        /// first.
        /// </summary>
        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_SetRequestMethod(UInt32 httpHandle, [MarshalAs(UnmanagedType.LPWStr)] string method);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_SetRequestUrl(UInt32 httpHandle, [MarshalAs(UnmanagedType.LPWStr)] string url);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_SetRequestReferenceUrl(UInt32 httpHandle, [MarshalAs(UnmanagedType.LPWStr)] string url);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_SetRequestAuthenticationFlags(UInt32 httpHandle, UInt32 authenticationFlags);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_SetRequestTimeoutSeconds(UInt32 httpHandle, UInt32 timeoutSeconds);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_SetRequestUserAgentSuffix(UInt32 httpHandle, [MarshalAs(UnmanagedType.LPWStr)] string userAgentSuffix);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_AddRequestHeader(UInt32 httpHandle, [MarshalAs(UnmanagedType.LPWStr)] string header);

        /// <summary>
        /// The byte[] is marshalled as a pointer to its first element for the duration of the call,
        /// with the length passed separately; AMHttpRequest passes null with a length of 0.
        /// </summary>
        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_SetRequestData(UInt32 httpHandle, byte[] pBufferToSend, UInt32 numberOfBytesToSend);

        /// <summary>
        /// AMHttpRequest calls this once and, on success, gives the same handle to its response
        /// object; the response calls below take a handle of this same type.
        /// </summary>
        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_SendRequestAndReceiveResponse(UInt32 httpHandle);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_GetResponseStatusCode(UInt32 httpHandle, out UInt32 outStatusCode);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_GetResponseReasonPhrase(UInt32 httpHandle, out IntPtr outReasonPhrase);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_GetResponseHeaders(UInt32 httpHandle, out IntPtr outHeaders);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_GetResponseServerCertificate(uint httpHandle, out IntPtr outCertificate);

        /// <summary>
        /// AMHttpRequest calls this only after SendRequestAndReceiveResponse returned 0xFE7E, to
        /// fill HttpsTrustException's flags.
        /// </summary>
        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_GetResponseTrustFailureFlags(uint httpHandle, out UInt32 outTrustFailureFlags);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_GetServerCertificate(UInt32 connectionHandle, [MarshalAs(UnmanagedType.LPWStr)] string serverUrl, out IntPtr outCertificate, out UInt32 outTrustFailureFlags);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_FreeCertificate(IntPtr certificate);

        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_DuplicateCertificate(IntPtr certificate, out IntPtr outCertificate);

        /// <summary>
        /// pBuffer is a raw pointer the marshaller neither allocates nor pins, so the caller
        /// provides memory valid for the call. The count read comes back through
        /// pActualNumberOfBytesRead.
        /// </summary>
        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_ReadResponseBodyStream(UInt32 httpHandle, IntPtr pBuffer, UInt32 maxNumberOfBytesToRead, out UInt32 pActualNumberOfBytesRead);

        /// <summary>
        /// AMHttpRequest.Dispose calls this only while its handle is nonzero, so a handle already
        /// given to a response is not destroyed from the request side.
        /// </summary>
        [DllImport("ObrotroAuthManagerApi.dll")]
        public static extern UInt32 ObrotroAuthManager_DestroyAMHttpRequest(UInt32 httpHandle);
        #endregion

        // result description
        [DllImport("ObrotroAuthManagerApi.dll")]
		public static extern IntPtr ObrotroAuthManager_GetAMResultDescription(UInt32 amResult);
	}
}
