/*
 * Stand-in for a PNAgent server: the published-application server that the PNAgent store (Dazzle.PNAgent)
 * talks to. `PNAgentServer.exe <port> [<data file>]` listens on http://127.0.0.1:<port>/ and
 * builds every answer from the request and the data file (default: pnagent-data.xml beside it,
 * read again at each request): GET /Obrotro/PNAgent/config.xml; POST enum (all applications, or one with
 * just the details asked, icons as raw IconData or the legacy 16-colour form), launch (an ICA
 * file, a RAD file for streamed applications, an ICA file that reconnects a session; "busy,
 * retry" while an application prepares) and reconnect (the user's sessions); GET content/<name>
 * answers a content application's address (its sign-on URL). Missing or wrong
 * credentials, and accounts that may not log on, are refused with status 403 and a DPErrorId
 * header. The password comes in the credentials element as the text of <Password>.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace PNAgentServer
{
    internal static class Program
    {
        private const string BasePath = "/Obrotro/PNAgent/";

        /// <summary>The DPErrorId that refuses an account in each state.</summary>
        private static readonly Dictionary<string, string> AccountStateErrors = new Dictionary<string, string>
        {
            { "mustchange", "CharlotteErrorCredentialsMustChange" },
            { "expired", "CharlotteErrorCredentialsExpired" },
            { "locked", "CharlotteErrorAccountLockedOut" },
            { "disabled", "CharlotteErrorAccountDisabled" },
            { "logonhours", "CharlotteErrorInvalidLogonHours" }
        };

        /// <summary>The legacy icon's palette.</summary>
        private static readonly Color[] Palette =
        {
            Color.FromArgb(0, 0, 0), Color.FromArgb(128, 0, 0), Color.FromArgb(0, 128, 0), Color.FromArgb(128, 128, 0),
            Color.FromArgb(0, 0, 128), Color.FromArgb(128, 0, 128), Color.FromArgb(0, 128, 128), Color.FromArgb(128, 128, 128),
            Color.FromArgb(192, 192, 192), Color.FromArgb(255, 0, 0), Color.FromArgb(0, 255, 0), Color.FromArgb(255, 255, 0),
            Color.FromArgb(0, 0, 255), Color.FromArgb(255, 0, 255), Color.FromArgb(0, 255, 255), Color.FromArgb(255, 255, 255)
        };

        private static XmlElement data;
        private static string dataDirectory;

        /// <summary>Launches of applications that are preparing: retry key, the time they are ready.</summary>
        private static readonly Dictionary<string, DateTime> preparing = new Dictionary<string, DateTime>();

        private sealed class Reply
        {
            public int Status = 200;
            public string Body = "";
            public string ContentType = "text/xml; charset=utf-8";
            public WebHeaderCollection Headers = new WebHeaderCollection();
        }

        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: PNAgentServer.exe <port> [<data file>]");
                return 1;
            }
            string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pnagent-data.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            data = doc.DocumentElement;
            dataDirectory = Path.GetDirectoryName(Path.GetFullPath(file));
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("PNAgent stand-in listening on http://127.0.0.1:{0}/ with {1}", args[0], file);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                Reply reply;
                try
                {
                    doc.Load(file);
                    data = doc.DocumentElement;
                    reply = Answer(context.Request);
                }
                catch (Exception e)
                {
                    reply = new Reply { Status = e is XmlException ? 400 : 500, Body = e.Message, ContentType = "text/plain" };
                }
                Console.WriteLine("{0} {1} -> {2} {3}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, reply.Status, reply.Headers["DPErrorId"]);
                byte[] body = Encoding.UTF8.GetBytes(reply.Body);
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                context.Response.Headers.Add(reply.Headers);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        private static Reply Answer(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            if (request.HttpMethod == "GET" && path == BasePath + "config.xml")
            {
                return new Reply { Body = ConfigXml(request.Url.GetLeftPart(UriPartial.Authority) + BasePath) };
            }
            if (request.HttpMethod == "GET" && path.StartsWith(BasePath + "content/"))
            {
                XmlElement content = Elements("Applications/Application").FirstOrDefault(a => a.HasAttribute("contentAddress")
                    && a.GetAttribute("name") == path.Substring((BasePath + "content/").Length));
                return content == null ? Refuse(404, "AppRemoved") : new Reply { Body = content.GetAttribute("contentAddress"), ContentType = "text/plain; charset=utf-8" };
            }
            if (request.HttpMethod != "POST" || !new[] { "enum", "launch", "reconnect" }.Contains(path.Substring(Math.Min(path.Length, BasePath.Length))))
            {
                return new Reply { Status = 404, Body = "Not found", ContentType = "text/plain" };
            }
            XmlDocument doc = new XmlDocument { XmlResolver = null };
            doc.Load(request.InputStream);
            Reply refusal;
            XmlElement user = LogOn(doc, out refusal);
            if (user == null)
            {
                return refusal;
            }
            switch (path.Substring(BasePath.Length))
            {
                case "enum":
                    return new Reply { Body = Enumerate((XmlElement)doc.GetElementsByTagName("RequestAppData")[0]) };
                case "reconnect":
                    return new Reply { Body = SessionList((XmlElement)doc.GetElementsByTagName("RequestReconnectSessionData")[0], user) };
                default:
                    return Launch(doc.DocumentElement, user);
            }
        }

        private static string ConfigXml(string baseUrl)
        {
            XmlElement settings = Child(data, "Config");
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<PNAgent_Configuration>\n  <Request>\n"
                + "    <Enumeration><Location>" + baseUrl + "enum</Location></Enumeration>\n"
                + "    <Resource><Location>" + baseUrl + "launch</Location></Resource>\n"
                + "    <Reconnect><Location>" + baseUrl + "reconnect</Location></Reconnect>\n  </Request>\n"
                + "  <Logon><LogonMethod>" + settings.GetAttribute("logonMethod") + "</LogonMethod><EnableSavePassword>"
                + settings.GetAttribute("enableSavePassword") + "</EnableSavePassword></Logon>\n"
                + "  <ChangePassword><Allow>" + settings.GetAttribute("changePasswordAllow") + "</Allow><Method>"
                + settings.GetAttribute("changePasswordMethod") + "</Method></ChangePassword>\n  <FolderDisplay>\n"
                + "    <StartMenuDisplay><Enabled>" + settings.GetAttribute("startMenuDisplay") + "</Enabled><RootFolder>"
                + settings.GetAttribute("startMenuRootFolder") + "</RootFolder></StartMenuDisplay>\n"
                + "    <DesktopDisplay><Enabled>" + settings.GetAttribute("desktopDisplay") + "</Enabled></DesktopDisplay>\n"
                + "  </FolderDisplay>\n</PNAgent_Configuration>\n";
        }

        /// <summary>The user the request's credentials log on, or null and the refusal.</summary>
        private static XmlElement LogOn(XmlDocument request, out Reply refusal)
        {
            XmlElement credentials = (XmlElement)request.GetElementsByTagName("Credentials")[0];
            XmlElement password = Child(credentials, "Password");
            string name = Text(credentials, "UserName");
            string domain = Text(credentials, "Domain");
            XmlElement user = Elements("Users/User").FirstOrDefault(u => string.Equals(u.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase)
                && (string.IsNullOrEmpty(domain) || string.Equals(u.GetAttribute("domain"), domain, StringComparison.OrdinalIgnoreCase)));
            // The password is compared as plain text with the data file's value, and an empty
            // Domain matches a user of any domain. A real PNAgent server checks the credentials
            // against its domain rather than a local file.
            string error = user == null || password == null || password.InnerText != user.GetAttribute("password")
                ? "CharlotteErrorBadCredentials" : user.GetAttribute("state") == "" ? null : AccountStateErrors[user.GetAttribute("state")];
            refusal = Refuse(403, error);
            return error == null ? user : null;
        }

        private static Reply Refuse(int status, string errorId)
        {
            Reply reply = new Reply { Status = status, Body = "Refused: " + errorId, ContentType = "text/plain" };
            if (errorId != null)
            {
                reply.Headers["DPErrorId"] = errorId;
            }
            return reply;
        }

        /// <summary>The applications in scope (all, the prelaunch ones, or the one named) with the details asked for.</summary>
        private static string Enumerate(XmlElement request)
        {
            bool prelaunch = request.GetElementsByTagName("*").Cast<XmlElement>()
                .Any(e => (e.Name == "Scope" || e.Name == "ClientCookie") && e.InnerText == "$PRELAUNCH$");
            string appName = Text(request, "AppName");
            HashSet<string> details = new HashSet<string>(Children(request, "DesiredDetails").Select(e => e.InnerText));
            List<int> sizes = Children(request, "DesiredIconData").Select(e => int.Parse(e.GetAttribute("size"))).ToList();
            XmlDocument doc = new XmlDocument();
            XmlElement set = Add(Add(doc, "NFuseProtocol"), "AppDataSet");
            doc.DocumentElement.SetAttribute("version", "4.1");
            foreach (XmlElement app in Elements("Applications/Application").Where(a => appName == null
                ? Flag(a, "prelaunch") == (prelaunch ? "true" : "false") : a.GetAttribute("name") == appName))
            {
                AddAppData(set, app, details, sizes);
            }
            return doc.OuterXml;
        }

        private static void AddAppData(XmlElement set, XmlElement app, HashSet<string> details, List<int> sizes)
        {
            bool defaults = details.Contains("defaults");
            bool content = app.GetAttribute("type") == "content";
            XmlElement appData = Add(set, "AppData");
            Add(appData, "InName", app.GetAttribute("name"));
            if (defaults)
            {
                Add(appData, "FName", app.GetAttribute("title"));
            }
            XmlElement appDetails = Add(appData, "Details");
            XmlElement settings = Add(appDetails, content ? "ContentSettings" : "Settings");
            if (!content)
            {
                settings.SetAttribute("appisdisabled", Flag(app, "disabled"));
                settings.SetAttribute("appisdesktop", Flag(app, "desktop"));
            }
            if (defaults)
            {
                if (app.HasAttribute("folder"))
                {
                    Add(settings, "Folder", app.GetAttribute("folder"));
                }
                Add(settings, "Description", app.GetAttribute("description"));
                Add(settings, "AppOnDesktop").SetAttribute("value", Flag(app, "appOnDesktop"));
                Add(settings, "AppInStartmenu", app.GetAttribute("startMenuFolder")).SetAttribute("value", Flag(app, "appInStartmenu"));
                if (content)
                {
                    Add(settings, "ContentAddress", app.GetAttribute("contentAddress"));
                }
                foreach (string clientType in ClientTypes(app))
                {
                    Add(appData, "ClientType", clientType);
                }
            }
            if (app.HasAttribute("icon"))
            {
                AddIcons(appDetails, app, details.Contains("icon"), sizes);
            }
            if (details.Contains("file-type"))
            {
                foreach (XmlElement fileType in Children(app, "FileType"))
                {
                    XmlElement type = Add(appData, "FileType");
                    type.SetAttribute("name", fileType.GetAttribute("name"));
                    Add(type, "Description", fileType.GetAttribute("description"));
                    Add(type, "Parameters", fileType.GetAttribute("parameters"));
                    foreach (string extension in fileType.GetAttribute("extensions").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        Add(type, "FileExtension", extension);
                    }
                }
            }
            if (details.Contains("rade-offline-mode"))
            {
                Add(appData, "RadeOfflineMode", app.HasAttribute("radeOfflineMode") ? app.GetAttribute("radeOfflineMode") : "none");
            }
        }

        /// <summary>Raw IconData of each size asked (16, 32, 48) for a raw icon; the legacy form when asked, and for a legacy icon in place of sizes.</summary>
        private static void AddIcons(XmlElement appDetails, XmlElement app, bool legacyAsked, List<int> sizes)
        {
            bool legacyOnly = app.GetAttribute("iconForm") == "legacy";
            using (Bitmap image = new Bitmap(Path.Combine(dataDirectory, app.GetAttribute("icon"))))
            {
                foreach (int size in sizes.Where(s => !legacyOnly && (s == 16 || s == 32 || s == 48)).Distinct())
                {
                    XmlElement iconData = Add(appDetails, "IconData", RawIcon(image, size));
                    iconData.SetAttribute("size", size.ToString());
                    iconData.SetAttribute("bpp", "32");
                    iconData.SetAttribute("format", "raw");
                }
                if (legacyAsked || legacyOnly && sizes.Count > 0)
                {
                    Add(appDetails, "Icon", LegacyIcon(image));
                }
            }
        }

        /// <summary>Base64 of the AND mask (rows top-down, 1 = transparent, rows padded to 32 bits) and the B,G,R,A pixels, zero-padded to whole groups of three bytes.</summary>
        private static string RawIcon(Bitmap image, int size)
        {
            using (Bitmap icon = Scaled(image, size))
            {
                int stride = (size + 31) / 32 * 4;
                byte[] bytes = new byte[(stride * size + size * size * 4 + 2) / 3 * 3];
                for (int y = 0; y < size; y++)
                {
                    for (int x = 0; x < size; x++)
                    {
                        Color c = icon.GetPixel(x, y);
                        int pixel = stride * size + (y * size + x) * 4;
                        bytes[y * stride + x / 8] |= (byte)(c.A < 128 ? 0x80 >> (x % 8) : 0);
                        bytes[pixel] = c.B;
                        bytes[pixel + 1] = c.G;
                        bytes[pixel + 2] = c.R;
                        bytes[pixel + 3] = c.A;
                    }
                }
                return Convert.ToBase64String(bytes);
            }
        }

        /// <summary>32x32: a mask (1 bit a pixel, 1 = transparent) and 4-bit palette indices (even pixel in the high nibble), each nibble sent as 'A' + nibble.</summary>
        private static string LegacyIcon(Bitmap image)
        {
            byte[] bytes = new byte[128 + 512];
            using (Bitmap icon = Scaled(image, 32))
            {
                for (int i = 0; i < 32 * 32; i++)
                {
                    Color c = icon.GetPixel(i % 32, i / 32);
                    int index = Enumerable.Range(0, 16).OrderBy(p => Math.Pow(Palette[p].R - c.R, 2) + Math.Pow(Palette[p].G - c.G, 2) + Math.Pow(Palette[p].B - c.B, 2)).First();
                    bytes[i / 8] |= (byte)(c.A < 128 ? 0x80 >> (i % 8) : 0);
                    bytes[128 + i / 2] |= (byte)(c.A < 128 ? 0 : i % 2 == 0 ? index << 4 : index);
                }
            }
            return string.Concat(bytes.Select(b => new string(new[] { (char)('A' + (b >> 4)), (char)('A' + (b & 15)) })));
        }

        private static Bitmap Scaled(Image image, int size)
        {
            Bitmap scaled = new Bitmap(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(scaled))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, 0, 0, size, size);
            }
            return scaled;
        }

        /// <summary>An ICA file, a RAD file, or a reconnect ICA file (HostId and SessionId given) for the resource asked for.</summary>
        private static Reply Launch(XmlElement request, XmlElement user)
        {
            string name = Text(request, "Resource");
            XmlElement app = Elements("Applications/Application").FirstOrDefault(a => a.GetAttribute("name") == name);
            if (app == null)
            {
                return Refuse(404, "AppRemoved");
            }
            string hostId = Text(request, "HostId");
            if (hostId != null)
            {
                bool found = Elements("Sessions/Session").Any(s => s.GetAttribute("user") == user.GetAttribute("name")
                    && s.GetAttribute("application") == name && s.GetAttribute("host") == hostId && s.GetAttribute("id") == Text(request, "SessionId"));
                return found ? IcaFile(app, hostId) : Refuse(404, null);
            }
            string clientType = Text(request, "ClientType");
            if (!ClientTypes(app).Contains(clientType))
            {
                return Refuse(400, null);
            }
            if (clientType == "rade")
            {
                return new Reply
                {
                    ContentType = "application/x-rad",
                    Body = "[RADE]\r\nBrowserName=" + name + "\r\nFriendlyName=" + app.GetAttribute("title") + "\r\nInitialApp="
                        + app.GetAttribute("initialApp") + "\r\nPackageRemoteLocation=" + Package(app) + "\r\nRemoveRadFile=no\r\nExtraCmdLine=%*\r\n"
                };
            }
            int prepareSeconds;
            if (int.TryParse(app.GetAttribute("prepareSeconds"), out prepareSeconds))
            {
                string key = Text(request, "retryKey");
                if (key == null || !preparing.ContainsKey(key))
                {
                    key = Guid.NewGuid().ToString("N");
                    preparing[key] = DateTime.UtcNow.AddSeconds(prepareSeconds);
                }
                TimeSpan wait = preparing[key] - DateTime.UtcNow;
                if (wait > TimeSpan.Zero)
                {
                    Reply busy = Refuse(503, "ResourceUnavailable");
                    busy.Headers["Retry-After"] = ((int)Math.Ceiling(wait.TotalSeconds)).ToString();
                    busy.Headers["RetryKey"] = key;
                    return busy;
                }
                preparing.Remove(key);
            }
            return IcaFile(app, app.GetAttribute("host"));
        }

        /// <summary>The streamed application's package: a path or share as given, or a file beside the data file.</summary>
        private static string Package(XmlElement app)
        {
            string package = app.GetAttribute("package");
            return package.StartsWith(@"\\") || Path.IsPathRooted(package) ? package : Path.Combine(dataDirectory, package);
        }

        private static Reply IcaFile(XmlElement app, string hostId)
        {
            string title = app.GetAttribute("title");
            string address = Elements("Hosts/Host").First(h => h.GetAttribute("id") == hostId).GetAttribute("address");
            return new Reply
            {
                ContentType = "application/x-ica",
                Body = "[WFClient]\r\nVersion=2\r\n\r\n[" + title + "]\r\nAddress=" + address
                    + "\r\nInitialProgram=#" + app.GetAttribute("name") + "\r\nLaunchReference="
                    + Guid.NewGuid().ToString("N").ToUpperInvariant() + "\r\n"
            };
        }

        /// <summary>The user's sessions in the states asked for.</summary>
        private static string SessionList(XmlElement request, XmlElement user)
        {
            HashSet<string> states = new HashSet<string>(Children(request, "SessionType").Select(e => e.InnerText));
            XmlDocument doc = new XmlDocument();
            XmlElement set = Add(Add(doc, "NFuseProtocol"), "AppDataSet");
            foreach (XmlElement session in Elements("Sessions/Session").Where(s => s.GetAttribute("user") == user.GetAttribute("name") && states.Contains(s.GetAttribute("state"))))
            {
                XmlElement appData = Add(set, "AppData");
                Add(appData, "SessionId", session.GetAttribute("id"));
                Add(appData, "InName", session.GetAttribute("application"));
                Add(appData, "HostId", session.GetAttribute("host"));
            }
            return doc.OuterXml;
        }

        private static IEnumerable<string> ClientTypes(XmlElement app)
        {
            return app.GetAttribute("clientTypes").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Flag(XmlElement e, string name)
        {
            return e.GetAttribute(name) == "true" ? "true" : "false";
        }

        private static IEnumerable<XmlElement> Elements(string path)
        {
            return data.SelectNodes(path).Cast<XmlElement>();
        }

        private static IEnumerable<XmlElement> Children(XmlElement e, string name)
        {
            return e.ChildNodes.OfType<XmlElement>().Where(c => c.Name == name);
        }

        private static XmlElement Child(XmlElement e, string name)
        {
            return e == null ? null : Children(e, name).FirstOrDefault();
        }

        private static string Text(XmlElement e, string name)
        {
            XmlElement child = Child(e, name);
            return child == null ? null : child.InnerText;
        }

        private static XmlElement Add(XmlNode parent, string name, string text = null)
        {
            XmlElement e = (parent as XmlDocument ?? parent.OwnerDocument).CreateElement(name);
            e.InnerText = text ?? "";
            parent.AppendChild(e);
            return e;
        }
    }
}
