using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using Dazzle.Model;

namespace Dazzle.Credentials
{
    /// <summary>The kinds of logon a store allows.</summary>
    [Flags]
    public enum CredentialType
    {
        None = 0,
        Nontransparent = 1,
        Integrated = 2,
        SmartCard = 4
    }

    public enum SSOMode
    {
        Disabled,
        Enabled
    }

    public enum CallType
    {
        GetData
    }

    public enum ChangePasswordMethod
    {
        NotAvailable,
        Proxy,
        DirectWithFallback,
        DirectOnly
    }

    /// <summary>A request to a store; its text holds a &lt;Credentials/&gt; element where the user's credentials go.</summary>
    public class Request
    {
        public Request(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }

        public string StringContent { get; set; }
    }

    public class Response
    {
        public Response(byte[] content)
        {
            Content = content;
        }

        public byte[] Content { get; private set; }
    }

    /// <summary>A store refused single sign-on; ErrorHeaders are its reply's headers.</summary>
    public class PnaSSOnException : Exception
    {
        public WebHeaderCollection ErrorHeaders { get; set; }

        public bool WasNoCredentials { get; set; }
    }

    /// <summary>The credentials of one store: asks the user for them and sends the store's requests with them.</summary>
    public interface ICredManager : IDisposable
    {
        CredentialType CredentialType { get; }

        SSOMode SSOMode { get; set; }

        string UserName { get; }

        /// <summary>Sends the request (POST, text/xml) with the credentials in place of &lt;Credentials/&gt;; an HTTP error status raises WebException with the reply.</summary>
        Response ProxyRequest(CallType callType, Request request);

        /// <summary>The manager was made for this enumeration URL.</summary>
        bool IsValidFor(Uri enumUrl);

        void ScrubCredentials(bool includingSaved, bool keepUsername);

        CredChangeStatus PromptUser();

        CredChangeStatus PromptForNewPassword();
    }

    /// <summary>
    /// The stores' credential managers. This program is a console program: the user is asked on the
    /// console (standard error and input), and credentials are held for the run only. The password
    /// goes in the credentials element as the text of &lt;Password&gt;, escaped as XML text.
    /// </summary>
    public static class CredManager
    {
        public static ICredManager GetForStore(string id, string farmName, Uri enumUrl, CredentialType allowedTypes, CallType callType,
            ChangePasswordMethod changePasswordMethod, Uri changePasswordUrl, bool allowSavePassword, bool allowSSO)
        {
            return new ConsoleCredManager(farmName, enumUrl, allowedTypes, allowSSO);
        }

        /// <summary>Sends a smartcard logon request as it is (its credentials element is part of it) and returns the reply.</summary>
        public static string SmartcardSendAndReceiver(Uri url, StringBuilder request)
        {
            using (StreamReader reader = new StreamReader(new MemoryStream(Post(url, request.ToString()))))
            {
                return reader.ReadToEnd();
            }
        }

        private static byte[] Post(Uri url, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            Utils.UpdateUserAgent(request, false);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (MemoryStream content = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(content);
                return content.ToArray();
            }
        }

        private sealed class ConsoleCredManager : ICredManager
        {
            private readonly string farmName;
            private readonly Uri enumUrl;
            private readonly CredentialType allowedTypes;
            private string userName;
            private string password;

            public ConsoleCredManager(string farmName, Uri enumUrl, CredentialType allowedTypes, bool allowSSO)
            {
                this.farmName = farmName;
                this.enumUrl = enumUrl;
                this.allowedTypes = allowedTypes;
                SSOMode = allowSSO ? SSOMode.Enabled : SSOMode.Disabled;
            }

            public CredentialType CredentialType
            {
                get { return (allowedTypes & CredentialType.Nontransparent) != 0 ? CredentialType.Nontransparent : allowedTypes; }
            }

            public SSOMode SSOMode { get; set; }

            public string UserName
            {
                get { return userName; }
            }

            public Response ProxyRequest(CallType callType, Request request)
            {
                Uri url = new Uri(request.Url);
                if (url.IsFile)
                {
                    return new Response(File.ReadAllBytes(url.LocalPath));
                }
                string body = request.StringContent;
                if (password != null)
                {
                    int slash = userName.IndexOf('\\');
                    body = body.Replace("<Credentials/>", "<Credentials><UserName>" + SecurityElement.Escape(userName.Substring(slash + 1))
                        + "</UserName><Password>" + SecurityElement.Escape(password)
                        + "</Password><Domain type=\"NT\">" + SecurityElement.Escape(slash < 0 ? "" : userName.Substring(0, slash))
                        + "</Domain></Credentials>");
                }
                return new Response(Post(url, body));
            }

            public bool IsValidFor(Uri enumUrl)
            {
                return enumUrl == this.enumUrl;
            }

            /// <summary>Nothing is kept beyond the run, so there are no saved credentials apart from these.</summary>
            public void ScrubCredentials(bool includingSaved, bool keepUsername)
            {
                password = null;
                if (!keepUsername)
                {
                    userName = null;
                }
            }

            /// <summary>Asks for the user name (domain\user or user) and the password.</summary>
            public CredChangeStatus PromptUser()
            {
                Console.Error.WriteLine("Log on to {0}", farmName);
                string name = Ask("User name: ");
                string secret = name == null ? null : Ask("Password: ");
                if (secret == null)
                {
                    return CredChangeStatus.Cancelled;
                }
                userName = name;
                password = secret;
                return CredChangeStatus.Changed;
            }

            /// <summary>This program has no way to change a password on the store.</summary>
            public CredChangeStatus PromptForNewPassword()
            {
                Console.Error.WriteLine("The password for {0} must be changed; it cannot be changed from this program.", farmName);
                return CredChangeStatus.Cancelled;
            }

            /// <summary>A line from standard input (null at its end).</summary>
            private static string Ask(string prompt)
            {
                Console.Error.Write(prompt);
                return Console.In.ReadLine();
            }

            public void Dispose()
            {
                ScrubCredentials(true, false);
            }
        }
    }
}
