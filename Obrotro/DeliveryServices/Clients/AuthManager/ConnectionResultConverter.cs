/*
 * Builds once, in the static constructor, a table from each ConnectionResult's integer code to the
 * value, then maps codes through it. Unknown codes become Unexpected.
 */
namespace Obrotro.DeliveryServices.Clients.AuthManager
{
  using System;
  using System.Collections.Generic;

  internal class ConnectionResultConverter
  {
    private static Dictionary<int, ConnectionResult> _lookupTable;
    static ConnectionResultConverter()
    {
      _lookupTable = new Dictionary<int, ConnectionResult>();
      Array connectionResults = Enum.GetValues(typeof(ConnectionResult));
      for (int i = 0; i < connectionResults.Length; i++)
      {
        ConnectionResult ret = (ConnectionResult)connectionResults.GetValue(i);
        // Going through uint and then int gives the same keys as the unchecked casts in
        // ConnectionException. Add throws on a repeated key, so two members with one value would
        // make type initialisation fail.
        _lookupTable.Add((int)(uint)ret, ret);
      }
    }
    public static ConnectionResult Convert(int errorCode)
    {
      ConnectionResult ret = ConnectionResult.Unexpected;
      if (_lookupTable.ContainsKey(errorCode))
      {
        ret = _lookupTable[errorCode];
      }
      return ret;
    }
  }
}
