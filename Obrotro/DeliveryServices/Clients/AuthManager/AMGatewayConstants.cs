using System;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
    /// <summary>
    /// Values from C-SDK's AMGatewayConstants.h
    /// </summary>
    public class AMGatewayConstants
    {
        /// <summary>
        /// These define the different editions of gateway products reported by the server
        /// </summary>
        public const UInt32 AM_GATEWAY_EDITION_STANDARD = 0; //!<Standard edition
        public const UInt32 AM_GATEWAY_EDITION_ADVANCED = 1; //!<Advanced edition
        public const UInt32 AM_GATEWAY_EDITION_ENTERPRISE = 2; //!<Enterprise edition
        public const UInt32 AM_GATEWAY_EDITION_NONE = 9; //!<Not deployed in a gateway role

        /// <summary>
        /// These define the possible types of authentication when authenticating against a gateway
        /// </summary>
        public const UInt32 AM_GATEWAY_AUTH_TYPE_RSA = 0x00; //!<RSA authentication required by the gateway
        public const UInt32 AM_GATEWAY_AUTH_TYPE_NONE = 0x01; //!<No authentication required by the gateway
        public const UInt32 AM_GATEWAY_AUTH_TYPE_DOMAIN = 0x02; //!<Domain authentication required by the gateway
        public const UInt32 AM_GATEWAY_AUTH_TYPE_DOMAIN_AND_RSA = 0x03; //!<Domain and RSA authentication required by the gateway
        public const UInt32 AM_GATEWAY_AUTH_TYPE_SMS = 0x04; //!<SMS (short message service) authentication required by the gateway
        public const UInt32 AM_GATEWAY_AUTH_TYPE_GATEWAY_KNOWS = 0x05; //!<The authentication type is not advertised by the gateway and should be learned once the connection is established

        /// <summary>
        /// These provide hints where the gateway was able to advertise this
        /// </summary>
        public const UInt32 AM_GATEWAY_REWRITE_RULE_NONE = 0x00;//!< The gateway does not support any additional content URL rewrites or cannot advertise this
        public const UInt32 AM_GATEWAY_REWRITE_RULE_SG_RW = 0x01;//!< The gateway supports the PNAgent server config rewrite that was added with NGS 7.2 (known as SG_RW)
        public const UInt32 AM_GATEWAY_REWRITE_RULE_FB_RW = 0x02;//!< NOT USED The gateway supports all Feature Blade config rewrites (inc any application icon rewrites)
        public const UInt32 AM_GATEWAY_REWRITE_RULE_ENTCVPN_RW = 0x03;//!< The gateway supports a 'content redirection' rewrite known as ENTCVPN_RW.
    }
}
