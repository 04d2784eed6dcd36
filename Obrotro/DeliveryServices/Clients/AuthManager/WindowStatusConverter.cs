/*
 * Maps the native window-status number to WindowStatus for the connection callback. Only 1 (Shown)
 * and 2 (Hidden) are recognised; every other code is Unknown.
 */
namespace Obrotro.DeliveryServices.Clients.AuthManager
{
  using System;

  internal class WindowStatusConverter
  {
    public static WindowStatus Convert(UInt32 status)
    {
      switch (status)
      {
        case 1:
          return WindowStatus.Shown;
        case 2:
          return WindowStatus.Hidden;
        default:
          return WindowStatus.Unknown;
      }
    }
  }
}
