/*
 * Defines the result codes, status values and flag sets that the AuthManager client exchanges,
 * plus interfaces for an HTTP request and its response. Several enums mirror each other by number:
 * AuthenticationResult and AMAuthenticationResult share values for the same outcomes, and
 * AuthManagerResult splits library, authentication and HTTP failures into separate bands of one
 * 16-bit range. An IAMHttpRequest is set up through its properties and headers, then GetResponse
 * yields an IAMHttpResponse whose status, headers, server certificate and body stream can be read.
 */
namespace Obrotro.DeliveryServices.Clients.AuthManager
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Design;
    using System.Diagnostics.CodeAnalysis;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;

    /// <summary>
    /// Values run implicitly from 0 to 17 in the same order as AMAuthenticationResult, then jump to
    /// 21 so that BackgroundLogonNotAllowed matches AM_AUTH_RESULT_BACKGROUND_LOGON_NOT_ALLOWED;
    /// the AM values 18 to 20 have no counterpart here.
    /// </summary>
    public enum AuthenticationResult : uint
    {
        None = 0x0,
        Continue,
        SystemError,
        ProtocolError,
        NetworkError,
        CertificateError,
        InteractionNotAllowed,
        LogonNotAllowed,
        CancelledByUser,
        NoSuitableLogonProtocol,
        DisallowedBySecurityPolicy,
        AuthenticationServerError,
        ReportedResponseUnrecognized,
        AccessSucceeded,
        UnsupportedGateway,
        AccessDenied,
        VpnNotPossible,
        OutOfLicenses,
        BackgroundLogonNotAllowed = 21,

        /// <summary>
        /// Unknown is uint.MaxValue, far outside the 0 to 21 range of the other members.
        /// </summary>
        Unknown = 0xFFFFFFFF
    }

    /// <summary>
    /// Members are numbered implicitly from 0, so inserting or reordering one shifts every later
    /// value, including BACKGROUND_LOGON_NOT_ALLOWED at 21, which AuthenticationResult pins
    /// explicitly.
    /// </summary>
    public enum AMAuthenticationResult : uint
    {
        AM_AUTH_RESULT_NONE = 0x0,
        AM_AUTH_RESULT_CONTINUE,
        AM_AUTH_RESULT_SYSTEM_ERROR,
        AM_AUTH_RESULT_PROTOCOL_ERROR,
        AM_AUTH_RESULT_NETWORK_ERROR,
        AM_AUTH_RESULT_CERTIFICATE_ERROR,
        AM_AUTH_RESULT_INTERACTION_NOT_ALLOWED,
        AM_AUTH_RESULT_LOGON_NOT_ALLOWED,
        AM_AUTH_RESULT_CANCELLED_BY_USER,
        AM_AUTH_RESULT_NO_SUITABLE_LOGON_PROTOCOL,
        AM_AUTH_RESULT_DISALLOWED_BY_SECURITY_POLICY,
        AM_AUTH_RESULT_AUTH_SERVER_ERROR,
        AM_AUTH_RESULT_REPORTED_RESPONSE_UNRECOGNIZED,
        AM_AUTH_RESULT_ACCESS_SUCCEEDED,
        AM_AUTH_RESULT_GATEWAY_NOT_SUPPORTED,
        AM_AUTH_RESULT_ACCESS_DENIED,
        AM_AUTH_RESULT_VPN_NOT_POSSIBLE,
        AM_AUTH_RESULT_OUT_OF_LICENSES,
        AM_AUTH_RESULT_SECURE_BROWSE_NOT_SUPPORTED,
        AM_AUTH_RESULT_INVALID_PNA_TOKEN_COUNT,
        AM_AUTH_RESULT_COULD_NOT_GET_USER_PASS_FROM_SSON,
        AM_AUTH_RESULT_BACKGROUND_LOGON_NOT_ALLOWED,
    }

    /// <summary>
    /// Unknown is 0, so a default-initialised ServerType reads as Unknown.
    /// </summary>
    public enum ServerType : uint
    {
        Unknown = 0,
        Storefront,
        Gateway,
    }

    /// <summary>
    /// Error codes count down from 0xFFFF and use the same numbers as the matching
    /// AuthManagerResult members, for example BadParameter is 0xFFFB in both; AlreadyProcessing at
    /// 0xFF00 exists only here.
    /// </summary>
    public enum ConnectionResult : uint
    {
        Ok = 0x0,
        InitialisationFailed = 0xFFFF,
        AlreadyInitialised = 0xFFFE,
        NotInitialised = 0xFFFD,
        ImplementationLoadFailed = 0xFFFC,
        BadParameter = 0xFFFB,
        InvalidHandle = 0xFFFA,
        OutOfMemory = 0xFFF9,
        IpcFailure = 0xFFF8,
        Aborted = 0xFFF7,
        Unexpected = 0xFFF6,
        NotImplemented = 0xFFF5,
        UnsupportedCallSequence = 0xFFF4,
        GatewayNotSupported = 0xFFF3,
        CertificateFreeFailed = 0xFFF2,
        CertificateDuplicationFailed = 0xFFF1,
        AlreadyProcessing = 0xFF00,
    }

    /// <summary>
    /// Values fall into bands: library and connection errors count down from 0xFFFF, authentication
    /// results from 0xFEFF, and HTTP failures from 0xFE7F. Every value is explicit, so declaration
    /// order does not matter, as with UnsupportedCallSequence listed before Unexpected.
    /// </summary>
    public enum AuthManagerResult : uint
    {
        OK = 0x0,
        InitialisationFailed = 0xFFFF,
        AlreadyInitialised = 0xFFFE,
        NotInitialised = 0xFFFD,
        ImplementationLoadFailed = 0xFFFC,
        BadParameter = 0xFFFB,
        InvalidHandle = 0xFFFA,
        OutOfMemory = 0xFFF9,
        IPCFailure = 0xFFF8,
        Aborted = 0xFFF7,
        UnsupportedCallSequence = 0xFFF4,
        Unexpected = 0xFFF6,
        NotImplemented = 0xFFF5,
        UnsupportedGateway = 0xFFF3,
        CertificateFreeFailed = 0xFFF2,
        CertificateDuplicationFailed = 0xFFF1,
        /// <summary>
        /// Each Auth value is 0xFEFF minus the AMAuthenticationResult value of the same outcome:
        /// AM_AUTH_RESULT_ACCESS_DENIED is 15, and 0xFEFF - 15 = 0xFEF0, which is AuthAccessDenied.
        /// The slot for AM value 18, 0xFEED, has no member.
        /// </summary>
        AuthNone = 0xFEFF,
        AuthContinue = 0xFEFE,
        AuthSystemError = 0xFEFD,
        AuthProtocolError = 0xFEFC,
        AuthNetworkError = 0xFEFB,
        AuthCertificateError = 0xFEFA,
        [Description("AuthManager needed to prompt the user for logon to complete the request but it was prevented by the request AuthenticationFlags property. Set the AllowLogon + Interactive flags to allow logon with user prompts.")]
        AuthInteractionNotAllowed = 0xFEF9,
        [Description("AuthManager needed to log the user on to complete the request but it was prevented by the request AuthenticationFlags property. Set the AllowLogon flag to allow silent logon or set the AllowLogon + Interactive flags to allow logon with user prompts.")]
        AuthLogonNotAllowed = 0xFEF8,
        AuthCancelledByUser = 0xFEF7,
        AuthNoSuitableLogonProtocol = 0xFEF6,
        AuthDisallowedBySecurityPolicy = 0xFEF5,
        AuthAuthenticationServerError = 0xFEF4,
        AuthReportedResponseUnrecognized = 0xFEF3,
        AuthAccessSucceeded = 0xFEF2,
        AuthUnsupportedGateway = 0xFEF1,
        AuthAccessDenied = 0xFEF0,
        AuthVpnNotPossible = 0xFEEF,
        AuthOutOfLicenses = 0xFEEE,
        /// <summary>
        /// The six HTTP failure codes run from 0xFE7F down to 0xFE7A, below the authentication
        /// band.
        /// </summary>
        HttpRequestFailed = 0xFE7F,
        HttpServerCertificateNotTrusted = 0xFE7E,
        HttpTimeout = 0xFE7D,
        HttpCannotConnect = 0xFE7C,
        HttpNameNotResolved = 0xFE7B,
        HttpMissingServerCertificate = 0xFE7A,
        /// <summary>
        /// These follow the same 0xFEFF-minus rule with AM values 19, 20 and 21.
        /// </summary>
        AuthInvalidPnaTokenCount = 0xFEEC,
        AuthCouldNotGetUserPassFromSSOn = 0xFEEB,
        AuthBackgroundLogonNotAllowed = 0xFEEA
    }

    public enum HttpFailureReason : uint
    {
        None,
        Other,
        InvalidServerCertificate,
        ServerUnreachable
    }

    /// <summary>
    /// Members are implicitly 0 to 3, so LoggedOff is the default value; Unknown is uint.MaxValue.
    /// </summary>
    public enum LogonStatus : uint
    {
        LoggedOff,
        LoggedOn,
        LoggedOnRouteUndecided,
        LoggedOnWithoutRoute,
        Unknown = 0xFFFFFFFF
    }

    /// <summary>
    /// Numbering starts at 1, so 0, the default for an unset field, matches no named member.
    /// </summary>
    public enum WindowStatus : uint
    {
        Shown = 0x1,
        Hidden = 0x2,
        Unknown = 0xFFFFFFFF
    }

    public enum GatewayEdition : uint
    {
        Standard,
        Advanced,
        Enterprise
    }

    /// <summary>
    /// None is 1, not 0, so a default-initialised value is RSA; GatewayKnows is set explicitly to
    /// 5, the value it would take implicitly anyway.
    /// </summary>
    public enum GatewayAuthType : uint
    {
        RSA = 0x0,
        None,
        Domain,
        DomainAndRSA,
        SMS,
        GatewayKnows = 0x5,
    }

    /// <summary>
    /// Bits combine, for example an invalid authority plus an invalid date gives 0x8 | 0x20 = 0x28;
    /// InternalSecurityChannelError uses the top bit, 0x80000000.
    /// </summary>
    [Flags]
    public enum HttpsTrustFailureReasons : uint
    {
        CertificateRevocationCheckingFailed = 0x1,
        InvalidCertificate = 0x2,
        CertificateRevoked = 0x4,
        InvalidCertificateAuthority = 0x8,
        CertificateCommonNameInvalid = 0x10,
        CertificateDateInvalid = 0x20,
        CertificateWrongUsage = 0x40,
        InternalSecurityChannelError = 0x80000000,
    }

    /// <summary>
    /// Per the descriptions on AuthManagerResult, AllowLogon alone permits only silent logon, while
    /// Interactive | AllowLogon = 0x3 also allows user prompts; bit 0x4 has no member.
    /// </summary>
    [Flags]
    public enum AuthenticationFlags : uint
    {
        None = 0x0,
        Interactive = 0x1,
        AllowLogon = 0x2,
        PnaSSOnUserPassword = 0x8,
    }

    /// <summary>
    /// Callers set the method, URI, headers, body, timeout and AuthenticationFlags, then call
    /// GetResponse; the request implements IDisposable, so it is disposed once the exchange is
    /// done.
    /// </summary>
    public interface IAMHttpRequest : IDisposable
    {
        string Method { get; set; }
        Uri Uri { get; set; }
        Uri ReferenceUri { get; set; }
        string UserAgentSuffix { get; set; }
        AuthenticationFlags AuthenticationFlags { get; set; }
        TimeSpan Timeout { get; set; }
        DecompressionMethods AutomaticDecompression { get; set; }

        List<String> Headers { get; }

        /// <summary>
        /// A header can be added by raw name or by an HttpRequestHeader value; Headers exposes the
        /// collected headers as a list of strings.
        /// </summary>
        void AddHeader(String name, String value);
        void AddHeader(HttpRequestHeader name, String value);
        byte[] Body { get; set; }
        IAMHttpResponse GetResponse();
    }

    /// <summary>
    /// Headers can be read in full or looked up by raw name or by HttpResponseHeader; the server
    /// certificate and its store are exposed as read-only properties.
    /// </summary>
    public interface IAMHttpResponse
    {
        System.Net.HttpStatusCode StatusCode { get; }
        String ReasonPhrase { get; }

        System.Collections.ObjectModel.ReadOnlyCollection<string> Headers { get; }
        System.Collections.ObjectModel.ReadOnlyCollection<string> GetHeaderValues(string headerName);
        System.Collections.ObjectModel.ReadOnlyCollection<string> GetHeaderValues(HttpResponseHeader header);

        [SuppressMessage("Microsoft.Design", "CA1044:PropertiesShouldNotBeWriteOnly", Justification = "Required for client's requirement.")]
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "Required for client's requirement.")]
        X509Certificate2 ServerCertificate { get; }

        [SuppressMessage("Microsoft.Design", "CA1044:PropertiesShouldNotBeWriteOnly", Justification = "Required for client's requirement.")]
        [SuppressMessage("Microsoft.Design", "CA1065:DoNotRaiseExceptionsInUnexpectedLocations", Justification = "Required for client's requirement.")]
        X509Store ServerCertificateStore { get; }

        System.IO.Stream GetResponseBodyStream();
    }
}
