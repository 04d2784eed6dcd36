using System;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
    /// <summary>
    /// Values from C-SDK's AMErrors.h
    /// </summary>
    public class AMErrors
    {
        /*
		 * A failure code returned by the SDK API.
		 *
		 * AM_OK				The success value, not an error
		 *
		 * Error codes returned by the client API (::AM_Connection* functions)
		 *
		 * AM_ERROR_<*>			An error code indicating an error raised by the
		 *						Authentication Manager Interface
		 */
		 
		public const UInt32 AM_OK = 0;
		 
        public const UInt32 AM_ERROR_CONNECTION_RANGE_UPPER = 0xFFFF; //!<0xFFFF - 0xFF00 is reserved
        public const UInt32 AM_ERROR_CONNECTION_RANGE_LOWER = 0xFF00; //!<0xFFFF - 0xFF00 is reserved
        public const UInt32 AM_ERROR_INITIALIZATION_FAILED = 0xFFFF; //!<Code for generic error - no better description available
        public const String AM_ERROR_INITIALIZATION_FAILED_DESCRIPTION = "SDK initialisation failed.";
        public const UInt32 AM_ERROR_ALREADY_INITIALIZED = 0xFFFE; //!<The Initialization function was called more than once
        public const String AM_ERROR_ALREADY_INITIALIZED_DESCRIPTION = "SDK already initialized.";
        public const UInt32 AM_ERROR_NOT_INITIALIZED = 0xFFFD; //!<The function was called without first calling ::AM_Init
        public const String AM_ERROR_NOT_INITIALIZED_DESCRIPTION = "SDK is not initialised. The SDK must be initialised by the client application before use.";
        public const UInt32 AM_ERROR_IMPLEMENTATION_LOAD_FAILED = 0xFFFC; //!<While intialising SDK, underlying stub failed to load
        public const String AM_ERROR_IMPLEMENTATION_LOAD_FAILED_DESCRIPTION = "Failed to load the implementation library or create the implementation class.";
        public const UInt32 AM_ERROR_BAD_PARAMETER = 0xFFFB; //!<An input parameter to the client API was not as expected
        public const String AM_ERROR_BAD_PARAMETER_DESCRIPTION = "A bad parameter was passed into an SDK function.";
        public const UInt32 AM_ERROR_INVALID_HANDLE = 0xFFFA; //!<A user function is called with an invalid handle. That could be because the handle was already closed or NULL.
        public const String AM_ERROR_INVALID_HANDLE_DESCRIPTION = "An invalid handle was passed into an SDK function.";
        public const UInt32 AM_ERROR_OUT_OF_MEMORY = 0xFFF9; //!<An attempt to allocate memory for some internal purpose failed.
        public const String AM_ERROR_OUT_OF_MEMORY_DESCRIPTION = "Out of memory.";
        public const UInt32 AM_ERROR_IPC_FAILURE = 0xFFF8; //!<A failure indicating a failure in internal communication
        public const String AM_ERROR_IPC_FAILURE_DESCRIPTION = "There was an API internal communication failure such as being unable to contact the COM server due to an RPC failure.";
        public const UInt32 AM_ERROR_ABORTED = 0xFFF7; //!<Connection is aborted as a result of being closed or cancelled. Call in progress should stop producing other outputs with this error.
        public const String AM_ERROR_ABORTED_DESCRIPTION = "The operation has been aborted. This occurs when CancelAllCalls function is called on the Connection, or if the Connection is closed while there are outstanding calls or if calls are made to an associated request object after the Connection is closed.";
        public const UInt32 AM_ERROR_UNEXPECTED = 0xFFF6; //!<Connection unexpectedly closed, recommended to close the connection
        public const String AM_ERROR_UNEXPECTED_DESCRIPTION = "An unexpected error occurred. The AuthManager log or trace files may contain information about the error.";
        public const UInt32 AM_ERROR_NOT_IMPLEMENTED = 0xFFF5; //!<The active version does not support the called API.
        public const String AM_ERROR_NOT_IMPLEMENTED_DESCRIPTION = "The active version of AuthManager does not support the called SDK API.";
        public const UInt32 AM_ERROR_UNSUPPORTED_CALL_SEQUENCE = 0xFFF4; //!<A function was called but was not supported by the connection's state.
        public const String AM_ERROR_UNSUPPORTED_CALL_SEQUENCE_DESCRIPTION = "The API was called in an unsupported sequence.";
        public const UInt32 AM_ERROR_GATEWAY_NOT_SUPPORTED = 0xFFF3; //!<The gateway is in a mode not supported by the client.
        public const String AM_ERROR_GATEWAY_NOT_SUPPORTED_DESCRIPTION = "The gateway edition or configuration is not supported.";
        public const UInt32 AM_ERROR_CERTIFICATE_FREE_FAILED = 0xFFF2; //!<Attempt to release the native secure channel certificate structur failed.
        public const String AM_ERROR_CERTIFICATE_FREE_FAILED_DESCRIPTION = "The system failed to free the underlying certificate object.";
        public const UInt32 AM_ERROR_CERTIFICATE_DUPLICATION_FAILED = 0xFFF1; //!<Attempt to duplicate the secure intermediate or root certificate handle to pass across COM interface failed.
        public const String AM_ERROR_CERTIFICATE_DUPLICATION_FAILED_DESCRIPTION = "The system failed to duplicate the underlying certificate object.";

        public const UInt32 AM_ERROR_ALREADY_PROCESSING = 0xFF00;
        public const String AM_ERROR_ALREADY_PROCESSING_DESCRIPTION = "The server is processing another request and the client should retry later.";

        /*
		 *
		 * Error codes returned by the authentication service API (::AM_Authenticate
		 * results)
		 *
		 * AM_ERROR_AUTH_<*> An error code indicating an error raised by the 
		 *                   Authentication Service
		 */
		public const UInt32 AM_ERROR_AUTH_RANGE_UPPER = 0xFEFF; //!<0xFEFF - 0xFE80 is reserved
		public const UInt32 AM_ERROR_AUTH_RANGE_LOWER = 0xFE80; //!<0xFEFF - 0xFE80 is reserved
		public const UInt32 AM_ERROR_AUTH_NONE = 0xFEFF; //!<A Completed response has this value for 'result'
		public const String AM_ERROR_AUTH_NONE_DESCRIPTION = "AM_ERROR_AUTH_NONE";

		public const UInt32 AM_ERROR_AUTH_CONTINUE = 0xFEFE; //!<Used internally and should never be returned
		public const String AM_ERROR_AUTH_CONTINUE_DESCRIPTION = "The Prepare or Prepare2 function completed without error.";

		public const UInt32 AM_ERROR_AUTH_SYSTEM_ERROR = 0xFEFD; //!<Indicates an unexpected error
		public const String AM_ERROR_AUTH_SYSTEM_ERROR_DESCRIPTION = "An unexpected error occurred.";
		
		public const UInt32 AM_ERROR_AUTH_PROTOCOL_ERROR = 0xFEFC; //!<Indicates a protocol error in communication with the authentication service or the authentication service is reporting a protocol failure
		public const String AM_ERROR_AUTH_PROTOCOL_ERROR_DESCRIPTION = "A protocol error occurred while communicating with the Authentication Service.";
		
		public const UInt32 AM_ERROR_AUTH_NETWORK_ERROR = 0xFEFB; //!<The authentication service could not be contacted
		public const String AM_ERROR_AUTH_NETWORK_ERROR_DESCRIPTION = "The Authentication Service could not be contacted.";
		
		public const UInt32 AM_ERROR_AUTH_CERTIFICATE_ERROR = 0xFEFA; //!<There was a problem with the HTTPS certificate of the authentication service
		public const String AM_ERROR_AUTH_CERTIFICATE_ERROR_DESCRIPTION = "There was a problem with the HTTPS certificate used by Authentication Service.";
		
		public const UInt32 AM_ERROR_AUTH_INTERACTION_NOT_ALLOWED = 0xFEF9; //!<The authentication service required the user to provide credentials but the calling application had not indicated it was acceptable to prompt the user or no user was available to authenticate
		public const String AM_ERROR_AUTH_INTERACTION_NOT_ALLOWED_DESCRIPTION = "AuthManager needed to prompt the user for logon to complete the request but it was prevented by the request AuthenticationFlags parameter. Set the = AUTHENTICATION_FLAGS_ALLOW_LOGON | AUTHENTICATION_FLAGS_ALLOW_INTERACTIVE; flags to allow logon with user prompts.";
		
		public const UInt32 AM_ERROR_AUTH_LOGON_NOT_ALLOWED = 0xFEF8; //!<Logon was needed but was prevented by the request authentication flags
		public const String AM_ERROR_AUTH_LOGON_NOT_ALLOWED_DESCRIPTION = "AuthManager needed to log the user on to complete the request but it was prevented by the request AuthenticationFlags parameter. Set the AUTHENTICATION_FLAGS_ALLOW_LOGON flag to allow silent logon or set the = AUTHENTICATION_FLAGS_ALLOW_LOGON | AUTHENTICATION_FLAGS_ALLOW_INTERACTIVE; flags to allow logon with user prompts.";

		public const UInt32 AM_ERROR_AUTH_CANCELLED_BY_USER = 0xFEF7; 
		public const String AM_ERROR_AUTH_CANCELLED_BY_USER_DESCRIPTION = "The user cancelled a logon dialog or a logon dialog timed out waiting for user input.";
		
		public const UInt32 AM_ERROR_AUTH_NO_SUITABLE_LOGON_PROTOCOL = 0xFEF6; //!<No logon protocols provided were supported by the logon provider.
		public const String AM_ERROR_AUTH_NO_SUITABLE_LOGON_PROTOCOL_DESCRIPTION = "None of the logon protocols offered by the Authentication Service are supported and allowed.";
		
		public const UInt32 AM_ERROR_AUTH_DISALLOWED_BY_SECURITY_POLICY = 0xFEF5; //!<Security exception - usually due to crossing protocol boundary of http and https.
		public const String AM_ERROR_AUTH_DISALLOWED_BY_SECURITY_POLICY_DESCRIPTION = "Authentication could not be completed due to a conflict with a security policy. = Typically an attempt to use an HTTP URL while AuthManager is configured to allow HTTPS only.;";

        public const UInt32 AM_ERROR_AUTH_AUTH_SERVER_ERROR = 0xFEF4; //!<The Authentication Service has returned an unexpected result
        public const String AM_ERROR_AUTH_AUTH_SERVER_ERROR_DESCRIPTION = "The Authentication Service reported an internal error.";

        public const UInt32 AM_ERROR_AUTH_REPORTED_RESPONSE_UNRECOGNIZED = 0xFEF3; //!<The reported response from the client is invalid - i.e. the client said it was not a challenge while in fact it was.
        public const String AM_ERROR_AUTH_REPORTED_RESPONSE_UNRECOGNIZED_DESCRIPTION = "The HTTP response reported by the client was not recognized as being either a Obrotro authentication challenge or a gateway response or a successful resource access.";
		
		public const UInt32 AM_ERROR_AUTH_RESULT_ACCESS_SUCCEEDED = 0xFEF2; //!<The URL provided can be accessed right away - no authentication is required.
		public const String AM_ERROR_AUTH_RESULT_ACCESS_SUCCEEDED_DESCRIPTION = "The client successfully accessed the service URL = ie it received an HTTP 200 response;.";
		
		public const UInt32 AM_ERROR_AUTH_GATEWAY_NOT_SUPPORTED = 0xFEF1; //!<The gateway is in a mode not supported by the client
		public const String AM_ERROR_AUTH_GATEWAY_NOT_SUPPORTED_DESCRIPTION = "The client was required to connect to a gateway with edition or configuration that AuthManager does not support.";
		
		public const UInt32 AM_ERROR_AUTH_ACCESS_DENIED = 0xFEF0; //!<User does not have access to the service resource
		public const String AM_ERROR_AUTH_ACCESS_DENIED_DESCRIPTION = "The server, gateway or smart card did not allow access to the resource.";
		
		public const UInt32 AM_ERROR_AUTH_VPN_NOT_POSSIBLE = 0xFEEF; //!<Gateway exists but does not support traffic tunneling - either no application or content redirection
		public const String AM_ERROR_AUTH_VPN_NOT_POSSIBLE_DESCRIPTION = "The gateway cannot be used for a VPN tunnel.";
		
		public const UInt32 AM_ERROR_AUTH_OUT_OF_LICENSES = 0xFEEE; //!<Service or Gateway have no more available licences
		public const String AM_ERROR_AUTH_OUT_OF_LICENSES_DESCRIPTION = "The server or gateway has run out of licenses.";
		
		public const UInt32 AM_ERROR_AUTH_SECURE_BROWSE_NOT_SUPPORTED = 0xFEED; //!<Connection is specific to the secure browse client edition but the gateway does not support secure browse
		public const String AM_ERROR_AUTH_SECURE_BROWSE_NOT_SUPPORTED_DESCRIPTION = "The gateway does not support Secure Browse.";
		
		public const UInt32 AM_ERROR_AUTH_INVALID_PNA_TOKEN_COUNT = 0xFEEC; //!<Client gave an invalid json body.
		public const String AM_ERROR_AUTH_INVALID_PNA_TOKEN_COUNT_DESCRIPTION = "The request body must contain exactly 1 occurrence of each of the tokens '<_%USER%_>', '<_%DOMAIN%_>' and '<_%PASS%_>' in UTF-8 encoding when the authentication flag AUTHENTICATION_FLAGS_PNA_SSON_USER_PASSWORD is set on the request.";
		
		public const UInt32 AM_ERROR_AUTH_COULD_NOT_GET_USER_PASS_FROM_SSON = 0xFEEB; //!<Client sent the error code from sson plugin. The logon may be on linux system, etc.
		public const String AM_ERROR_AUTH_COULD_NOT_GET_USER_PASS_FROM_SSON_DESCRIPTION = "The SSOn server does not contain username and password.";
		
		public const UInt32 AM_ERROR_AUTH_BACKGROUND_LOGON_NOT_ALLOWED = 0xFEEA; //!<Occurs when the user has previously logged off, subsequent attempts for background logon are not allowed.
		public const String AM_ERROR_AUTH_BACKGROUND_LOGON_NOT_ALLOWED_DESCRIPTION = "AuthManager needed to log the user on to complete the request but background logon is not allowed because the user previously logged off. Please see the C-SDK file \";AMConstants.h\"; for a detailed explanation.";
		
        /*
		 *
		 * Error codes returned by the HTTP support modules in a request to the
		 * authentication service.
		 *
		 * AM_ERROR_HTTP_<*> An error code indicating a failure by the somponent
		 *                  responsible for HTTP communication.
		 */

		public const UInt32 AM_ERROR_HTTP_RANGE_UPPER = 0xFE7F; //!<0xFE7F - 0xFE00 is reserved
		public const UInt32 AM_ERROR_HTTP_RANGE_LOWER = 0xFE00; //!<0xFE7F - 0xFE00 is reserved
		public const UInt32 AM_ERROR_HTTP_REQUEST_FAILED = 0xFE7F; //!<The HTTP module could not fulfill the HTTP request
		public const String AM_ERROR_HTTP_REQUEST_FAILED_DESCRIPTION = "The HTTP request failed.";

		public const UInt32 AM_ERROR_HTTP_SERVER_CERTIFICATE_NOT_TRUSTED = 0xFE7E; //!<The HTTP module could not establish an SSL/TLS connection because the server certificate was not trusted
		public const String AM_ERROR_HTTP_SERVER_CERTIFICATE_NOT_TRUSTED_DESCRIPTION = "An SSL connection to the server couldn't be established because the server's certificate was not trusted.";
		
		public const UInt32 AM_ERROR_HTTP_TIMEOUT = 0xFE7D; //!<The HTTP request timed out
		public const String AM_ERROR_HTTP_TIMEOUT_DESCRIPTION = "The HTTP request timed out.";

		public const UInt32 AM_ERROR_HTTP_CANNOT_CONNECT = 0xFE7C; //!<The HTTP module could not connect to the server (network or firewall issue)
		public const String AM_ERROR_HTTP_CANNOT_CONNECT_DESCRIPTION = "Couldn't connect to the requested server.";
		
		public const UInt32 AM_ERROR_HTTP_NAME_NOT_RESOLVED = 0xFE7B; //!<The server hostname could not be resolved
		public const String AM_ERROR_HTTP_NAME_NOT_RESOLVED_DESCRIPTION = "The server hostname couldn't be resolved.";

		/// <summary>
		///	Certificates may be sent from a proxy server instead of the destination server, this error should occur
		///	when this happens.
		/// </summary>
		public const UInt32 AM_ERROR_HTTPS_MISSING_SERVER_CERTIFICATE = 0xFE7A;//!<HTTPS either has an invalid server certificate, or no certificate. This can occur if the destination is an HTTP server.
		public const String AM_ERROR_HTTPS_MISSING_SERVER_CERTIFICATE_DESCRIPTION = "The server certificate appears to be missing on an HTTPS response. This may be a connection problem between a proxy and destination server.";

        /**
         * Convenience macros for inspecting SDK error codes. 
         */
        public static Boolean AM_SUCCEEDED(UInt32 amResult) { return (amResult == AM_OK); } //!< Has the SDK call succeeded?
        public static Boolean AM_FAILED(UInt32 amResult)    { return (amResult != AM_OK); } //!< Determines if the SDK returns an error, \see AM_CreateConnection, AM_CancelAllCalls, AM_Authenticate, AM_ClearState and AM_GetLogonStatus
    }
}
