/*
 * Immutable data for Connection.OnStatusChanged: the mapped window status and the native window
 * handle. Both are set by an internal constructor, so only this assembly creates instances.
 */
using System;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
  public class UIStatusEventArgs : EventArgs
  {
    private readonly WindowStatus _windowStatus;
    private readonly IntPtr _windowHandle;

    internal UIStatusEventArgs(WindowStatus status, IntPtr windowHandle)
    {
      _windowStatus = status;
      _windowHandle = windowHandle;
    }

    public WindowStatus Status
    {
      get
      {
        return _windowStatus;
      }
    }
    public IntPtr WindowHandle
    {
      get
      {
        return _windowHandle;
      }
    }

  }
}
