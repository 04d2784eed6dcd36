/*
 * Wraps a native AuthManager HTTP response handle behind IAMHttpResponse, fetching the status
 * code, reason phrase, headers and server certificate from the native SDK on first access and
 * caching each in a field so later reads skip the native call. Each public property and method
 * except the static CtxIncrement first checks that the owning request copy is not disposed,
 * throwing ObjectDisposedException otherwise. The body is read through AMHttpResponseDataStream,
 * which pulls chunks from the native SDK through the request's handle. That stream is wrapped in
 * GZip or Deflate streams chosen from the Content-Encoding headers and the request's
 * AutomaticDecompression flags. Native strings, header arrays and certificate contexts are copied
 * into managed objects before being passed to the SDK's matching Free function.
 */
using Obrotro.DeliveryServices.Clients.AuthManager;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace SdkInternal
{
    #region Windows
    public class AMHttpResponse : IAMHttpResponse
    {
        private static readonly HttpStatusCode _unassignedStatusCodeValue = (HttpStatusCode)(-1); // Legal values are [100-599] so -1 is a safe 'unset' value.

        /// <summary>
        /// Structure to match the C++ structure of arrays of strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ArrayOfStringsStruct
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst=100)]
            public IntPtr[] arrayOfStrings;
        }

        /// <summary>
        /// Structure to match the C++ structure of a CERT_CONTEXT.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct CertificateContextStruct
        {
            /// <summary>
            /// Fields follow the Windows CERT_CONTEXT layout in order: encoding type, pointer to
            /// the encoded certificate bytes, their length, pointer to the parsed certificate info,
            /// and the handle of the store holding the certificate. Only the store handle is read
            /// here.
            /// </summary>
            public UInt32 certificateEncodingType;
            public IntPtr certificateEncodedIntPtr;
            public UInt32 certificateEncoded;
            public IntPtr certificateInfoIntPtr;
            public IntPtr certificateStoreIntPtr;
        };

        /// <summary>
        /// Identifies the native response for the status, reason phrase, header and certificate
        /// calls; body reads use the handle of the copied request instead.
        /// </summary>
        private UInt32 _httpHandle;
        private AMHttpRequest _httpRequest;
        private ReadOnlyCollection<string> _headers;
        private Stream _responseStream;
        private string _reasonPhrase;
        private HttpStatusCode _statusCode;
        /// <summary>
        /// Separates "not fetched yet" from "fetched and absent", since both states leave
        /// _serverCertificate null.
        /// </summary>
        private bool _haveReadServerCertificate;
        private X509Certificate2 _serverCertificate;
        private X509Store _serverCertificateStore;

        internal AMHttpResponse(UInt32 httpHandle, AMHttpRequest httpRequest)
        {
            _httpHandle = httpHandle;
            _httpRequest = new AMHttpRequest(httpRequest); // We must use a copy of the request as the request object will be disposed by the caller
            _headers = null;
            _responseStream = null;
            _reasonPhrase = null;
            // The -1 sentinel marks the status as not yet fetched; the reason phrase and headers
            // use null for the same purpose.
            _statusCode = _unassignedStatusCodeValue;
            _haveReadServerCertificate = false;
            _serverCertificate = null;
        }

        public HttpStatusCode StatusCode
        {
            get
            {
                ThrowOnOwnerRequestDisposed();

                if (_statusCode == _unassignedStatusCodeValue)
                {
                    // The first read asks the native SDK for the numeric status and casts it into
                    // HttpStatusCode, so a code with no named member, such as 299, still comes
                    // through as that number.
                    UInt32 statusCode = 0;
                    AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_GetResponseStatusCode(_httpHandle, out statusCode));
                    _statusCode = (HttpStatusCode)statusCode;
                }

                return _statusCode;
            }
        }

        public string ReasonPhrase
        {
            get
            {
                ThrowOnOwnerRequestDisposed();

                if (_reasonPhrase == null)
                {
                    IntPtr reasonPhrasePtr = IntPtr.Zero;
                    AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_GetResponseReasonPhrase(_httpHandle, out reasonPhrasePtr));
                    // The native string is copied into a managed string before the pointer is
                    // handed to ObrotroAuthManager_FreeString, and the pointer is not used
                    // afterwards. If the SDK gives a null pointer, PtrToStringUni yields null and
                    // the fetch repeats on the next read.
                    string reasonPhrase = Marshal.PtrToStringUni(reasonPhrasePtr);
                    ObrotroAuthManagerSDK.ObrotroAuthManager_FreeString(reasonPhrasePtr);
                    _reasonPhrase = reasonPhrase;
                }

                return _reasonPhrase;
            }
        }

        public ReadOnlyCollection<string> Headers
        {
            get
            {
                ThrowOnOwnerRequestDisposed();

                // ParseHeaders fills _headers on the first call only; each entry is a raw header
                // line, which GetHeaderValues expects in "Name: value" form.
                ParseHeaders();
                return _headers;
            }
        }

        public ReadOnlyCollection<string> GetHeaderValues(string headerName)
        {
            ThrowOnOwnerRequestDisposed();

            // Matches lines that start with the escaped name, followed by optional spaces, a colon
            // and optional spaces, ignoring case; group 1 is the rest of the line. For
            // "content-type", the line "Content-Type: text/html" yields "text/html", while
            // "Content-Type-X: y" does not match because a colon must follow the name.
            var headerValuesRegex = new Regex("^" + Regex.Escape(headerName) + " *: *(.*) *", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var headerValueList = new List<string>();

            foreach (var headerNameAndValue in Headers)
            {
                var match = headerValuesRegex.Match(headerNameAndValue);
                if (match.Success)
                {
                    headerValueList.Add(match.Groups[1].Value);
                }
            }
            // All matching lines are returned in header order, so a repeated header gives several
            // values; no match gives an empty collection.
            return headerValueList.AsReadOnly();
        }

        public ReadOnlyCollection<string> GetHeaderValues(HttpResponseHeader headerName)
        {
            ThrowOnOwnerRequestDisposed();

            string headerNameString;
            // Converts the enum name to a header name by inserting hyphens at lower-to-upper
            // boundaries, so ContentEncoding becomes "Content-Encoding"; ContentMd5 and ETag are
            // given explicit spellings instead.
            switch (headerName)
            {
                case HttpResponseHeader.ContentMd5:
                    headerNameString = "Content-MD5";
                    break;
                case HttpResponseHeader.ETag:
                    headerNameString = "ETag";
                    break;
                default:
                    headerNameString = StringEx.HyphenateCamelCaseWords(headerName.ToString());
                    break;
            }
            return GetHeaderValues(headerNameString);
        }

        public X509Certificate2 ServerCertificate
        {
            get
            {
                ThrowOnOwnerRequestDisposed();
                // Both certificate properties share one lazy load, so reading either property
                // fills both fields.
                GetServerCertificate();

                return _serverCertificate;
            }
        }

        public X509Store ServerCertificateStore
        {
            get
            {
                ThrowOnOwnerRequestDisposed();
                GetServerCertificate();

                return _serverCertificateStore;
            }
        }

        public Stream GetResponseBodyStream()
        {
            ThrowOnOwnerRequestDisposed();

            if (_responseStream == null)
            {
                // Built once and cached: later calls return the same stream, positioned wherever
                // earlier reads left it, because the body can only be read forwards.
                Stream responseStream = new AMHttpResponseDataStream(_httpRequest);
                _responseStream = Decompress(responseStream);
            }

            return _responseStream;
        }

        private void ThrowOnOwnerRequestDisposed()
        {
            if (_httpRequest.IsDisposed())
            {
                throw new ObjectDisposedException("AMHttpRequest");
            }
        }

        /// <summary>
        /// Adds a byte offset to a native pointer, using 32-bit arithmetic in a 32-bit process and
        /// 64-bit arithmetic otherwise; for example, 0x1000 plus 8 gives 0x1008.
        /// </summary>
        public static IntPtr CtxIncrement(IntPtr pointer, int value){
            int pointerSize = IntPtr.Size;
            if (pointerSize == 4) // Win32
            {
                return new IntPtr(pointer.ToInt32() + value);
            }
            return new IntPtr(pointer.ToInt64() + value);
        }

        private void ParseHeaders()
        {
            if (_headers == null)
            {
                IntPtr headersPtr = IntPtr.Zero;
                AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_GetResponseHeaders(_httpHandle, out headersPtr));

                var headerList = new List<string>();
                // The SDK returns an array of pointers to UTF-16 strings that ends with a null
                // pointer. The loop reads entry i at byte offset IntPtr.Size*i until it meets that
                // terminator. With two headers in a 64-bit process, it reads offsets 0, 8 and 16
                // and stops at the null entry at 16.
                if (headersPtr != IntPtr.Zero)
                {
                    IntPtr curString = IntPtr.Zero;
                    int i = 0;
                    var strList = new List<IntPtr>();
                    while ((curString = System.Runtime.InteropServices.Marshal.ReadIntPtr(CtxIncrement(headersPtr,IntPtr.Size*i))) != IntPtr.Zero)
                    {
                        strList.Add(curString);
                        i++;
                    }
                    foreach (IntPtr strPtr in strList)
                    {
                        if (strPtr == IntPtr.Zero)
                        {
                            break;
                        }
                        string header = Marshal.PtrToStringUni(strPtr);
                        headerList.Add(header);
                    }
                    // Every string has been copied into managed memory before the array is
                    // released, and no pointer from the array is used after this call.
                    ObrotroAuthManagerSDK.ObrotroAuthManager_FreeHeaders(headersPtr);
                }
                // A null array pointer leaves the list empty, and that empty list is still cached,
                // so the SDK is asked only once.
                _headers = headerList.AsReadOnly();
            }
        }

        private void GetServerCertificate()
        {
            if (!_haveReadServerCertificate)
            {
                // The flag is set before the native call, so a call that throws is not retried;
                // later reads return the null fields.
                _haveReadServerCertificate = true;

                IntPtr serverCertPtr = IntPtr.Zero;
                AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_GetResponseServerCertificate(_httpHandle, out serverCertPtr));

                if (serverCertPtr == IntPtr.Zero) // No server certificate => no structure to marshall
                {
                    _serverCertificate = null;
                    _serverCertificateStore = null;
                    return;
                }

                var certificateStruct = new CertificateContextStruct();
                try
                {
                    // Only the store handle is taken from the CERT_CONTEXT; a marshalling failure
                    // is reported as an unexpected connection error.
                    certificateStruct = (CertificateContextStruct)Marshal.PtrToStructure(serverCertPtr, typeof(CertificateContextStruct));
                }
                catch
                {
                    throw new ConnectionException(ConnectionResult.Unexpected);
                }

                // Both managed objects are built from the native context before it is passed to
                // ObrotroAuthManager_FreeCertificate, so this order must be kept.
                _serverCertificate = new X509Certificate2(serverCertPtr);
                _serverCertificateStore = new X509Store(certificateStruct.certificateStoreIntPtr);

                ObrotroAuthManagerSDK.ObrotroAuthManager_FreeCertificate(serverCertPtr);
            }
        }

        private Stream Decompress(Stream baseStream)
        {
            Stream decompressedStream = baseStream;
            var decompressionsToApply = GetDecompressionsToApply();
            // Content-Encoding lists codings in the order they were applied, so they are unwrapped
            // from last to first. For "deflate, gzip" the list is [Deflate, GZip]: GZip wraps the
            // raw stream first and Deflate wraps that, so reads undo gzip and then deflate.
            // Because leaveOpen is false, disposing the outermost stream disposes each inner one
            // down to the data stream.
            for (int i = decompressionsToApply.Count - 1; i >= 0; --i)
            {
                switch (decompressionsToApply[i])
                {
                    case DecompressionMethods.GZip:
                        decompressedStream = new GZipStream(decompressedStream, CompressionMode.Decompress, false);
                        break;

                    case DecompressionMethods.Deflate:
                        decompressedStream = new DeflateStream(decompressedStream, CompressionMode.Decompress, false);
                        break;
                }
            }

            return decompressedStream;
        }

        private List<DecompressionMethods> GetDecompressionsToApply()
        {
            var decompressionsToApply = new List<DecompressionMethods>();

            // Skips header parsing entirely when the request enabled no automatic decompression.
            if (!IsAnyDecompressionRequested())
            {
                return decompressionsToApply;
            }

            ReadOnlyCollection<string> contentEncodingHeaders = GetHeaderValues("Content-Encoding");
            if(contentEncodingHeaders == null || contentEncodingHeaders.Count == 0)
            {
                return decompressionsToApply;
            }

            var contentEncodings = new List<string>();
            for (int i = 0; i < contentEncodingHeaders.Count; ++i)
            {
                var contentEncodingHeader = contentEncodingHeaders[i];
                if (contentEncodingHeader == null)
                {
                    continue;
                }

                // Header values may hold several comma-separated codings and may repeat. All of
                // them are flattened into one ordered list with blanks dropped, so "gzip,
                // ,deflate" gives gzip and deflate.
                var contentEncodingHeaderTokens = contentEncodingHeader.Split(',');

                foreach (var contentEncodingHeaderToken in contentEncodingHeaderTokens)
                {
                    var contentEncoding = contentEncodingHeaderToken.Trim();
                    if (contentEncoding != string.Empty)
                    {
                        contentEncodings.Add(contentEncoding);
                    }
                }
            }

            // Collection stops at the first coding that is not gzip or deflate, or whose
            // decompression the request did not enable, and only the codings before it are kept.
            // For "gzip, br, deflate" with both methods enabled the result is [GZip]; with only
            // Deflate enabled, "gzip" stops the loop at once and nothing is decompressed.
            for (int i = 0; i < contentEncodings.Count; ++i)
            {
                var encoding = contentEncodings[i];
                if (string.Equals(encoding, "gzip", StringComparison.InvariantCultureIgnoreCase) && IsDecompressionRequested(DecompressionMethods.GZip))
                {
                    decompressionsToApply.Add(DecompressionMethods.GZip);
                }
                else
                {
                    if (string.Equals(encoding, "deflate", StringComparison.InvariantCultureIgnoreCase) && IsDecompressionRequested(DecompressionMethods.Deflate))
                    {
                        decompressionsToApply.Add(DecompressionMethods.Deflate);
                    }
                    else
                    {
                        break;
                    }
                }
            }

            return decompressionsToApply;
        }

        private bool IsAnyDecompressionRequested()
        {
            return _httpRequest.AutomaticDecompression != DecompressionMethods.None;
        }

        private bool IsDecompressionRequested(DecompressionMethods method)
        {
            // Every bit of method must be set in the request's flags; for example, GZip|Deflate
            // satisfies either check.
            return (_httpRequest.AutomaticDecompression & method) == method;
        }
    }
    #endregion Windows

    #region Stream
    /// <summary>
    /// Provides an efficient method of reading a sequence of bytes from the native SDK response body.
    /// No attempt is made to provide seek, timeout or write capabilities.
    /// </summary>
    internal class AMHttpResponseDataStream : ForwardReadOnlyStream
    {
        /// <summary>
        /// The copied request owned by the response; its HttpHandle is used for each native read.
        /// </summary>
        private AMHttpRequest _httpRequest;
        /// <summary>
        /// Becomes true after a read that returns zero bytes, and is never reset.
        /// </summary>
        private bool _complete;

        /// <summary>
        /// Initializes a new instance of the AMHttpResponseDataStream class.
        /// </summary>
        /// <param name="httpRequest">The request object which owns the data being read.</param>
        internal AMHttpResponseDataStream(AMHttpRequest httpRequest)
        {
            _httpRequest = httpRequest;
            _complete = false;
        }

        /// <summary>
        /// Reads a sequence of bytes from the network response stream and advances the position within
        /// the stream by the number of bytes read.
        /// </summary>
        /// <param name="buffer">An array of bytes to be reused when copying data into the stream.</param>
        /// <param name="offset">Position in buffer to start writing from.</param>
        /// <param name="count">Amount of bytes to try and read into the stream.</param>
        /// <returns>
        /// Returns the amount of bytes written into the buffer from the stream. 
        /// This value is less than the requested amount if fewer bytes were remaining 
        /// before trying to read.
        /// </returns>
        public override int Read(Byte[] buffer, int offset, int count)
        {
            ThrowOnOwnerRequestDisposed();

            // Arguments are checked outside the try block, so their exceptions reach the caller
            // unchanged. For example, a 10-byte buffer with offset 4 and count 8 fails because 12
            // > 10.
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset", "Offset must not be negative");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count", "Count must not be negative");
            }
            if (offset + count > buffer.Length)
            {
                throw new ArgumentException("The sum of offset and count must not be larger than the buffer length.");
            }

            // Any failure inside the try block, including a failing native result code, is
            // replaced by AuthManagerException with Unexpected, so the original code is not passed
            // on.
            try
            {
                UInt32 bytesRead = 0;
                if (count > 0 && !_complete) // Stop calling read once complete, as subsequently calling will return a time out error code. Return 0 bytes instead.
                {
                    // This temporary unmanaged buffer of count bytes receives the data and is
                    // freed in the finally block even when the native read fails.
                    IntPtr responseDataPtr = Marshal.AllocHGlobal(count * Marshal.SizeOf(typeof(byte)));
                    try
                    {
                        AuthManagerException.ThrowOnFailure(ObrotroAuthManagerSDK.ObrotroAuthManager_ReadResponseBodyStream(_httpRequest.HttpHandle, responseDataPtr, Convert.ToUInt32(count), out bytesRead));
                        // Only the bytesRead bytes actually filled are copied, starting at offset
                        // in the caller's buffer.
                        Marshal.Copy(responseDataPtr, buffer, offset, Convert.ToInt32(bytesRead));
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(responseDataPtr);
                    }

                    // A zero-byte native read marks the end of the body. A count of 0 never
                    // reaches the SDK and does not set this flag.
                    _complete = (bytesRead == 0);
                }

                // Returns 0 when count is 0 or the body is complete, which Stream callers treat as
                // end of stream.
                return Convert.ToInt32(bytesRead);
            }
            catch
            {
                throw new AuthManagerException(AuthManagerResult.Unexpected);
            }
        }

        private void ThrowOnOwnerRequestDisposed()
        {
            if (_httpRequest.IsDisposed())
            {
                throw new ObjectDisposedException("AMHttpRequest");
            }
        }
    }
    #endregion Stream
}
