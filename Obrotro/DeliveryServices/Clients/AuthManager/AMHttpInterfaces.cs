/*
 * Holds numeric HTTP failure reasons and two exception types for HTTP results. HttpsTrustException
 * also carries trust failure reasons, stored by casting a raw flags word to
 * HttpsTrustFailureReasons.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
  [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")] 
  public class HttpConstants
  {
    public const uint AM_HTTP_FAILURE_REASON_NONE = 0; ///< No reason for the failure is available
    public const uint AM_HTTP_FAILURE_REASON_OTHER = 1; ///< Some other non-deterministic reason causes the failure
    public const uint AM_HTTP_FAILURE_REASON_INVALID_SERVER_CERTIFICATE = 2;    ///< A failure caused by invalid server certificate.
    public const uint AM_HTTP_FAILURE_REASON_SERVER_UNREACHABLE = 3;    /// A failure caused by unreachable server e.g. DNS failure, timed out, connection refused etc.
  }

  [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames")] 
  public class HttpException : AuthManagerException
  {
    public HttpException(AuthManagerResult amResult) : base(amResult)
    {

    }

    public HttpException(uint amResult, string message) : base(amResult, message)
    {

    }
  }

  public class HttpsTrustException : HttpException
  {
    private HttpsTrustFailureReasons _reasons;

    public HttpsTrustException(AuthManagerResult amResult, UInt32 trustFailureFlags) : base(amResult)
    {
      // The cast keeps every bit, including bits with no named flag.
      _reasons = (HttpsTrustFailureReasons)trustFailureFlags;
    }

    /// <summary>
    /// trustFailureFlags defaults to 0, so callers that omit it get no reasons set.
    /// GetServerCertificate passes the trust failure flags returned by the SDK here.
    /// </summary>
    public HttpsTrustException(UInt32 amResult, string message, UInt32 trustFailureFlags = 0) : base(amResult, message)
    {
      _reasons = (HttpsTrustFailureReasons)trustFailureFlags;
    }

    public HttpsTrustFailureReasons Reasons { get { return _reasons; } }
  }

}
