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
        case AMConstants.AUTHENTICATION_UI_STATUS_SHOWN:
          return WindowStatus.Shown;
        case AMConstants.AUTHENTICATION_UI_STATUS_HIDDEN:
          return WindowStatus.Hidden;
        default:
          return WindowStatus.Unknown;
      }
    }
  }
}
