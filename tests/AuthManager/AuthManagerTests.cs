/*
 * The sign-in SDK wrapper (Obrotro) against its native stand-in: one test per job, then the
 * rules they rest on (result-code ranges, response header and body decoding).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using AuthManagerExample;
using Obrotro.DeliveryServices.Clients.AuthManager;
using Xunit;

namespace Tests.AuthManager
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test gets its
    /// own loopback server, a freshly initialised connection manager and one connection named
    /// "Tests".
    /// </summary>
    public class AuthManagerTests : IDisposable
    {
        private readonly LoopbackServer _server;
        private readonly Connection _connection;
        /// <summary>
        /// Each test swaps in its own handler before it sends anything; the default leaves the
        /// response untouched.
        /// </summary>
        private Action<HttpListenerContext> _answer = context => { };

        public AuthManagerTests()
        {
            // The lambda reads the _answer field on every request instead of capturing its current
            // value, which is why tests can replace the handler after the server is already
            // running.
            _server = new LoopbackServer(context => _answer(context));
            // Initialize must come before CreateConnection; FailuresBecomeTypedExceptions shows
            // CreateConnection throwing NotInitialised when it has not run.
            ConnectionManager.Initialize();
            _connection = ConnectionManager.CreateConnection("Tests");
        }

        /// <summary>
        /// Teardown runs in reverse order of construction: the connection goes before the manager
        /// it came from, and the server goes last.
        /// </summary>
        public void Dispose()
        {
            _connection.Dispose();
            ConnectionManager.Uninitialize();
            _server.Dispose();
        }

        /// <summary>
        /// A store address on the loopback server; RequestContextLetsTheCallerSendTheRequest checks
        /// that the server receives this same path, "/Obrotro/PNAgent/config.xml".
        /// </summary>
        private string StoreUrl => _server.BaseUrl + "Obrotro/PNAgent/config.xml";

        /// <summary>
        /// Compresses data by writing it through the wrapper that encoder puts around a
        /// MemoryStream; the using block disposes the wrapper, which flushes the compressed trailer
        /// before ToArray reads the bytes, and ToArray still works once the MemoryStream is closed.
        /// </summary>
        private static byte[] Encode(byte[] data, Func<Stream, Stream> encoder)
        {
            var encoded = new MemoryStream();
            using (Stream stream = encoder(encoded))
            {
                stream.Write(data, 0, data.Length);
            }
            return encoded.ToArray();
        }

        /// <summary>Sends a GET through the SDK to a server that answers with the given body and headers.</summary>
        private IAMHttpResponse Get(byte[] body, DecompressionMethods decompression, params string[] headers)
        {
            // headers is a flat list of name/value pairs, so ("X-A", "1", "X-B", "2") adds X-A: 1
            // and X-B: 2; it needs an even count.
            _answer = context =>
            {
                for (int i = 0; i < headers.Length; i += 2)
                {
                    context.Response.AddHeader(headers[i], headers[i + 1]);
                }
                // The body is written after every header has been added, because HttpListener
                // sends the headers once output starts.
                context.Response.OutputStream.Write(body, 0, body.Length);
            };
            IAMHttpRequest request = _connection.CreateAMHttpRequest();
            request.Uri = new Uri(_server.BaseUrl + "get");
            // decompression decides whether the SDK decodes a Content-Encoding body or hands back
            // the raw bytes, as BodyIsDecodedOnlyWhenAskedAndLastCodingFirst checks.
            request.AutomaticDecompression = decompression;
            return request.GetResponse();
        }

        private static string ReadBody(IAMHttpResponse response)
        {
            // StreamReader decodes as UTF-8 by default, matching the Encoding.UTF8 bytes the tests
            // send.
            return new StreamReader(response.GetResponseBodyStream()).ReadToEnd();
        }

        [Fact]
        public void InteractiveLogonRaisesStatusEventsWithTheClientWindow()
        {
            var events = new List<string>();
            // Each event is recorded as "status handle", so the expected entries show both which
            // status was raised and which window it carried.
            _connection.OnStatusChanged += (sender, e) => events.Add(e.Status + " " + e.WindowHandle);
            _connection.SetClientWindow(new IntPtr(7));
            uint epoch = _connection.GetAuthEpoch();

            using (RequestContext context = _connection.CreateRequestContext(StoreUrl, AuthenticationFlags.Interactive | AuthenticationFlags.AllowLogon))
            {
                // Prepare2 with Interactive | AllowLogon performs the logon, which raises Shown
                // and then Hidden for window 7.
                context.Prepare2();
            }

            Assert.Equal(new[] { "Shown 7", "Hidden 7" }, events);
            Assert.Equal(epoch + 1, _connection.GetAuthEpoch());
        }

        [Fact]
        public void RequestContextLetsTheCallerSendTheRequest()
        {
            string received = null;
            _answer = context => received = context.Request.Url.AbsolutePath;

            using (RequestContext context = _connection.CreateRequestContext(StoreUrl, AuthenticationFlags.None))
            {
                // Negotiate is offered, but the context asks for no extra headers, so the caller
                // sends the request unchanged.
                Assert.Equal(AuthenticationResult.Continue, context.Prepare(new[] { "Negotiate" }));
                Assert.Empty(context.GetHeaders());
                var request = (HttpWebRequest)WebRequest.Create(context.GetTranslatedUrl());
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // Headers are reported as raw "Name: value" lines together with the numeric
                    // status.
                    context.ReportHttpResponse((uint)response.StatusCode, new[] { "Content-Length: 0" });
                }
                context.SetReferenceUrl(null);
            }

            Assert.Equal("/Obrotro/PNAgent/config.xml", received);
        }

        [Fact]
        public void SdkSendsTheRequestAndReadsStatusHeadersAndGzipBody()
        {
            string received = null;
            _answer = context =>
            {
                HttpListenerRequest r = context.Request;
                received = r.HttpMethod + " " + r.Headers["X-Test"] + " " + r.UserAgent + " " + new StreamReader(r.InputStream).ReadToEnd();
                context.Response.StatusCode = 202;
                context.Response.StatusDescription = "Accepted";
                context.Response.AddHeader("X-Reply", "yes");
                context.Response.AddHeader("Content-Encoding", "gzip");
                byte[] body = Encode(Encoding.UTF8.GetBytes("gzipped reply"), s => new GZipStream(s, CompressionMode.Compress));
                context.Response.OutputStream.Write(body, 0, body.Length);
            };

            using (IAMHttpRequest request = _connection.CreateAMHttpRequest())
            {
                request.Method = "POST";
                request.Uri = new Uri(_server.BaseUrl + "post");
                request.UserAgentSuffix = "Tests/1";
                request.Timeout = TimeSpan.FromSeconds(10);
                request.AddHeader("X-Test", "1");
                request.Body = Encoding.UTF8.GetBytes("request body");
                request.AutomaticDecompression = DecompressionMethods.GZip;
                IAMHttpResponse response = request.GetResponse();

                Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);
                Assert.Equal("Accepted", response.ReasonPhrase);
                Assert.Equal(new[] { "yes" }, response.GetHeaderValues("X-Reply"));
                Assert.Equal("gzipped reply", ReadBody(response));
            }
            // The user agent is "ObrotroAuthManager" followed by a space and the UserAgentSuffix.
            Assert.Equal("POST 1 ObrotroAuthManager Tests/1 request body", received);
        }

        [Fact]
        public void EachSignOutEndsTheLogon()
        {
            var gateway = new GatewayInfo { LogonPointUrl = _server.BaseUrl + "gateway" };
            // Four different ways to sign out; each one is checked on its own.
            var signOuts = new Action[] { _connection.LogOff, _connection.ClearAllCredentials,
                () => _connection.LogOffAuthService(StoreUrl), () => _connection.LogOffGateway(gateway) };
            Assert.Equal(LogonStatus.LoggedOff, _connection.GetLogonStatus(StoreUrl));

            // Each pass signs in again first, so every route is tested from a LoggedOn state and
            // not only the first route.
            foreach (Action signOut in signOuts)
            {
                string url = null;
                // With AllowLogon, GenerateTrampolineUrl signs in and returns the store URL itself
                // as the trampoline URL.
                Assert.Equal(AuthenticationResult.AccessSucceeded, _connection.GenerateTrampolineUrl(StoreUrl, AuthenticationFlags.AllowLogon, null, ref url));
                Assert.Equal(StoreUrl, url);
                Assert.Equal(LogonStatus.LoggedOn, _connection.GetLogonStatus(StoreUrl));
                signOut();
                Assert.Equal(LogonStatus.LoggedOff, _connection.GetLogonStatus(StoreUrl));
            }
        }

        [Fact]
        public void DiscoveredGatewayIsReportedAsGateway()
        {
            var gateway = new GatewayInfo { LogonPointUrl = _server.BaseUrl + "gateway", FriendlyName = "Gateway one",
                Edition = GatewayEdition.Advanced, AuthenticationType = GatewayAuthType.Domain };
            string data = null;

            // Before discovery, the store URL is classed as Storefront.
            Assert.Equal(ServerType.Storefront, _connection.DetermineServerType(StoreUrl).ServerType);
            // Discovery returns None yet registers the gateway; afterwards its logon point is
            // classed as Gateway, with the four fields copied from the GatewayInfo.
            Assert.Equal(AuthenticationResult.None, _connection.RetrieveGatewayDiscoveryData(gateway, AuthenticationFlags.None, ref data));
            ServerInfo server = _connection.DetermineServerType(gateway.LogonPointUrl);

            Assert.Equal(ServerType.Gateway, server.ServerType);
            // Comparing two arrays checks all four fields in a single assertion.
            Assert.Equal(new object[] { gateway.LogonPointUrl, "Gateway one", GatewayEdition.Advanced, GatewayAuthType.Domain },
                new object[] { server.GatewayInfo.LogonPointUrl, server.GatewayInfo.FriendlyName, server.GatewayInfo.Edition, server.GatewayInfo.AuthenticationType });
        }

        [Fact]
        public void VpnAuthorisationStartsAtTheGatewayLogonPoint()
        {
            var gateway = new GatewayInfo { LogonPointUrl = _server.BaseUrl + "gateway" };

            using (VpnAuthContext vpn = _connection.CreateVpnAuthContext(gateway, AuthenticationFlags.None))
            {
                VpnAuthorizationInfo info = vpn.GetAuthorizationInfo();

                Assert.Equal(AuthenticationResult.AccessSucceeded, info.m_AuthenticationResult);
                Assert.Equal(gateway.LogonPointUrl, info.m_SessionLogonPointUrl);
            }
        }

        [Fact]
        public void FailuresBecomeTypedExceptions()
        {
            IAMHttpRequest request = _connection.CreateAMHttpRequest();
            // FreePort supplies a port with no listener, so the connect fails with
            // HttpCannotConnect and the standard description as the message.
            request.Uri = new Uri("http://127.0.0.1:" + LoopbackServer.FreePort() + "/");

            var http = Assert.Throws<HttpException>(() => request.GetResponse());
            Assert.Equal(AuthManagerResult.HttpCannotConnect, http.Result);
            Assert.Equal(AMErrors.AM_ERROR_HTTP_CANNOT_CONNECT_DESCRIPTION, http.Message);

            ConnectionManager.Uninitialize();
            var notInitialised = Assert.Throws<ConnectionException>(() => ConnectionManager.CreateConnection("Tests"));
            ConnectionManager.Initialize();
            Assert.Equal(ConnectionResult.NotInitialised, notInitialised.ReasonForFailure);

            // Once a connection is disposed, later calls on it throw ConnectionException with the
            // reason Aborted.
            _connection.Dispose();
            Assert.Equal(ConnectionResult.Aborted, Assert.Throws<ConnectionException>(() => _connection.GetVersion()).ReasonForFailure);
        }

        [Fact]
        public void ResultCodeRangesGiveTheExceptionType()
        {
            // One code is taken from each range, plus 0x1234, which matches no specific type and
            // so falls back to the base AuthManagerException.
            var expected = new Dictionary<uint, Type>
            {
                { AMErrors.AM_ERROR_BAD_PARAMETER, typeof(ConnectionException) },
                { AMErrors.AM_ERROR_AUTH_LOGON_NOT_ALLOWED, typeof(AuthenticationException) },
                { AMErrors.AM_ERROR_HTTP_SERVER_CERTIFICATE_NOT_TRUSTED, typeof(HttpsTrustException) },
                { AMErrors.AM_ERROR_HTTP_TIMEOUT, typeof(HttpException) },
                { 0x1234, typeof(AuthManagerException) },
            };
            // AM_OK must not throw.
            AuthManagerException.ThrowOnFailure(AMErrors.AM_OK);

            foreach (var code in expected)
            {
                var e = Assert.ThrowsAny<AuthManagerException>(() => AuthManagerException.ThrowOnFailure(code.Key));
                Assert.Equal(code.Value, e.GetType());
            }
            Assert.Equal(AMErrors.AM_ERROR_BAD_PARAMETER_DESCRIPTION, Assert.Throws<ConnectionException>(() => AuthManagerException.ThrowOnFailure(AMErrors.AM_ERROR_BAD_PARAMETER)).Message);
            Assert.Equal("given", Assert.Throws<HttpException>(() => AuthManagerException.ThrowOnFailure(AMErrors.AM_ERROR_HTTP_TIMEOUT, "given")).Message);
            Assert.Equal(ConnectionResult.CertificateDuplicationFailed, Assert.Throws<ConnectionException>(() => AuthManagerException.ThrowOnFailure(AMErrors.AM_ERROR_CERTIFICATE_DUPLICATION_FAILED)).ReasonForFailure);
        }

        [Fact]
        public void HeaderValuesAreFoundByNameOrEnumWithoutRegardToCase()
        {
            IAMHttpResponse response = Get(new byte[0], DecompressionMethods.None, "Content-Language", "en", "ETag", "\"v1\"", "X-Reply", "yes");

            // Lookup by HttpResponseHeader maps the enum value to its header name.
            Assert.Equal(new[] { "en" }, response.GetHeaderValues(HttpResponseHeader.ContentLanguage));
            Assert.Equal(new[] { "\"v1\"" }, response.GetHeaderValues(HttpResponseHeader.ETag));
            Assert.Equal(new[] { "yes" }, response.GetHeaderValues("x-reply"));
            // Names must match in full, so a prefix such as "X-Rep" finds nothing.
            Assert.Empty(response.GetHeaderValues("X-Rep"));
        }

        [Fact]
        public void BodyIsDecodedOnlyWhenAskedAndLastCodingFirst()
        {
            byte[] text = Encoding.UTF8.GetBytes("twice encoded");
            byte[] gzipped = Encode(text, s => new GZipStream(s, CompressionMode.Compress));
            // gzip is applied first and deflate second, matching the order in "gzip, deflate";
            // decoding has to undo deflate first.
            byte[] gzippedThenDeflated = Encode(gzipped, s => new DeflateStream(s, CompressionMode.Compress));

            // With DecompressionMethods.None, the body comes back still gzipped even though
            // Content-Encoding says gzip.
            IAMHttpResponse raw = Get(gzipped, DecompressionMethods.None, "Content-Encoding", "gzip");
            var rawBody = new MemoryStream();
            raw.GetResponseBodyStream().CopyTo(rawBody);
            Assert.Equal(gzipped, rawBody.ToArray());

            Assert.Equal("twice encoded", ReadBody(Get(gzippedThenDeflated, DecompressionMethods.GZip | DecompressionMethods.Deflate, "Content-Encoding", "gzip, deflate")));
        }
    }
}
