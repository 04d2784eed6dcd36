/*
 * Runs each job of the sign-in SDK wrapper (Obrotro) once against the native stand-in
 * (stubs/ObrotroAuthManagerApi) and prints what comes back. Its HTTP server is its own, on
 * 127.0.0.1. Run: make -C stubs && dotnet build Dazzle.sln && mono examples/AuthManagerExample/bin/Debug/net48/AuthManagerExample.exe
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Obrotro.DeliveryServices.Clients.AuthManager;

namespace AuthManagerExample
{
    public class Program
    {
        /// <summary>Answers 201 with the request's method, path, X-Example header and body, gzipped when accepted.</summary>
        private static void Echo(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string body = new StreamReader(request.InputStream).ReadToEnd();
            byte[] text = Encoding.UTF8.GetBytes(request.HttpMethod + " " + request.Url.AbsolutePath + " " + request.Headers["X-Example"] + " " + body);
            context.Response.StatusCode = 201;
            context.Response.StatusDescription = "Created";
            context.Response.AddHeader("X-Served-By", "AuthManagerExample");
            // A request without an Accept-Encoding header gives null here, so it becomes "" and
            // Contains does not throw; only then is the body sent uncompressed.
            if ((request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
            {
                var gzipped = new MemoryStream();
                // The GZipStream has to be disposed before ToArray, because disposing it writes
                // the last block and the gzip footer. MemoryStream.ToArray still works after the
                // stream is closed.
                using (var gzip = new GZipStream(gzipped, CompressionMode.Compress))
                {
                    gzip.Write(text, 0, text.Length);
                }
                text = gzipped.ToArray();
                context.Response.AddHeader("Content-Encoding", "gzip");
            }
            // Status, description and headers are set before the first byte of the body is
            // written. LoopbackServer closes the response after Echo returns.
            context.Response.OutputStream.Write(text, 0, text.Length);
        }

        public static int Main()
        {
            // Disposing the server at the end of this block closes its listener, which ends its
            // background thread's GetContext loop.
            using (var server = new LoopbackServer(Echo))
            {
                // Echo answers any path and method with 201, so this store address needs no
                // configuration on the server side.
                string storeUrl = server.BaseUrl + "Obrotro/PNAgent/config.xml";

                Console.WriteLine("== SDK start, connection and status event");
                // Initialize comes before any other SDK call, and Uninitialize is last, after the
                // connection is disposed and while the server is still up.
                ConnectionManager.Initialize();
                Console.WriteLine("API level: " + ConnectionManager.GetApiLevel());
                Connection connection = ConnectionManager.CreateConnection("AuthManagerExample");
                Console.WriteLine("version: " + connection.GetVersion());
                connection.SetClientWindow(new IntPtr(7));
                connection.OnStatusChanged += (sender, e) => Console.WriteLine("status event: " + e.Status + ", window " + e.WindowHandle);

                Console.WriteLine("== Trampoline URL (an interactive logon)");
                // A ref argument must be assigned before the call, so null is passed in, and the
                // call is expected to replace it.
                string trampolineUrl = null;
                // The flags are combined with a bitwise OR, so the call receives both Interactive
                // and AllowLogon in one value.
                AuthenticationResult result = connection.GenerateTrampolineUrl(storeUrl, AuthenticationFlags.Interactive | AuthenticationFlags.AllowLogon, null, ref trampolineUrl);
                Console.WriteLine(result + ": " + trampolineUrl + ", auth epoch " + connection.GetAuthEpoch());

                Console.WriteLine("== Request context: the caller sends the request");
                using (RequestContext context = connection.CreateRequestContext(storeUrl, AuthenticationFlags.None))
                {
                    Console.WriteLine("prepare: " + context.Prepare(null) + ", headers to add: " + context.GetHeaders().Length);
                    var request = (HttpWebRequest)WebRequest.Create(context.GetTranslatedUrl());
                    // HttpWebRequest.GetResponse throws WebException on an error status. Echo
                    // answers 201, which is a success code, so the call returns normally.
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        // Each response header is passed as a "Name: value" string, for example
                        // "X-Served-By: AuthManagerExample".
                        context.ReportHttpResponse((uint)response.StatusCode, response.Headers.AllKeys.Select(name => name + ": " + response.Headers[name]));
                        Console.WriteLine("sent to " + request.RequestUri + ": " + (int)response.StatusCode);
                    }
                }

                Console.WriteLine("== HTTP request sent by the SDK");
                using (IAMHttpRequest request = connection.CreateAMHttpRequest())
                {
                    request.Method = "POST";
                    request.Uri = new Uri(server.BaseUrl + "echo");
                    request.AddHeader("X-Example", "42");
                    request.Body = Encoding.UTF8.GetBytes("hello");
                    // Echo compresses only when the request's Accept-Encoding contains gzip, and
                    // then it sets Content-Encoding: gzip. Index [0] on that header at 132 relies
                    // on the header being present.
                    request.AutomaticDecompression = DecompressionMethods.GZip;
                    IAMHttpResponse response = request.GetResponse();
                    Console.WriteLine((int)response.StatusCode + " " + response.ReasonPhrase + ", X-Served-By: " + response.GetHeaderValues("X-Served-By")[0]
                        + ", Content-Encoding: " + response.GetHeaderValues(HttpResponseHeader.ContentEncoding)[0]);
                    // Traced through Echo, the uncompressed text for this request is "POST /echo
                    // 42 hello": the method, the path of BaseUrl + "echo", the X-Example value and
                    // the body.
                    Console.WriteLine("body: " + new StreamReader(response.GetResponseBodyStream()).ReadToEnd());
                }

                Console.WriteLine("== Logon status and sign-out");
                Console.WriteLine("before: " + connection.GetLogonStatus(storeUrl));
                connection.LogOff();
                Console.WriteLine("after LogOff: " + connection.GetLogonStatus(storeUrl));

                Console.WriteLine("== Server type and gateway discovery");
                var gateway = new GatewayInfo { LogonPointUrl = server.BaseUrl + "gateway/logon", FriendlyName = "Example gateway" };
                Console.WriteLine(storeUrl + ": " + connection.DetermineServerType(storeUrl).ServerType);
                string discoveryData = null;
                Console.WriteLine("discovery: " + connection.RetrieveGatewayDiscoveryData(gateway, AuthenticationFlags.None, ref discoveryData) + ", data '" + discoveryData + "'");
                ServerInfo gatewayServer = connection.DetermineServerType(gateway.LogonPointUrl);
                Console.WriteLine(gateway.LogonPointUrl + ": " + gatewayServer.ServerType + " '" + gatewayServer.GatewayInfo.FriendlyName + "'");

                Console.WriteLine("== VPN authorisation");
                using (VpnAuthContext vpn = connection.CreateVpnAuthContext(gateway, AuthenticationFlags.None))
                {
                    VpnAuthorizationInfo info = vpn.GetAuthorizationInfo();
                    Console.WriteLine(info.m_AuthenticationResult + ", session logon point " + info.m_SessionLogonPointUrl);
                }

                Console.WriteLine("== Failure codes as typed exceptions");
                try
                {
                    using (IAMHttpRequest request = connection.CreateAMHttpRequest())
                    {
                        // FreePort stops its probe before returning, so nothing listens on this
                        // port and the connection fails. The catch below expects that failure to
                        // arrive as an AuthManagerException.
                        request.Uri = new Uri("http://127.0.0.1:" + LoopbackServer.FreePort() + "/");
                        request.GetResponse();
                    }
                }
                catch (AuthManagerException e)
                {
                    Console.WriteLine(e.GetType().Name + " " + e.Result + ": " + e.Message);
                }
                // After Dispose, the next call on the connection is expected to throw
                // ConnectionException; the catch reports its ReasonForFailure.
                connection.Dispose();
                try
                {
                    connection.GetVersion();
                }
                catch (ConnectionException e)
                {
                    Console.WriteLine("after Dispose: " + e.GetType().Name + " " + e.ReasonForFailure);
                }
                ConnectionManager.Uninitialize();
            }
            // Exceptions other than the two caught types leave Main without reaching this return.
            return 0;
        }
    }
}
