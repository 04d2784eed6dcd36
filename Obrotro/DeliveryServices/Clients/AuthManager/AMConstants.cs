using System;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
    /// <summary>
    /// Values from C-SDK's AMConstants.h
    /// </summary>
    public class AMConstants
    {
        public const UInt32 AUTHENTICATION_FLAGS_NONE = 0x0; //!< No flags.
        public const UInt32 AUTHENTICATION_FLAGS_ALLOW_INTERACTIVE = 0x1; //!< Prompts may be shown to the user to help complete authentication.
        public const UInt32 AUTHENTICATION_FLAGS_ALLOW_LOGON = 0x2; //!< Allow authentication to a configured Authentication Service. This is typically used to provide Single Sign On (SSON) functionality.
        public const UInt32 AUTHENTICATION_FLAGS_SECURE_BROWSE = 0x4; //!< Client has indicated its browser understands the named header to enable browser instances to use SSON with the client's cached gateway session key. The server should remove these cookies when sending the final gateway response.
        public const UInt32 AUTHENTICATION_FLAGS_PNA_SSON_USER_PASSWORD = 0x8; //!< Client has provided a request body that contains an entity Id Token in JSON format as defined by the PNA SSON provider and the client, Gateway and StoreFront all support the ability to share SAML tokens.

        public const UInt32 AUTHENTICATION_UI_STATUS_NONE = 0x0;
        public const UInt32 AUTHENTICATION_UI_STATUS_SHOWN = 0x01;
        public const UInt32 AUTHENTICATION_UI_STATUS_HIDDEN = 0x02;

        public const UInt32 AM_SERVER_TYPE_UNKNOWN = 0x0; //!< The type of server requiring authentication is unknown.
        public const UInt32 AM_SERVER_TYPE_STOREFRONT = 0x1; //!< The server being authenticated against is StoreFront services (either directly or via a gateway).
        public const UInt32 AM_SERVER_TYPE_GATEWAY = 0x2; //!< The server being authenticated against is Gateway services.

        /// <summary>
        /// These values indicate the answer to the question, "Has this client got a valid session with the gateway?"
        /// </summary>
        public const UInt32 AM_LOGON_STATUS_LOGGED_OFF = 0x0; //!< The client is not currently logged on to the gateway.
        public const UInt32 AM_LOGON_STATUS_LOGGED_ON = 0x1; //!< The client is currently logged on to the gateway with valid authentication and session cookies that can be used, if appropriate to an impending request.
        public const UInt32 AM_LOGON_STATUS_LOGGED_ON_ROUTE_UNDECIDED = 0x2; //!< The deprecated AM_LOGON_STATUS_LOGGED_ON_ROUTE_UNDECIDED is mapped to AM_LOGON_STATUS_LOGGED_ON as of version 11.2.
        public const UInt32 AM_LOGON_STATUS_LOGGED_ON_WITHOUT_ROUTE = 0x3;//!< The client is currently logged on to the gateway but without valid routing cookies. For example, the client has launched and received icons but there are no active application connections.

        public const string USER_REPLACE_TOKEN = "<_%USER%_>"; //!< token in the json request body when using PNA SSON user/password authentication that needs to be replaced with the user name.
        public const string DOMAIN_REPLACE_TOKEN = "<_%DOMAIN%_>"; //!< token in the json request body when using PNA SSON user/password authentication that needs to be replaced with the domain name.
        public const string PASS_REPLACE_TOKEN = "<_%PASS%_>"; //!< token in the json request body when using PNA SSON user/password authentication that needs to be replaced with the password.
    }
}
