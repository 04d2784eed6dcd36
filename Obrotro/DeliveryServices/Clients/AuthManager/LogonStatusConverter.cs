/*
 * Maps raw codes to LogonStatus through a table built once from the enum's values, with Unknown
 * for any code that is not defined. Connection.GetLogonStatus casts directly and does not use it.
 */
namespace Obrotro.DeliveryServices.Clients.AuthManager
{
  using System;
  using System.Collections.Generic;

  internal class LogonStatusConverter
  {
    private static Dictionary<int, LogonStatus> _lookupTable;
    static LogonStatusConverter()
    {
      _lookupTable = new Dictionary<int, LogonStatus>();
      Array logonStatuses = Enum.GetValues(typeof(LogonStatus));
      for (int i = 0; i < logonStatuses.Length; i++)
      {
        LogonStatus ret = (LogonStatus)logonStatuses.GetValue(i);
        // Add throws on a duplicate value, so two LogonStatus members sharing a number would make
        // type initialisation fail.
        _lookupTable.Add((int)ret, ret);
      }
    }
    public static LogonStatus Convert(int code)
    {
      LogonStatus ret = LogonStatus.Unknown;
      if (_lookupTable.ContainsKey(code))
      {
        ret = _lookupTable[code];
      }
      return ret;
    }
  }
}
