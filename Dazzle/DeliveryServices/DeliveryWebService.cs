using System;
using System.IO;
using System.Net;
using Dazzle.DB;
using Dazzle.DeliveryServices.Requests;
using Dazzle.DeliveryServices.Responses;
using Dazzle.Model.Authentication;
using Obrotro.DeliveryServices.Clients.AuthManager;

namespace Dazzle.DeliveryServices
{
    public enum HttpMethod
    {
        GET
    }

    /// <summary>Sends requests to a delivery service over HTTP; an error status comes back as a response.</summary>
    public class BasicDeliveryWebService
    {
        /// <summary>Sends request to url (its own address, or the one the sign-in side gave for it).</summary>
        public DSWebResponse SendAndReceive(DSWebRequest request, Uri url)
        {
            HttpWebRequest web = (HttpWebRequest)WebRequest.Create(url);
            web.Method = request.Method.ToString();
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)web.GetResponse();
            }
            catch (WebException e)
            {
                response = e.Response as HttpWebResponse;
                if (response == null)
                {
                    throw;
                }
            }
            using (response)
            using (MemoryStream content = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(content);
                return new DSWebResponse { Status = response.StatusCode, ContentType = response.ContentType, Content = content.ToArray() };
            }
        }
    }

    /// <summary>Sends requests to a delivery service with the user's sign-in, through the sign-in connection.</summary>
    public class AuthenticatingDeliveryWebService
    {
        private readonly IAuthManagerConnection connection;
        private readonly BasicDeliveryWebService service;

        public AuthenticatingDeliveryWebService(IAuthManagerConnection connection, BasicDeliveryWebService service)
        {
            this.connection = connection;
            this.service = service;
        }

        /// <summary>
        /// Signs the request in (asking the user when allowUi), then sends it to the address the sign-in
        /// side gives. A sign-in that the user cancels comes back as a cancelled response.
        /// </summary>
        public DSWebResponse SendAndReceive(DSWebRequest request, bool allowUi, string purpose, string storeUrl)
        {
            Tracer.DServices.Trace("{0}: {1} {2} (store {3})", purpose, request.Method, request.Uri, storeUrl);
            using (IAuthRequestContext context = connection.CreateRequestContext(request.Uri.ToString(), purpose, Flags(allowUi)))
            {
                AuthenticationResult result = context.Prepare();
                if (result == AuthenticationResult.CancelledByUser)
                {
                    return new DSWebResponse { WasCancelled = true };
                }
                if (result != AuthenticationResult.Continue)
                {
                    throw new WebException("Sign-in for " + request.Uri + " failed: " + result);
                }
                return service.SendAndReceive(request, new Uri(context.GetTranslatedUrl()));
            }
        }

        /// <summary>The address that opens serviceUrl with the user's sign-in; url is left as it is when none is made.</summary>
        public void GenerateTrampolineUrlForAuth(string serviceUrl, bool allowUi, string optionalReferenceUrl, ref string url)
        {
            string trampolineUrl = url;
            AuthenticationResult result = connection.GenerateTrampolineUrl(serviceUrl, Flags(allowUi), optionalReferenceUrl, ref trampolineUrl);
            if (result != AuthenticationResult.AccessSucceeded)
            {
                throw new WebException("No sign-in address for " + serviceUrl + ": " + result);
            }
            url = trampolineUrl;
        }

        private static AuthenticationFlags Flags(bool allowUi)
        {
            return allowUi ? AuthenticationFlags.AllowLogon | AuthenticationFlags.Interactive : AuthenticationFlags.AllowLogon;
        }
    }
}

namespace Dazzle.DeliveryServices.Requests
{
    public class DSWebRequest
    {
        public DSWebRequest(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }

        public HttpMethod Method { get; set; }

        /// <summary>Set by the caller; not sent, as a GET request has no body.</summary>
        public string Content { get; set; }
    }
}

namespace Dazzle.DeliveryServices.Responses
{
    public class DSWebResponse
    {
        public HttpStatusCode Status { get; set; }

        public string ContentType { get; set; }

        public byte[] Content { get; set; }

        /// <summary>The user cancelled the sign-in: nothing was sent.</summary>
        public bool WasCancelled { get; set; }
    }
}
