/*
 * Wraps a native request context handle made by Connection.CreateRequestContext. Prepare and
 * ReportHttpResponse send string lists as null-terminated arrays of pointers to unmanaged UTF-16
 * strings, pinned for the call and freed afterwards. GetHeaders reads a null-terminated pointer
 * array back from the SDK and returns it through FreeHeaders. Dispose only zeroes the handle,
 * after which every method throws Aborted.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
  /// <summary>
  /// This object represents a request context. A request context is used by the authentication agent to generate headers which should be added to HTTP
  /// requests for which authentication is being done
  /// </summary>
  public class RequestContext : IDisposable
  {

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    private struct ArrayOfStringsStruct
    {
      [MarshalAs(UnmanagedType.ByValArray, SizeConst=100)]
      public IntPtr[] arrayOfStrings;
    }

    #region External Methods

    /// <summary>
    /// Zero means disposed; ThrowOnDisposed checks only this field.
    /// </summary>
    private UInt32 _requestContextHandle;

    /// <summary>
    /// One Parameter Constructor
    /// RequestContext is created around the native request context handle
    /// </summary>
    public RequestContext(UInt32 requestContextHandle)
    {
      // The handle is not validated, so a zero handle gives an object whose every method throws
      // Aborted.
      _requestContextHandle = requestContextHandle;
    }
    
    /// <summary>
    /// Cleans up all the object related structures
    /// </summary>
    ~RequestContext()
    {
      Dispose();
    }

    /// <summary>
    /// Cleans up all the object related structures
    /// </summary>
    public void Dispose()
    {
      // Only clears the handle, so later calls throw Aborted; nothing is passed to the SDK here.
      _requestContextHandle = 0;
    }

    /// <summary>
    /// This method is used to prepare the authenticator manager to start the authentication process
    /// </summary>
    /// <param name="challenges">List of challenges which the authenticators need to respond to</param>
    /// <returns>
    /// Authentication result object which represents result of the authentication operation requested
    /// </returns>
    public AuthenticationResult Prepare(IEnumerable<String> challenges)
    {
      ThrowOnDisposed();

      uint preparationResult = 0;
      uint ret = 0;

      // A null sequence sends a zero pointer, while an empty sequence sends a one-element array
      // holding only the terminator.
      if (challenges == null)
      {
        ret = ObrotroAuthManagerSDK.ObrotroAuthManager_Prepare(_requestContextHandle, IntPtr.Zero, out preparationResult);
      }
      else
      {
        String[] realArrayOfStrings = new List<String>(challenges).ToArray();
        // One extra slot holds the terminating zero pointer; for example, two challenges give
        // three slots: p0, p1, 0.
        IntPtr[] arrayOfStrings = new IntPtr[realArrayOfStrings.Length + 1];

        for (int i = 0; i < realArrayOfStrings.Length; i++)
        {
          arrayOfStrings[i] = Marshal.StringToHGlobalUni(realArrayOfStrings[i]);
        }
        arrayOfStrings[realArrayOfStrings.Length] = IntPtr.Zero;

        // Pinning stops the garbage collector from moving the array while native code reads it,
        // and AddrOfPinnedObject gives the address of element 0.
        GCHandle gch = GCHandle.Alloc(arrayOfStrings, GCHandleType.Pinned);
        IntPtr arrayOfStringsIntPtr = gch.AddrOfPinnedObject();

        ret = ObrotroAuthManagerSDK.ObrotroAuthManager_Prepare(_requestContextHandle, arrayOfStringsIntPtr, out preparationResult);

        // Unpinned and the strings freed before the result is checked, so the memory is released
        // whether or not the call failed.
        gch.Free();

        for (int i = 0; i < realArrayOfStrings.Length; i++)
        {
          Marshal.FreeHGlobal(arrayOfStrings[i]);
        }
      }

      AuthManagerException.ThrowOnFailure(ret);

      // Convert.ToInt32 throws OverflowException for a result above int.MaxValue.
      return AuthenticationResultConverter.Convert(Convert.ToInt32(preparationResult));
    }

    /// <summary>
    /// Adds a byte offset using 32- or 64-bit arithmetic to match the pointer size; for example,
    /// 0x1000 plus 8 gives 0x1008.
    /// </summary>
    public static IntPtr CtxIncrement(IntPtr pointer, int value)
    {
      int ptrSize = IntPtr.Size;
      if (ptrSize == 4) return new IntPtr(pointer.ToInt32() + value);
      return new IntPtr(pointer.ToInt64() + value);
    }

    /// <summary>
    /// This method is used to retrieve the headers from the authenticator manager
    /// </summary>
    /// <returns>
    /// Array of headers returned by the authenticators
    /// </returns>
    public String[] GetHeaders()
    {
      ThrowOnDisposed();

      IntPtr arrayOfStringsIntPtr = IntPtr.Zero;
      AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_GetHeaders(_requestContextHandle, out arrayOfStringsIntPtr));

      List<String> retArray = new List<string>();

      if ( arrayOfStringsIntPtr != IntPtr.Zero )
      {
        IntPtr currPtr = IntPtr.Zero;
        int i = 0;

        List<IntPtr> arrayOfHeadersPointers = new List<IntPtr>();

        // Reads element i at base plus i times IntPtr.Size until a zero pointer. On 64-bit,
        // offsets 0, 8 and 16 are read, and a zero at 16 means two headers.
        while ( ( currPtr = Marshal.ReadIntPtr(CtxIncrement(arrayOfStringsIntPtr, IntPtr.Size*i) )) != IntPtr.Zero )
        {
          arrayOfHeadersPointers.Add(currPtr);
          i++;
        }

        foreach ( IntPtr headerPtr in arrayOfHeadersPointers )
        {
          if ( headerPtr == IntPtr.Zero )
          {
            break;
          }
          String header = Marshal.PtrToStringUni(headerPtr);
          retArray.Add(header);
        }

        // Called only after every header string has been copied, and only when the array pointer
        // was non-zero.
        ObrotroAuthManagerSDK.ObrotroAuthManager_FreeHeaders(arrayOfStringsIntPtr);
      }

      // Returns an empty array, never null, when the SDK reports no headers.
      return retArray.ToArray();
    }

    /// <summary>
    /// If the authentication model also entailed changing the URL to a site specific token endpoint in order to perform authentication(the way IAG does)
    /// the authentication manager SDK is provided with a TranslatedURL. This method allows the clients to retrieve that translated URL. The client should
    /// ALWAYS use the translated URL instead of the untranslated URL when it is non-empty and starts with HTTP/HTTPS. In that case, the headers that are
    /// returned from the authentication manager SDK should be added to the request due to the translated URL.
    /// </summary>
    /// <returns>
    /// The translated URL.
    /// </returns>
    public String GetTranslatedUrl()
    {
      // A zero pointer gives null. This buffer is released with FreeTranslatedUrl, not the
      // FreeString used for other SDK strings, so each buffer goes back through its own free
      // function.
      ThrowOnDisposed();

      IntPtr translatedUrlIntPtr = IntPtr.Zero;
      AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_GetTranslatedUrl(_requestContextHandle, out translatedUrlIntPtr));

      // interpret the unmanaged memory that the returned IntPtr points to
      String translatedUrl = Marshal.PtrToStringUni(translatedUrlIntPtr);

      // free the unmanaged memory being used
      ObrotroAuthManagerSDK.ObrotroAuthManager_FreeTranslatedUrl(translatedUrlIntPtr);

      return translatedUrl;
    }

    /// <summary>
    /// This method is used to request the Authentication Manager SDK for the authentication status for the clientplease
    /// </summary>
    /// <returns>
    /// Authentication result which represents result of the authentication
    /// </returns>
    public AuthenticationResult Prepare2()
    {
      // Takes no challenges and converts the result the same way as Prepare, so the same overflow
      // rule applies.
      ThrowOnDisposed();

      uint preparationResult = 0;
      AuthManagerException.ThrowOnFailure(
        ObrotroAuthManagerSDK.ObrotroAuthManager_Prepare2(_requestContextHandle, out preparationResult));

      return AuthenticationResultConverter.Convert(Convert.ToInt32(preparationResult));
    }

    /// <summary>
    /// This method is used to provide the Authentication Manager SDK about a HTTP response that was received by this authentication manager request context.
    /// When a response is received, the authentication manager may change the authentication status and generate a new set of headers.
    /// </summary>
    /// <param name="httpStatus">
    /// The status returned from the HTTP response, if any. It should be represented by an integer value, not the HTTP status string.
    /// </param>
    /// <param name="headers">
    /// The headers received in the HTTP response from the server
    /// </param>
    public void ReportHttpResponse(uint httpStatus, IEnumerable<String> headers)
    {
      ThrowOnDisposed();

      uint ret = 0;
      // A null sequence sends a zero pointer; otherwise the array is built as in Prepare.
      if (headers == null)
      {
        ret = ObrotroAuthManagerSDK.ObrotroAuthManager_ReportHttpResponse(_requestContextHandle, httpStatus, IntPtr.Zero);
      }
      else
      {
        String[] realArrayOfStrings = new List<String>(headers).ToArray();
        IntPtr[] arrayOfStrings = new IntPtr[realArrayOfStrings.Length + 1];

        for (int i = 0; i < realArrayOfStrings.Length; i++)
        {
          // These strings use COM task memory, unlike Prepare, so they must be released with
          // FreeCoTaskMem as below; the allocation and free must stay paired.
          arrayOfStrings[i] = Marshal.StringToCoTaskMemUni(realArrayOfStrings[i]);
        }
        arrayOfStrings[realArrayOfStrings.Length] = IntPtr.Zero;

        GCHandle gch = GCHandle.Alloc(arrayOfStrings, GCHandleType.Pinned);
        IntPtr arrayOfStringsIntPtr = gch.AddrOfPinnedObject();

        ret = ObrotroAuthManagerSDK.ObrotroAuthManager_ReportHttpResponse(_requestContextHandle, httpStatus, arrayOfStringsIntPtr);

        gch.Free();

        // at this point, the authmanager SDK has copied the data from the pointer
        // so we can free it now.
        for (int i = 0; i < realArrayOfStrings.Length; i++)
        {
          Marshal.FreeCoTaskMem(arrayOfStrings[i]);
        }
      }

      AuthManagerException.ThrowOnFailure(ret);
    }

    public void ReportHttpFailure(uint failureReason)
    {
        // The number is cast without range checks, so any uint reaches the SDK unchanged through
        // the enum overload.
        ReportHttpFailure((HttpFailureReason) failureReason);
    }
    public void ReportHttpFailure(HttpFailureReason failureReason)
    {
      ThrowOnDisposed();
      AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_ReportHttpFailure(_requestContextHandle, (uint)failureReason));
    }

    /// <summary>
    /// This method is used to set the reference URL for a given request.
    /// 
    /// The client can choose to use this method if it is unable to give the authentication manager SDK 
    /// with a referer that is from the same 'host' as the actual URL being asked for. For example, if
    /// the SharePoint endpoints are placed inside IIS servers, it is not uncommaon for someone to do a 
    /// HEAD request for http://myiisserver/ and have access to http://myiisserver/sharepoint/MySharePointSite.
    /// When the client asks for access to http://myiisserver/sharepoint/MySharePointSite, it cannot
    /// explicitly give the URL as a referer (because that is potentially the general web server while
    /// this SharePoint site will be protected by a very specific SharePoint Authentication Agent).
    /// 
    /// At that point, the client may choose to ask the authentication manager SDK to re-use the URL that
    /// it did a HEAD request to as its referer. http://myiisserver/. The Authentication Manager MIGHT
    /// change its decision-making/hierarchy from this data. If the authentication manager did so, its response
    /// to Prepare will be different.
    /// </summary>
    /// <param name="referenceUrl">The reference URL</param>
    public void SetReferenceUrl(String referenceUrl)
    {
      ThrowOnDisposed();
      // referenceUrl is passed to the SDK even when it is null; no check is made here.
      AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_SetReferenceUrl(_requestContextHandle, referenceUrl));
    }

    private void ThrowOnDisposed()
    {
      if ( _requestContextHandle == 0 )
      {
        throw new ConnectionException(ConnectionResult.Aborted);
      }
    }

    #endregion
  }
}
