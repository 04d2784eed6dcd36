/*
 * Wraps one native sign-in connection handle and routes every operation through it. The
 * constructor pins a GCHandle to itself and registers a static callback, so that status events
 * from the native side can find this object and raise OnStatusChanged. Every public method except
 * Dispose first checks that the handle is non-zero. It then converts managed arguments to
 * unmanaged memory, calls the SDK, copies any returned strings or structures into managed objects,
 * and hands native buffers back to the SDK's free functions. Dispose destroys the native
 * connection and frees the GCHandle; after that, every method throws ConnectionException with
 * Aborted.
 */
using System;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{

  /// <summary>
  /// This class represents a connection to the AuthManager SDK. Use this class to create a connection to the AuthManager SDK and then
  /// use the connection to manipulate the authentication manager SDK.
  ///
  /// For Example:
  /// using (Connection c1 = ConnectionManager.CreateConnection()
  /// {
  ///     using (RequestContext r1 = c1.CreateRequestContext())
  ///     {
  ///     }
  /// }
  /// </summary>
  ///
  [SuppressMessage("Microsoft.Usage", "CA1816:CallGCSuppressFinalizeCorrectly")]
  public class Connection : IDisposable
  {
    #region Native methods

    /// <summary>
    /// Mirrors a native certificate context in sequential layout, so field order and types must
    /// match the native side exactly. GetServerCertificate reads only certificateStoreIntPtr from
    /// it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CertificateContextStruct
    {
      public UInt32 certificateEncodingType;
      public IntPtr certificateEncodedIntPtr;
      public UInt32 certificateEncoded;
      public IntPtr certificateInfoIntPtr;
      public IntPtr certificateStoreIntPtr;
    }

    /// <summary>
    /// Unmanaged form of GatewayInfo, with both strings held as pointers to UTF-16 memory. The
    /// field order here (friendlyName, logonPointURL, edition, authenticationType, rewriteRule)
    /// defines the native layout. It is not the order in which the callers assign the fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct GatewayInfoStruct
    {
      public IntPtr friendlyName;
      public IntPtr logonPointURL;
      public UInt32 edition;
      public UInt32 authenticationType;
      public UInt32 rewriteRule;
    }

    /// <summary>
    /// Read from the pointer that DetermineServerType returns. A zero gatewayInfoIntPtr means no
    /// gateway data was reported.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServerInfoStruct
    {
      public UInt32 serverType;
      public IntPtr gatewayInfoIntPtr;
    }

    #endregion

    /// <summary>
    /// Native connection handle. Zero means it was never created or has been disposed, and
    /// ThrowOnDisposed treats zero as its only disposed marker.
    /// </summary>
    private UInt32 _connectionHandle;

    /// <summary>
    /// Normal, unpinned handle to this instance. Its IntPtr is the callback context, from which the
    /// static callback recovers the Connection. While it is allocated it keeps this object
    /// reachable, so the object can only be collected after Dispose (or a failed construction) frees it.
    /// </summary>
    private GCHandle _gcHandle;

    /// <summary>
    /// Holds the callback delegate for the connection's lifetime. The native side keeps only the
    /// function pointer marshalled from it, and the garbage collector does not see that pointer, so
    /// this field is what keeps the delegate alive.
    /// </summary>
    private ObrotroAuthManagerSDK.StatusChangeCallback _scb;

    #region External Methods


    /// <summary>
    /// Creates a connection to the auth manager runtime. This must be done before creating a request context.
    /// </summary>
    /// <param name="clientName">
    /// The name of the client that is using the connection to the auth manager runtime.
    /// </param>
    public Connection(string clientName)
    {
      /* "" is a valid clientName. The native method will return a
       * "client name" if "" is specified */
      if (clientName == null)
      {
        clientName = "";
      }
      _connectionHandle = 0;
      // Allocated before the native call because its IntPtr is handed to CreateConnection as the
      // context passed back on every status callback.
      _gcHandle = GCHandle.Alloc(this);

      // The delegate is created once and stored before it is marshalled, so the same instance that
      // native code calls is the one held by _scb.
      _scb = ConnectionStatusChangeCallback;
      // The native side writes the new handle through the out parameter. The returned code goes to
      // ThrowOnFailure before the constructor can complete; on failure the GCHandle is freed first,
      // since no caller gets an object to dispose.
      uint result = ObrotroAuthManagerSDK.ObrotroAuthManager_CreateConnection(clientName, _scb, GCHandle.ToIntPtr(_gcHandle), out _connectionHandle);
      if (result != AMErrors.AM_OK)
      {
        _gcHandle.Free();
      }
      AuthManagerException.ThrowOnFailure(result);
    }


    /// <summary>
    /// Destroys the Obrotro Auth Manager Connection
    /// </summary>
    ~Connection()
    {
      // The finalizer relies on the IsAllocated guard in Dispose, so running after an explicit
      // Dispose does nothing.
      Dispose();
    }

    /// <summary>
    /// Disposes of the Obrotro auth manager connection
    /// </summary>
    public void Dispose()
    {
      // Makes Dispose idempotent. The first call destroys the native connection and frees the
      // handle; later calls, including the one from the finalizer, find the handle unallocated and
      // return.
      if (_gcHandle.IsAllocated)
      {
        // The return code is deliberately not checked, so that Dispose cannot throw from this
        // call.
        ObrotroAuthManagerSDK.ObrotroAuthManager_DestroyConnection(_connectionHandle);

        // Zeroed straight after destroy, so ThrowOnDisposed makes every later method call throw
        // Aborted instead of passing a stale handle.
        _connectionHandle = 0;
        try
        {
          _gcHandle.Free();
        }
        // This should not throw an exception anyway, but if it does, there's nothing we can do.
        // Dispose() must not throw.
        // ReSharper disable EmptyGeneralCatchClause
        catch
        {
        }
        // ReSharper restore EmptyGeneralCatchClause
      }
    }

    /// <summary>
    /// Static, so the marshalled delegate has no instance target; the Connection is recovered from
    /// callbackContext instead. The handle argument is ignored, and windowHandle arrives as an int
    /// and is widened into an IntPtr. A zero context, or a target that is not a Connection, ends
    /// the call silently.
    /// </summary>
    private static void ConnectionStatusChangeCallback(UInt32 handle, IntPtr callbackContext, UInt32 currentStatus, int windowHandle)
    {
      if ( callbackContext == IntPtr.Zero)
      {
        return;
      }

      // FromIntPtr is only valid for a value produced by ToIntPtr on a handle that is still
      // allocated, which is _gcHandle until Dispose frees it.
      GCHandle gch = GCHandle.FromIntPtr(callbackContext);
      Connection connection = gch.Target as Connection;
      if (connection == null)
      {
        return;
      }
      // Copying the event to a local first means a subscriber removed between the null check and
      // the call cannot cause a null invocation.
      var handler = connection.OnStatusChanged;
      if (handler != null)
      {
        // For example, a currentStatus of 2 is mapped by WindowStatusConverter to Hidden and
        // raised with this connection as the sender.
        handler(connection, new UIStatusEventArgs(WindowStatusConverter.Convert(currentStatus), new IntPtr(windowHandle)));
      }
    }

    /// <summary>
    /// Raised only from ConnectionStatusChangeCallback, with the Connection as sender; subscribers
    /// added later see only later events.
    /// </summary>
    public event UIStatusChangeDelegate OnStatusChanged;


    /// <summary>
    /// This method creates the request context which is used by the AuthManager SDK for storing information about a
    /// resource access request
    /// </summary>
    /// <param name="url">
    /// The URL for which authentication is to be performed and headers are generated
    /// </param>
    /// <param name="authenticationFlags">
    /// Flags values specifying the behaviour observed for this call 
    /// </param>
    /// <exception cref="ConnectionException">Thrown when request context cannot be created.</exception>
    /// <returns>The request context object that the method created.</returns>
    public RequestContext CreateRequestContext(String url, AuthenticationFlags authenticationFlags)
    {
      // Throws Aborted when the connection handle is zero, before any argument is checked.
      ThrowOnDisposed();

      // Only null is rejected here; an empty URL is passed on to the SDK unchanged.
      if ( url == null )
      {
        throw new ConnectionException(ConnectionResult.BadParameter);
      }

      UInt32 requestContextHandle = 0;
      AuthManagerException.ThrowOnFailure(
        ObrotroAuthManagerSDK.ObrotroAuthManager_CreateRequestContext(
          _connectionHandle, url, (UInt32)authenticationFlags, out requestContextHandle));

      // The new RequestContext stores only the native handle and keeps no reference back to this
      // connection.
      return new RequestContext(requestContextHandle);
    }

    /// <summary>
    /// Converts a GatewayInfo into a temporary unmanaged GatewayInfoStruct, creates the VPN context
    /// with it, and wraps the returned handle. A null FriendlyName is sent as an empty string,
    /// while LogonPointUrl must be set.
    /// </summary>
    public VpnAuthContext CreateVpnAuthContext(GatewayInfo gatewayInfo, AuthenticationFlags authenticationFlags)
    {
      ThrowOnDisposed();

      if ( gatewayInfo == null )
      {
        throw new ConnectionException(ConnectionResult.BadParameter);
      }

      if ( gatewayInfo.LogonPointUrl == null )
      {
        throw new ConnectionException(ConnectionResult.BadParameter);
      }

      GatewayInfoStruct gatewayInfoStruct = new GatewayInfoStruct();
      gatewayInfoStruct.friendlyName = Marshal.StringToHGlobalUni(gatewayInfo.FriendlyName ?? "");
      gatewayInfoStruct.logonPointURL = Marshal.StringToHGlobalUni(gatewayInfo.LogonPointUrl);
      gatewayInfoStruct.authenticationType = (uint)gatewayInfo.AuthenticationType;
      gatewayInfoStruct.edition = (uint)gatewayInfo.Edition;
      // GatewayInfo has no rewrite rule, so this field is always sent as 0.
      gatewayInfoStruct.rewriteRule = AMGatewayConstants.AM_GATEWAY_REWRITE_RULE_NONE;

      // SizeOf returns the unmanaged size. On 64-bit that is two 8-byte pointers plus three 4-byte
      // integers, 28 bytes, padded to 32 for 8-byte alignment; on 32-bit it is five 4-byte fields,
      // 20 bytes.
      int structSize = Marshal.SizeOf(gatewayInfoStruct);
      IntPtr gatewayInfoStructPtr = Marshal.AllocHGlobal(structSize);
      // fDeleteOld is false because the block was just allocated and holds no earlier structure
      // whose fields could be released.
      Marshal.StructureToPtr(gatewayInfoStruct, gatewayInfoStructPtr, false);

      UInt32 vpnAuthContextHandle = 0;
      // The result is kept in ret rather than checked at once, so the three frees below always run
      // before any exception.
      UInt32 ret = ObrotroAuthManagerSDK.ObrotroAuthManager_CreateVpnAuthContext(
        _connectionHandle, gatewayInfoStructPtr, (UInt32)authenticationFlags, out vpnAuthContextHandle);

      // StructureToPtr copied only the pointer values into the block, so each string block must be
      // freed on its own as well as the struct block.
      Marshal.FreeHGlobal(gatewayInfoStruct.friendlyName);
      Marshal.FreeHGlobal(gatewayInfoStruct.logonPointURL);
      Marshal.FreeHGlobal(gatewayInfoStructPtr);

      AuthManagerException.ThrowOnFailure(ret);

      // Built only after the check, so a failing call never yields a context object.
      return new VpnAuthContext(vpnAuthContextHandle);
    }

    /// <summary>
    /// This is the required method which clears all the credentials stored for the URLs
    /// </summary>
    public void ClearAllCredentials()
    {
      ThrowOnDisposed();

      // Clears credentials for the whole connection rather than for one URL.
      AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_ClearAllCredentials(_connectionHandle));

    }

    /// <summary>
    /// CancelAllCalls cancels all the requests which the loginmanager has made to the 
    /// metadataprovider.
    /// </summary>
    public void CancelAllCalls()
    {
      ThrowOnDisposed();

      AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_CancelAllCalls(_connectionHandle));
    }

    /// <summary>
    /// LogOff triggers the deletion of the secure cookie. After calling LogOff, if user access the
    /// same endpoints the user will be prompted for username/password
    /// </summary>
    public void LogOff()
    {
      ThrowOnDisposed();


      AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_LogOff(_connectionHandle));
    }

    /// <summary>
    /// LogOff triggers the deletion of the secure cookie from the VPN gateway.
    /// </summary>
    public void LogOffGateway(GatewayInfo gatewayInfo)
    {
      ThrowOnDisposed();

      if (gatewayInfo == null)
      {
        throw new ConnectionException(ConnectionResult.BadParameter);
      }

      if (gatewayInfo.LogonPointUrl == null)
      {
        throw new ConnectionException(ConnectionResult.BadParameter);
      }

      // Same marshalling as in CreateVpnAuthContext and RetrieveGatewayDiscoveryData; any change
      // to GatewayInfoStruct must be made in all three places.
      GatewayInfoStruct gatewayInfoStruct = new GatewayInfoStruct();
      gatewayInfoStruct.friendlyName = Marshal.StringToHGlobalUni(gatewayInfo.FriendlyName ?? "");
      gatewayInfoStruct.logonPointURL = Marshal.StringToHGlobalUni(gatewayInfo.LogonPointUrl);
      gatewayInfoStruct.authenticationType = (uint)gatewayInfo.AuthenticationType;
      gatewayInfoStruct.edition = (uint)gatewayInfo.Edition;
      gatewayInfoStruct.rewriteRule = AMGatewayConstants.AM_GATEWAY_REWRITE_RULE_NONE;

      int structSize = Marshal.SizeOf(gatewayInfoStruct);
      IntPtr gatewayInfoStructPtr = Marshal.AllocHGlobal(structSize);
      Marshal.StructureToPtr(gatewayInfoStruct, gatewayInfoStructPtr, false);

      // The result is checked only after the frees, so unmanaged memory is released even when the
      // log-off fails.
      UInt32 ret = ObrotroAuthManagerSDK.ObrotroAuthManager_LogOffGateway(_connectionHandle, gatewayInfoStructPtr);

      Marshal.FreeHGlobal(gatewayInfoStruct.friendlyName);
      Marshal.FreeHGlobal(gatewayInfoStruct.logonPointURL);
      Marshal.FreeHGlobal(gatewayInfoStructPtr);

      AuthManagerException.ThrowOnFailure(ret);
    }

    public void LogOffAuthService(String tokenServiceUrl)
    {
      ThrowOnDisposed();

      // Only null is rejected; the URL is otherwise passed as given.
      if ( tokenServiceUrl == null )
      {
        throw new ConnectionException(ConnectionResult.BadParameter);
      }

      AuthManagerException.ThrowOnFailure(
        ObrotroAuthManagerSDK.ObrotroAuthManager_LogOffAuthService(_connectionHandle, tokenServiceUrl));
    }


    /// <summary>
    /// Check the logon status of the specified URL.
    /// </summary>
    /// <param name="tokenServiceUrl">The URL for which the logon status is to be checked.</param>
    /// <returns>Current status of the specified URL.</returns>
    public LogonStatus GetLogonStatus(String tokenServiceUrl)
    {
      ThrowOnDisposed();

      if (tokenServiceUrl == null)
      {
        throw new ConnectionException(ConnectionResult.BadParameter);
      }

      UInt32 logonStatus;
      AuthManagerException.ThrowOnFailure(
        ObrotroAuthManagerSDK.ObrotroAuthManager_GetLogonStatus(_connectionHandle, tokenServiceUrl, out logonStatus));

      // The raw code is cast directly, so a value with no LogonStatus member comes back as an
      // unnamed enum value rather than Unknown.
      return (LogonStatus)logonStatus;
    }


    /// <summary>
    /// This method is used by a client to provide authenticated out-of-band A-Channel connectivity. On receiving a link to the resource, the
    /// browser sends the similar HTTP requests as a trickle channel request. When the authentication manager receives HTTP request, it will
    /// need to go through all registered Authentication Agents and call their relevant 'DoAuthenticationforAChannel' method which will try
    /// to authenticate the user and return the trampoline url.
    /// </summary>
    /// <param name="serviceUrl">
    /// service url of the URL for which a trampoline URL is required
    /// </param>
    /// <param name="authenticationFlags">
    /// Flags values specifying the behaviour observed for this call 
    /// </param>
    /// <param name="optionalReferenceUrl">
    /// If the client needs the authentication manager runtime to do a host name comparison to protect itself from a spoof attack
    /// or wants the authentication manager runtime to find the most appropriate auth agent for the client, it can pass a URL
    /// (which typically will be a part of a service URL and can actually be the service URL on which it wants to perform the 
    /// operation) to the authentication manager runtime as an optional reference URL.
    ///
    /// This optional reference URL if not null will be used to look up the client cookie for. If null, the serviceURL will be used 
    /// for looking up the client cookie.
    /// </param>
    /// <param name="outTrampolineUrl">
    /// If the authentication is successful, it returns a trampoline url which the client will need to give to an unauthenticated browser
    /// in order to help it authenticate and do the out-of-band A-Channel connectivity.
    /// </param>
    /// <returns>
    /// Returns the result of the authentication activity. If the authentication was successful with a valid token from the auth manager runtime,
    /// this paramter will return AUTHENTICATED.
    /// </returns>
    public AuthenticationResult GenerateTrampolineUrl(String serviceUrl, AuthenticationFlags authenticationFlags, String optionalReferenceUrl, ref String outTrampolineUrl)
    {
      // outTrampolineUrl is assigned only after the call succeeds, so on an exception the caller's
      // variable keeps its previous value. optionalReferenceUrl is passed through unchecked and
      // may be null.
      ThrowOnDisposed();

      if ( serviceUrl == null )
      {
        throw new ConnectionException(ConnectionResult.BadParameter);
      }

      UInt32 authenticationResult = 0;
      IntPtr outTrampolineUrlIntPtr = IntPtr.Zero;
      AuthManagerException.ThrowOnFailure(
          ObrotroAuthManagerSDK.ObrotroAuthManager_GenerateTrampolineUrl(
            _connectionHandle, serviceUrl, (uint)authenticationFlags, optionalReferenceUrl, out outTrampolineUrlIntPtr, out authenticationResult));

      // interpret the unmanaged memory that the returned IntPtr points to
      outTrampolineUrl = Marshal.PtrToStringUni(outTrampolineUrlIntPtr);
      // PtrToStringUni returns null for a zero pointer, so a missing URL becomes an empty string
      // here.
      outTrampolineUrl = outTrampolineUrl ?? "";

      // Freed only after the managed copy exists. It is called with whatever pointer came back,
      // including zero.
      ObrotroAuthManagerSDK.ObrotroAuthManager_FreeString(outTrampolineUrlIntPtr);

      // Cast directly, with no mapping of unrecognised codes.
      return (AuthenticationResult)authenticationResult;
    }



    /// <summary>
    /// Returns the obrotro authmanager runtime version
    /// </summary>
    /// <returns></returns>
    public String GetVersion()
    {
      // Reads the version string from the SDK, copies it and returns the buffer to FreeString.
      ThrowOnDisposed();

      IntPtr versionIntPtr = IntPtr.Zero;
      AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_GetVersion(_connectionHandle, out versionIntPtr));

      // interpret the unmanaged memory that the returned IntPtr points to
      String version = Marshal.PtrToStringUni(versionIntPtr);

      // free the unmanaged memory being used
      ObrotroAuthManagerSDK.ObrotroAuthManager_FreeString(versionIntPtr);

      // Unlike the trampoline and discovery strings, a zero pointer yields null here, not an empty
      // string.
      return version;
    }

    /// <summary>
    /// Passes the window handle straight to the SDK for this connection.
    /// </summary>
    public void SetClientWindow(IntPtr windowHandle)
    {
      ThrowOnDisposed();
      AuthManagerException.ThrowOnFailure(
          ObrotroAuthManagerSDK.ObrotroAuthManager_SetClientWindow(_connectionHandle, windowHandle));
    }

    /// <summary>
    /// Copies the native server-info structure, and the gateway structure it may point to, into
    /// managed objects. It returns null when either structure is unreadable or the outer pointer is
    /// zero.
    /// </summary>
    private ServerInfo ConvertToServerInfo(IntPtr serverInfoIntPtr)
    {
      if ( serverInfoIntPtr == IntPtr.Zero )
      {
        return null;
      }

      ServerInfoStruct serverInfoStruct;
      try
      {
        serverInfoStruct = (ServerInfoStruct)Marshal.PtrToStructure(serverInfoIntPtr, typeof(ServerInfoStruct));
      }
      // If the structure is not readable, 
      // it will throw an exception not categorized in dot net framework. 
      // Therefore, we will need to catch all exception here.
      // ReSharper disable EmptyGeneralCatchClause
      catch
      {
        return null;
      }
      // ReSharper restore EmptyGeneralCatchClause

      var serverInfo = new ServerInfo { ServerType = (ServerType)serverInfoStruct.serverType, GatewayInfo = null };

      IntPtr gatewayInfoIntPtr = serverInfoStruct.gatewayInfoIntPtr;
      if ( gatewayInfoIntPtr == IntPtr.Zero )
      {
        // No gateway pointer is not an error; the result simply has a null GatewayInfo.
        return serverInfo;
      }

      GatewayInfoStruct gatewayInfoStruct;
      try
      {
        gatewayInfoStruct = (GatewayInfoStruct)Marshal.PtrToStructure(gatewayInfoIntPtr, typeof(GatewayInfoStruct));
      }
        // If the structure is not readable, 
        // it will throw an exception not categorized in dot net framework. 
        // Therefore, we will need to catch all exception here.
        // ReSharper disable EmptyGeneralCatchClause
      catch
      {
        // An unreadable gateway structure discards the whole result, even though the server type
        // was read, so DetermineServerType throws Unexpected.
        return null;
      }
      // ReSharper restore EmptyGeneralCatchClause

      var gatewayInfo = new GatewayInfo()
        {
          FriendlyName = Marshal.PtrToStringUni(gatewayInfoStruct.friendlyName),
          LogonPointUrl = Marshal.PtrToStringUni(gatewayInfoStruct.logonPointURL),
          Edition = (GatewayEdition)gatewayInfoStruct.edition,
          AuthenticationType = (GatewayAuthType)gatewayInfoStruct.authenticationType
        };
      // Both string fields come from PtrToStringUni, so a zero pointer in the native structure
      // gives null.
      serverInfo.GatewayInfo = gatewayInfo;

      return serverInfo;
    }

    /// <summary>
    /// Returns a non-null ServerInfo or throws. A conversion that yields null is reported as
    /// Unexpected.
    /// </summary>
    public ServerInfo DetermineServerType(String serverUrl)
    {
      ThrowOnDisposed();

      if ( serverUrl == null )
      {
        throw new ConnectionException(ConnectionResult.BadParameter);
      }

      IntPtr serverInfoIntPtr = IntPtr.Zero;

      AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_DetermineServerType(_connectionHandle, serverUrl, out serverInfoIntPtr));

      ServerInfo serverInfo = ConvertToServerInfo(serverInfoIntPtr);
      if (serverInfo == null)
      {
		  throw new ConnectionException(ConnectionResult.Unexpected);
      }
      return serverInfo;
    }

    /// <summary>
    /// Marshals the gateway the same way as CreateVpnAuthContext, then returns the discovery data
    /// as a string and the authentication result as an enum.
    /// </summary>
    public AuthenticationResult RetrieveGatewayDiscoveryData(GatewayInfo gatewayInfo, AuthenticationFlags authenticationFlags, ref String outDiscoveryData)
    {
      ThrowOnDisposed();

      if (gatewayInfo == null)
      {
        throw new ConnectionException(ConnectionResult.BadParameter);
      }

      if (gatewayInfo.LogonPointUrl == null)
      {
        throw new ConnectionException(ConnectionResult.BadParameter);
      }

      GatewayInfoStruct gatewayInfoStruct = new GatewayInfoStruct();
      gatewayInfoStruct.friendlyName = Marshal.StringToHGlobalUni(gatewayInfo.FriendlyName ?? "");
      gatewayInfoStruct.logonPointURL = Marshal.StringToHGlobalUni(gatewayInfo.LogonPointUrl);
      gatewayInfoStruct.authenticationType = (uint)gatewayInfo.AuthenticationType;
      gatewayInfoStruct.edition = (uint)gatewayInfo.Edition;
      gatewayInfoStruct.rewriteRule = AMGatewayConstants.AM_GATEWAY_REWRITE_RULE_NONE;

      int structSize = Marshal.SizeOf(gatewayInfoStruct);
      IntPtr gatewayInfoStructPtr = Marshal.AllocHGlobal(structSize);
      Marshal.StructureToPtr(gatewayInfoStruct, gatewayInfoStructPtr, false);

      UInt32 authenticationResult = 0;
      IntPtr outDiscoveryDataIntPtr = IntPtr.Zero;
      UInt32 ret = ObrotroAuthManagerSDK.ObrotroAuthManager_RetrieveGatewayDiscoveryData(_connectionHandle, gatewayInfoStructPtr, (uint)authenticationFlags, out outDiscoveryDataIntPtr, out authenticationResult);

      Marshal.FreeHGlobal(gatewayInfoStruct.friendlyName);
      Marshal.FreeHGlobal(gatewayInfoStruct.logonPointURL);
      Marshal.FreeHGlobal(gatewayInfoStructPtr);

      // Checked after the frees, so outDiscoveryData is left untouched when the call fails.
      AuthManagerException.ThrowOnFailure(ret);

      // interpret the unmanaged memory that the returned IntPtr points to
      outDiscoveryData = Marshal.PtrToStringUni(outDiscoveryDataIntPtr);
      // A zero data pointer gives an empty string, not null.
      outDiscoveryData = outDiscoveryData ?? "";

      ObrotroAuthManagerSDK.ObrotroAuthManager_FreeString(outDiscoveryDataIntPtr);

      return (AuthenticationResult)authenticationResult;
    }

    /// <summary>
    /// Has three outcomes: a certificate and its store, both outputs null when the SDK returns no
    /// context, or an exception.
    /// </summary>
    public void GetServerCertificate(String serverUrl, out X509Certificate2 outCertificate, out X509Store outStore)
    {
      ThrowOnDisposed();

      if (serverUrl == null)
      {
        throw new ConnectionException(ConnectionResult.BadParameter);
      }

      IntPtr outCertificateContextIntPtr = IntPtr.Zero;
      uint trustFailureFlags = 0;

      uint result = ObrotroAuthManagerSDK.ObrotroAuthManager_GetServerCertificate(_connectionHandle, serverUrl, out outCertificateContextIntPtr, out trustFailureFlags);
      // This result is tested before ThrowOnFailure, so it surfaces as HttpsTrustException, with
      // trustFailureFlags as its flags, instead of the generic exception.
      if (result == AMErrors.AM_ERROR_HTTP_SERVER_CERTIFICATE_NOT_TRUSTED)
      {
        // function will return this error code with the value of AM_HTTPS_UNTRUSTED stored in
        // 'trustFailureFlags' out-param if SSL certificate for server is untrusted
        String resultDescription = Marshal.PtrToStringUni(ObrotroAuthManagerSDK.ObrotroAuthManager_GetAMResultDescription(result));
        throw new HttpsTrustException(result, resultDescription, trustFailureFlags);
      }

      AuthManagerException.ThrowOnFailure(result);

      // Success with a zero context pointer means both outputs are null, and callers must check
      // them.
      if ( outCertificateContextIntPtr == IntPtr.Zero )
      {
        outCertificate = null;
        outStore = null;
        return;
      }

      CertificateContextStruct outCertificateContext;
      try
      {
        // The structure is read only for its store pointer; the certificate itself is built from
        // the context pointer.
        outCertificateContext = (CertificateContextStruct)Marshal.PtrToStructure(outCertificateContextIntPtr, typeof(CertificateContextStruct));
      }
      // If the structure is not readable, it will throw an exception not categorized in the 
      // dot net framework documentation.
      // Therefore, we will need to catch all exceptions here.
      // ReSharper disable EmptyGeneralCatchClause          
      catch
      {
        throw new ConnectionException(ConnectionResult.Unexpected);
      }
      // ReSharper restore EmptyGeneralCatchClause

      outCertificate = new X509Certificate2(outCertificateContextIntPtr);
      // The store is taken from the store pointer inside the context structure read above.
      outStore = new System.Security.Cryptography.X509Certificates.X509Store(outCertificateContext.certificateStoreIntPtr);
      // Called only after both managed objects have been built from the native context.
      ObrotroAuthManagerSDK.ObrotroAuthManager_FreeCertificate(outCertificateContextIntPtr);
    }

    /// <summary>
    /// This method is used to create an Auth Manager HTTP request. These objects are used by the Auth Manager SDK to construct HTTP requests
    /// that are then handed out to a client to be executed by the client's choice of HTTP library. These returned authmanager http request
    /// objects may be used by clients to help the auth manager SDK with the SDK's responsibility of negotiating with a server and helping
    /// a protected service authenticate itself to the server using the AuthWeb SDK.
    /// </summary>
    /// <returns>
    /// An IAMHttpRequest object that can be used by the client to perform HTTP operations.
    /// </returns>
    public IAMHttpRequest CreateAMHttpRequest()
    {
      // Wraps the new native HTTP request handle in an AMHttpRequest, exposed only through
      // IAMHttpRequest.
      ThrowOnDisposed();

      UInt32 amHttpRequestHandle = 0;
      AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_CreateAMHttpRequest(_connectionHandle, out amHttpRequestHandle));

      return new AMHttpRequest(amHttpRequestHandle);
    }

    /// <summary>
    /// Returns whatever value the SDK writes; the number is not interpreted here.
    /// </summary>
    public UInt32 GetAuthEpoch()
    {
      ThrowOnDisposed();

      UInt32 authEpoch = 0;
      AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_GetAuthEpoch(_connectionHandle, out authEpoch));

      return authEpoch;
    }

    /// <summary>
    /// A zero handle means Dispose has run or the handle was never set. Every public instance
    /// method calls this first and throws Aborted.
    /// </summary>
    private void ThrowOnDisposed()
    {
      if ( _connectionHandle == 0 )
      {
        throw new ConnectionException(ConnectionResult.Aborted);
      }
    }

    #endregion
  }
}
