using System;
using Obrotro.DeliveryServices.Clients.AuthManager;

namespace Dazzle.Model.Authentication
{
    /// <summary>The program's connection to the sign-in SDK.</summary>
    public interface IAuthManagerConnection
    {
        /// <summary>A context that authenticates one request to url, made for service (e.g. "PNA").</summary>
        IAuthRequestContext CreateRequestContext(string url, string service, AuthenticationFlags flags);

        /// <summary>The URL that opens serviceUrl with the user's sign-in (AccessSucceeded when made).</summary>
        AuthenticationResult GenerateTrampolineUrl(string serviceUrl, AuthenticationFlags flags, string optionalReferenceUrl, ref string trampolineUrl);
    }

    /// <summary>One request as the sign-in side sees it.</summary>
    public interface IAuthRequestContext : IDisposable
    {
        /// <summary>Continue: the request may go ahead.</summary>
        AuthenticationResult Prepare();

        /// <summary>The URL the request is to be sent to.</summary>
        string GetTranslatedUrl();
    }

    /// <summary>Opens the program's connection to the sign-in SDK (ConnectionManager, Connection, RequestContext).</summary>
    public static class AuthManager
    {
        private const string ClientName = "SelfService";
        private static readonly object initializeLock = new object();
        private static bool initialized;

        /// <summary>Starts the SDK on first use, then opens a connection.</summary>
        public static IAuthManagerConnection CreateConnection()
        {
            lock (initializeLock)
            {
                if (!initialized)
                {
                    ConnectionManager.Initialize();
                    initialized = true;
                }
            }
            return new AuthManagerConnection(ConnectionManager.CreateConnection(ClientName));
        }

        private sealed class AuthManagerConnection : IAuthManagerConnection
        {
            private readonly Connection connection;

            public AuthManagerConnection(Connection connection)
            {
                this.connection = connection;
            }

            public IAuthRequestContext CreateRequestContext(string url, string service, AuthenticationFlags flags)
            {
                return new AuthRequestContext(connection.CreateRequestContext(url, flags));
            }

            public AuthenticationResult GenerateTrampolineUrl(string serviceUrl, AuthenticationFlags flags, string optionalReferenceUrl, ref string trampolineUrl)
            {
                return connection.GenerateTrampolineUrl(serviceUrl, flags, optionalReferenceUrl, ref trampolineUrl);
            }
        }

        private sealed class AuthRequestContext : IAuthRequestContext
        {
            private readonly RequestContext context;

            public AuthRequestContext(RequestContext context)
            {
                this.context = context;
            }

            public AuthenticationResult Prepare()
            {
                return context.Prepare(null);
            }

            public string GetTranslatedUrl()
            {
                return context.GetTranslatedUrl();
            }

            public void Dispose()
            {
                context.Dispose();
            }
        }
    }
}
