/*
 * Wraps a native VPN authentication context handle made by Connection.CreateVpnAuthContext.
 * GetAuthorizationInfo fetches a pointer to a native structure and reads it with PtrToStructure.
 * Its LPWStr fields are turned into managed strings and returned in a VpnAuthorizationInfo.
 * Dispose only zeroes the handle, after which every method throws Aborted.
 */
using System;
using System.Runtime.InteropServices;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
  /// <summary>
  /// This object represents a vpn authentication context. A vpn authentication context is used by the VPN authentication agent to login to a VPN gateway 
  /// server (StoreFront)
  /// </summary>
  public class VpnAuthContext : IDisposable
  {

    /// <summary>
    /// Sequential layout with LPWStr fields; the field order and string encoding must match the
    /// native structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct VpnAuthorizationInfoStruct
    {
      public UInt32 authenticationResult;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string authorization;
      [MarshalAs(UnmanagedType.LPWStr)]
      public string sessionLogonPointUrl;
    }

    #region External Methods

    private UInt32 _vpnAuthContextHandle;

    /// <summary>
    /// One Parameter Constructor
    /// VpnAuthContext is created with reference to VPN driven connection instead of
    /// the normal reverse proxy connection, which is much less complex
    /// </summary>
    public VpnAuthContext(UInt32 vpnAuthContextHandle)
    {
      // Not validated; a zero handle makes every call throw Aborted.
      _vpnAuthContextHandle = vpnAuthContextHandle;
    }

    /// <summary>
    /// Cleans up all the object related structures
    /// </summary>
    ~VpnAuthContext()
    {
      Dispose();
    }

    /// <summary>
    /// Cleans up all the object related structures
    /// </summary>
    public void Dispose()
    {
      // Only clears the handle; nothing is passed to the SDK.
      _vpnAuthContextHandle = 0;
    }

    public VpnAuthorizationInfo GetAuthorizationInfo()
    {
      ThrowOnDisposed();

      IntPtr vpnAuthorizationInfoStructPtr = IntPtr.Zero;
      AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_GetVpnAuthorizationInfo(_vpnAuthContextHandle, out vpnAuthorizationInfoStructPtr));
      // A successful call that returns no structure is treated as Unexpected rather than as empty
      // information.
      if ( vpnAuthorizationInfoStructPtr == IntPtr.Zero )
      {
        throw new ConnectionException(ConnectionResult.Unexpected);
      }

      VpnAuthorizationInfoStruct vpnAuthorizationInfoStruct;
      try
      {
        vpnAuthorizationInfoStruct = (VpnAuthorizationInfoStruct)System.Runtime.InteropServices.Marshal.PtrToStructure(vpnAuthorizationInfoStructPtr, typeof(VpnAuthorizationInfoStruct));
      }
        // If the structure is not readable, it will throw an exception not categorized in the 
        // dot net framework documentation.
        // Therefore, we will need to catch all exceptions here.
        // ReSharper disable EmptyGeneralCatchClause          
      catch
      {
        // Any failure to read the structure is reported as Unexpected.
        throw new ConnectionException(ConnectionResult.Unexpected);
      }
      // ReSharper restore EmptyGeneralCatchClause

      return (new VpnAuthorizationInfo
        {
          m_AuthenticationResult = (AuthenticationResult)vpnAuthorizationInfoStruct.authenticationResult,
          m_Authorization = vpnAuthorizationInfoStruct.authorization,
          m_SessionLogonPointUrl = vpnAuthorizationInfoStruct.sessionLogonPointUrl
        });
    }

    private void ThrowOnDisposed()
    {
      if ( _vpnAuthContextHandle == 0 )
      {
        throw new ConnectionException(ConnectionResult.Aborted);
      }
    }

    #endregion External Methods

  }
}
