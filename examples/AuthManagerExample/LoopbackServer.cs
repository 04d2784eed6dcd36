/*
 * A small HTTP server on 127.0.0.1 and a free port, answering each request with a given handler.
 * The example and the tests use it.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AuthManagerExample
{
    public class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public LoopbackServer(Action<HttpListenerContext> handler)
        {
            BaseUrl = "http://127.0.0.1:" + FreePort() + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); } catch { return; }
                    handler(context);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public string BaseUrl { get; private set; }

        /// <summary>A port on 127.0.0.1 that nothing listens on at the moment.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
