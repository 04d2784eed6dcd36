/*
 * Wraps one native HTTP request handle. Each checked property setter sends its value to the
 * library first and keeps a managed copy only after the call succeeds. Headers and the
 * decompression choice are only collected, and are pushed to the library inside GetResponse.
 * GetResponse sends the request once, hands the same handle to an SdkInternal.AMHttpResponse and
 * sets its own handle to 0. That 0 serves as both the disposed and the already-sent state, so
 * after GetResponse the checked setters, Headers and AddHeader fail, and Dispose destroys nothing.
 * Failing result codes become typed exceptions through AuthManagerException.ThrowOnFailure, and
 * GetResponse turns any other exception into AuthManagerResult.Unexpected.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices;

namespace Obrotro.DeliveryServices.Clients.AuthManager
{
    public class AMHttpRequest : IAMHttpRequest, IDisposable
    {
        /// <summary>
        /// Initial timeout, and the value used when Timeout is set to zero; TimeSpan(0, 0, 100) is
        /// 0 hours, 0 minutes and 100 seconds.
        /// </summary>
        private static TimeSpan _defaultTimeout = new TimeSpan(0, 0, 100);

        /// <summary>
        /// Result codes raised locally, all routed by ThrowOnFailure's ranges: 0xFFFA, 0xFFFB and
        /// 0xFFF4 fall in 0xFF00–0xFFFF and give ConnectionException, while 0xFE7E gives
        /// HttpsTrustException.
        /// </summary>
        private const uint NullHandleResult = AMErrors.AM_ERROR_INVALID_HANDLE;
        private const uint InvalidArgsResult = AMErrors.AM_ERROR_BAD_PARAMETER;
        private const uint HttpAlreadySentResult = AMErrors.AM_ERROR_UNSUPPORTED_CALL_SEQUENCE;
        private const uint HttpsTrustErrorResult = AMErrors.AM_ERROR_HTTP_SERVER_CERTIFICATE_NOT_TRUSTED;

        /// <summary>
        /// A value of 0 means either disposed or already sent, because GetResponseInternal gives
        /// the handle to the response and clears this field. IsDisposed, ThrowOnDisposed and
        /// ThrowIfAlreadySent therefore all test the same condition.
        /// </summary>
        private uint _httpHandle;
        private string _method;
        private Uri _uri;
        private Uri _referenceUri;
        private string _userAgentSuffix;
        private AuthenticationFlags _authenticationFlags;
        private TimeSpan _timeout;
        /// <summary>
        /// Pending header lines in 'Name: value' form; none of them reaches the library until
        /// SetHeadersInternal runs inside GetResponse.
        /// </summary>
        private List<string> _headers;
        private byte[] _body;
        /// <summary>
        /// Not sent as a setting; GetResponse turns it into an Accept-Encoding header.
        /// </summary>
        private DecompressionMethods _automaticDecompression;

        // Internal Constructors
        internal AMHttpRequest(UInt32 httpHandle)
        {
            // A 0 handle is refused with NullHandleResult, which ThrowOnFailure turns into a
            // ConnectionException, so a constructed object always starts with a nonzero handle.
            if (httpHandle == 0)
            {
                AuthManagerException.ThrowOnFailure(NullHandleResult, "Invalid HTTP handle.");
            }
            _httpHandle = httpHandle;
            _headers = new List<string>();

            // Default values
            _method = "GET";       
            // No native call is made here, so these defaults set only the managed mirrors.
            _timeout = _defaultTimeout;
            _automaticDecompression = DecompressionMethods.None;
        }   
        
        /// <summary>
        /// Copies every mirrored field from another request and takes over its handle: the other
        /// request's handle becomes 0, so only the copy destroys it. The header list and body array
        /// are the same instances, not copies, so header changes made through either object affect both.
        /// </summary>
        internal AMHttpRequest(AMHttpRequest httpRequest)
        {
            if (httpRequest.HttpHandle == 0)
            {
                AuthManagerException.ThrowOnFailure(NullHandleResult, "Invalid HTTP handle.");
            }
            _httpHandle = httpRequest.HttpHandle;

            _method = httpRequest.Method;
            _uri = httpRequest.Uri;
            _referenceUri = httpRequest.ReferenceUri;
            _userAgentSuffix = httpRequest.UserAgentSuffix;
            _authenticationFlags = httpRequest.AuthenticationFlags;
            _timeout = httpRequest.Timeout;
            _headers = httpRequest.Headers;
            _body = httpRequest.Body;
            _automaticDecompression = httpRequest.AutomaticDecompression;
            httpRequest._httpHandle = 0;
        }

        // Destructors
        ~AMHttpRequest()
        {
            // Runs Dispose, so a request that was never sent still releases its native handle; a
            // sent request has handle 0 and releases nothing.
            Dispose();
        }

        public bool IsDisposed()
        {
            return _httpHandle == 0;
        }

        public void Dispose()
        {            
            // Repeat calls do nothing more: the first call sets _httpHandle to 0, and later calls
            // skip the native destroy.
            if (! IsDisposed())
            {
                ObrotroAuthManagerSDK.ObrotroAuthManager_DestroyAMHttpRequest(_httpHandle);
                _httpHandle = 0;
            }
        }

        // Public Properties
        public UInt32 HttpHandle
        {
            get { return _httpHandle; }
        }

        public string Method
        {
            get { return _method; }
            set
            {
                // Pattern shared by the setters below. The disposed check comes first and tests
                // the same 0 handle as ThrowIfAlreadySent, so a setter used after GetResponse
                // throws ObjectDisposedException rather than the already-sent message.
                ThrowOnDisposed();
                ThrowIfAlreadySent("The request method may only be set before calling GetResponse");     
                // Null is passed to the library as an empty string, but the field keeps null, so
                // GetResponse then rejects the null Method.
                string method = value ?? "";
                uint result = ObrotroAuthManagerSDK.ObrotroAuthManager_SetRequestMethod(_httpHandle, method);
                // The specific message is used only for InvalidArgsResult; any other failure falls
                // through to ThrowOnFailure and its library description. The field is assigned
                // only after both checks, so a rejected value never replaces the previous one.
                ThrowWithMessageOnBadParameter(result, "Invalid method: '" + method + "'");
                AuthManagerException.ThrowOnFailure(result);

                _method = value;
            }
        }

        public Uri Uri
        {
            get { return _uri; }
            set
            {
                ThrowOnDisposed();   
                ThrowIfAlreadySent("The request URL may only be set before calling GetResponse");         
                // Null becomes an empty string for the library while _uri keeps null, which makes
                // GetResponse throw its 'must be set' ConnectionException.
                string uri = value == null ? "" : value.ToString();
                uint result = ObrotroAuthManagerSDK.ObrotroAuthManager_SetRequestUrl(_httpHandle, uri);
                ThrowWithMessageOnBadParameter(result, "Invalid URL. The URL must be an absolute HTTP(S) URL with max 2000 characters.");
                AuthManagerException.ThrowOnFailure(result);

                _uri = value;
            }
        }

        public Uri ReferenceUri
        {
            get { return _referenceUri; }
            set
            {
                ThrowOnDisposed();   
                ThrowIfAlreadySent("The request reference URL may only be set before calling GetResponse");         
                // As with Uri, null is sent as an empty string; unlike Uri, GetResponse does not
                // require this property.
                string uri = value == null ? "" : value.ToString();
                uint result = ObrotroAuthManagerSDK.ObrotroAuthManager_SetRequestReferenceUrl(_httpHandle, uri);
                ThrowWithMessageOnBadParameter(result, "Invalid reference URL. The URL may either be null or an absolute HTTP(S) URL with max 2000 characters.");
                AuthManagerException.ThrowOnFailure(result);

                _referenceUri = value;
            }
        }

        public string UserAgentSuffix
        {
            get { return _userAgentSuffix; }
            set
            {
                ThrowOnDisposed();                
                ThrowIfAlreadySent("The request user-agent suffix may only be set before calling GetResponse");        
                string userAgentSuffix = value ?? "";
                uint result = ObrotroAuthManagerSDK.ObrotroAuthManager_SetRequestUserAgentSuffix(_httpHandle, userAgentSuffix);
                ThrowWithMessageOnBadParameter(result, "Invalid user agent suffix: '" + userAgentSuffix + "'");
                AuthManagerException.ThrowOnFailure(result);

                _userAgentSuffix = value;
            }
        }

        public AuthenticationFlags AuthenticationFlags
        {
            get { return _authenticationFlags; }
            set
            {
                ThrowOnDisposed();
                ThrowIfAlreadySent("The request AuthenticationFlags may only be set before calling GetResponse");
                // The enum is passed as its raw uint bits, and validity of a combination is judged
                // by the library's result code.
                uint result = ObrotroAuthManagerSDK.ObrotroAuthManager_SetRequestAuthenticationFlags(_httpHandle, (uint)value);
                ThrowWithMessageOnBadParameter(result, "Invalid AuthenticationFlags.");
                AuthManagerException.ThrowOnFailure(result);
                       
               _authenticationFlags = value;
            }
        }

        public TimeSpan Timeout
        {
            get { return _timeout; }
            set
            {
                ThrowOnDisposed();                
                ThrowIfAlreadySent("The request timeout may only be set before calling GetResponse");
                // Negative durations are refused before any native call, with InvalidArgsResult in
                // a ConnectionException.
                if (value.Ticks < 0)
                {                    
                    throw new ConnectionException(InvalidArgsResult, "Timeout must be non-negative.");
                }

                // Converts to whole seconds. Zero means the 100-second default, any positive value
                // under one second becomes 1, and the rest round half away from zero: 0.3 s gives
                // 1, 2.4 s gives 2 and 2.5 s gives 3. Convert.ToUInt32 throws OverflowException
                // above uint.MaxValue seconds.
                uint timeoutSeconds = Convert.ToUInt32((value.Ticks == 0) ? _defaultTimeout.TotalSeconds :
                    value.Ticks > 0 && value.TotalSeconds < 1 ? 1 : Math.Round(value.TotalSeconds, MidpointRounding.AwayFromZero));

                uint result = ObrotroAuthManagerSDK.ObrotroAuthManager_SetRequestTimeoutSeconds(_httpHandle, timeoutSeconds);
                ThrowWithMessageOnBadParameter(result, "Invalid timeout.");
                AuthManagerException.ThrowOnFailure(result);

                // Stores the seconds actually sent, so the getter returns 3 s after setting 2.5 s,
                // and 100 s after setting zero.
                _timeout = TimeSpan.FromSeconds(timeoutSeconds);
            }
        }

        /// <summary>
        /// Returns the live pending list, not a copy; adding or removing entries here changes what
        /// SetHeadersInternal sends.
        /// </summary>
        public List<string> Headers
        {
            get
            {
                ThrowOnDisposed();
                return _headers;
            }
        }

        /// <summary>
        /// Only queues the line: ('X-Id', '7') becomes 'X-Id: 7', and nothing is validated until
        /// GetResponse sends it. A null name or value concatenates as empty text.
        /// </summary>
        public void AddHeader(string name, string value)
        {
            ThrowOnDisposed();    
            _headers.Add(name + ": " + value);
        }

        public void AddHeader(HttpRequestHeader name, string value)
        {
            ThrowOnDisposed(); 
            string nameStr;
            // ContentMd5 and Te get fixed spellings; every other enum name goes through
            // SdkInternal.StringEx.HyphenateCamelCaseWords.
            switch (name)
            {
                case HttpRequestHeader.ContentMd5:
                    nameStr = "Content-MD5";
                    break;
                case HttpRequestHeader.Te:
                    nameStr = "TE"; 
                    break;
                default:
                    nameStr = SdkInternal.StringEx.HyphenateCamelCaseWords(name.ToString());
                    break;
            }
            AddHeader(nameStr, value);
        }

        /// <summary>
        /// Sends one complete header line to the library. It is called only from
        /// SetHeadersInternal, so header errors surface from GetResponse.
        /// </summary>
        private void AddHeader(string header)
        {
            ThrowIfAlreadySent("A request header may only be added before calling GetResponse");
            uint result = ObrotroAuthManagerSDK.ObrotroAuthManager_AddRequestHeader(_httpHandle, header);
            ThrowWithMessageOnBadParameter(result, "Invalid header: '" + header + "'");
            AuthManagerException.ThrowOnFailure(result);
        }

        public byte[] Body 
        {
            get { return _body; }
            set
            {
                ThrowOnDisposed();                
                ThrowIfAlreadySent("The request body may only be set before calling GetResponse");
                // A null body is sent with length 0, and the field then stores null.
                uint result = ObrotroAuthManagerSDK.ObrotroAuthManager_SetRequestData(_httpHandle, value, (uint)(value == null ? 0 : value.Length));
                ThrowWithMessageOnBadParameter(result, "Invalid request body. The maximum allowed size of the data is 1024*1024 bytes.");
                AuthManagerException.ThrowOnFailure(result);

                _body = value;
            }
        }

        public IAMHttpResponse GetResponse()
        {
            ThrowOnDisposed();
            // Both checks run outside the try block, so their ConnectionException is thrown
            // directly and does not pass through HandleException.
            RequireNonNull(Method, "Method");
            RequireNonNull(Uri, "Uri");

            IAMHttpResponse response = null;
            try
            {
                SetHeadersInternal();
                response = GetResponseInternal();
            }
            catch (Exception ex)
            {
                // HandleException always throws, so the null initial value of response is never
                // returned.
                HandleException(ex);
            }
            return response;
        }

        private void HandleException(Exception ex)
        {
            string typeName = ex.GetType().ToString();
            // Compares exact runtime type names, so only these five types are rethrown. Any other
            // exception, including ObjectDisposedException or a subtype not listed, is replaced by
            // AuthManagerException with AuthManagerResult.Unexpected, and the original is dropped.
            if (     typeName == "Obrotro.DeliveryServices.Clients.AuthManager.AuthenticationException"
                  || typeName == "Obrotro.DeliveryServices.Clients.AuthManager.ConnectionException"
                  || typeName == "Obrotro.DeliveryServices.Clients.AuthManager.HttpsTrustException"
                  || typeName == "Obrotro.DeliveryServices.Clients.AuthManager.HttpException"
                  || typeName == "Obrotro.DeliveryServices.Clients.AuthManager.AuthManagerException")
            {
                throw ex;
            }
            throw new AuthManagerException(AuthManagerResult.Unexpected);
        }    

        public DecompressionMethods AutomaticDecompression
        {
            get { return _automaticDecompression; }
            set
            {
                // No native call and no disposed check. The value is read only when GetResponse
                // builds the Accept-Encoding header, so changing it after GetResponse has no
                // effect.
                _automaticDecompression = value;
            }
        }

        private void SetHeadersInternal()
        {
            // Headers go to the library in list order, then the generated Accept-Encoding line,
            // which is added even if the list already holds one.
            foreach (string header in _headers)
            {
                AddHeader(header);
            }

            string acceptEncodingValue = GetAutomaticDecompressionEncodingsString();
            if (! String.IsNullOrEmpty(acceptEncodingValue))
            {
                string acceptEncodingHeader = "Accept-Encoding: " + acceptEncodingValue;
                AddHeader(acceptEncodingHeader);
            }
        }

        private string GetAutomaticDecompressionEncodingsString()
        {
            List<string> encodingNames = new List<string>();
            // GZip maps to 'gzip' and Deflate to 'deflate', joined in that order: GZip | Deflate
            // gives 'gzip, deflate'. None gives an empty string, so no header is added.
            if ((AutomaticDecompression & DecompressionMethods.GZip) == DecompressionMethods.GZip)
            {
                encodingNames.Add("gzip");
            }
            if ((AutomaticDecompression & DecompressionMethods.Deflate) == DecompressionMethods.Deflate)
            {
                encodingNames.Add("deflate");
            }
            return String.Join(", ", encodingNames.ToArray());
        }

        private IAMHttpResponse GetResponseInternal()
        {            
            // GetResponse calls ThrowOnDisposed first on the same field, so a second GetResponse
            // is stopped there with ObjectDisposedException before reaching this check.
            ThrowIfAlreadySent("GetResponse must not be called twice"); 

            uint result = ObrotroAuthManagerSDK.ObrotroAuthManager_SendRequestAndReceiveResponse(_httpHandle);
            // The trust failure gets its own exception, carrying the library's description and the
            // trust failure flags read from the still-owned handle. If reading the flags fails,
            // that failure is thrown instead.
            if (result == HttpsTrustErrorResult)
            {
                string message = Marshal.PtrToStringUni(ObrotroAuthManagerSDK.ObrotroAuthManager_GetAMResultDescription(result));
                uint flags = 0;
                AuthManagerException.ThrowOnFailure(
                    ObrotroAuthManagerSDK.ObrotroAuthManager_GetResponseTrustFailureFlags(_httpHandle, out flags));
                throw new HttpsTrustException(result, message, flags);            
            }
            AuthManagerException.ThrowOnFailure(result);

            // The response receives the same handle and a reference to this request.
            SdkInternal.AMHttpResponse response = new SdkInternal.AMHttpResponse(_httpHandle, this);
            _httpHandle = 0;  // HttpHandle belongs to the AMHttpResponse object, do not allow AMHttpRequest to destroy it when disposed
            return response;
        }

        /// <summary>
        /// Throws HttpAlreadySentResult, which ThrowOnFailure turns into a ConnectionException with
        /// the given message.
        /// </summary>
        private void ThrowIfAlreadySent(string message)
        {
            if (_httpHandle == 0)
            {
                AuthManagerException.ThrowOnFailure(HttpAlreadySentResult, message);
            }
        }

        private void ThrowWithMessageOnBadParameter(uint amResult, string message)
        {
            // Other codes, including success, return without effect and are left to the
            // ThrowOnFailure call that follows.
            if (amResult == InvalidArgsResult)
            {
                AuthManagerException.ThrowOnFailure(amResult, message);
            }
        }    

        private void RequireNonNull(object arg, string argumentName)
        {
            if (arg == null)
            {
                // Uses InvalidArgsResult, the same code ThrowWithMessageOnBadParameter looks for
                // in library results.
                throw new ConnectionException(InvalidArgsResult, "The request " + argumentName + " property must be set before calling GetResponse().");
            }
        }

        private void ThrowOnDisposed()
        {
            if (IsDisposed())
            {
                // Also thrown after a successful GetResponse, since that clears the handle too.
                throw new ObjectDisposedException("AMHttpRequest");
            }
        }
    }
}
