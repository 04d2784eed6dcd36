/*
 * Adds a ConnectionResult to AuthManagerException. Every constructor fixes it once in a read-only
 * field, mapping raw codes through ConnectionResultConverter, so codes without a matching member
 * become Unexpected.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
  [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")] 
  public class ConnectionException : AuthManagerException
  {
    private readonly ConnectionResult _result;

    internal ConnectionException(UInt32 errorCode ) : base(errorCode)
    {
      // The unchecked cast keeps the bit pattern, so 0xFFFFFFFF becomes -1 instead of overflowing,
      // which matches how the converter builds its keys.
      _result = ConnectionResultConverter.Convert(unchecked((int)errorCode));
    }

    internal ConnectionException(AuthManagerException ex) : base(ex)
    {
      _result = ConnectionResultConverter.Convert(Convert.ToInt32(ex.Result));
    }

    public ConnectionException(uint code, string message = null) : base(code, message)
    {
      _result = ConnectionResultConverter.Convert(unchecked((int)code));
    }

    public ConnectionException(ConnectionResult connectionResult, String message = null) : base(connectionResult, message)
    {
      _result = connectionResult;
    }

    public ConnectionResult ReasonForFailure { get { return _result; } }

  }
}
