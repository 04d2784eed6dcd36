using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Dazzle.DB;

namespace Dazzle
{
    public static class Utils
    {
        /// <summary>Appends a new element named name to e and returns it.</summary>
        public static XmlElement AppendChild(this XmlElement e, string name)
        {
            return (XmlElement)e.AppendChild(e.OwnerDocument.CreateElement(name));
        }

        /// <summary>The first direct child element named name, or null.</summary>
        public static XmlElement GetChildByTagName(this XmlElement e, string name)
        {
            return e.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.Name == name);
        }

        /// <summary>The texts of the direct child elements named name.</summary>
        public static IEnumerable<string> GetChildListByTagName(XmlElement e, string name)
        {
            return e.ChildNodes.OfType<XmlElement>().Where(c => c.Name == name).Select(c => c.InnerText).ToList();
        }

        /// <summary>The index just after the first what in s, or -1.</summary>
        public static int IndexOfEnd(this string s, string what)
        {
            int i = s.IndexOf(what, StringComparison.Ordinal);
            return i == -1 ? -1 : i + what.Length;
        }

        /// <summary>The part of s after the last c (all of s when there is none).</summary>
        public static string SubStringAfterLast(string s, char c)
        {
            return s.Substring(s.LastIndexOf(c) + 1);
        }

        /// <summary>"True"/"False" in any case, else null (not set).</summary>
        public static bool? ParseTriState(this string s)
        {
            bool value;
            return bool.TryParse(s, out value) ? value : (bool?)null;
        }

        /// <summary>A hash of text that stands for it (SHA-256, hexadecimal).</summary>
        public static string BigHash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>The names of the single-bit values of flagEnum set in value, joined by '|'.</summary>
        public static string FlagEnumToString(Type flagEnum, uint value)
        {
            IEnumerable<string> names = Enum.GetValues(flagEnum).Cast<object>().Select(Convert.ToUInt32)
                .Where(bit => bit != 0 && (bit & (bit - 1)) == 0 && (value & bit) == bit).Distinct()
                .Select(bit => Enum.GetName(flagEnum, bit));
            return string.Join("|", names);
        }

        /// <summary>Writes text to the file name in dir (made if missing), replacing what was there.</summary>
        public static void DumpToFile(string dir, string name, string text)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, name), text);
        }

        /// <summary>Gives an HTTP request the program's user agent (unless keepExisting and it has one).</summary>
        public static void UpdateUserAgent(WebRequest request, bool keepExisting)
        {
            HttpWebRequest http = request as HttpWebRequest;
            if (http != null && !(keepExisting && http.UserAgent != null))
            {
                http.UserAgent = "SelfService/" + typeof(Utils).Assembly.GetName().Version;
            }
        }

        /// <summary>The text at uri (http, https or file), read within timeout.</summary>
        public static string TimedWebClientDownloadString(Uri uri, TimeSpan timeout)
        {
            WebRequest request = WebRequest.Create(uri);
            request.Timeout = (int)timeout.TotalMilliseconds;
            UpdateUserAgent(request, false);
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// One command line of args from start on: an argument that is empty or holds a space, tab
        /// or quote is put in quotes, its quotes escaped with a backslash.
        /// </summary>
        public static string ToArgList(IList<string> args, int start = 0)
        {
            return string.Join(" ", args.Skip(start).Select(a => a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0
                ? a : "\"" + a.Replace("\"", "\\\"") + "\""));
        }

        /// <summary>
        /// The arguments of a command line, as ToArgList writes them: separated by white space, a
        /// quoted argument may hold white space, and \" is a quote within an argument.
        /// </summary>
        public static string[] Tokenize(string commandLine)
        {
            List<string> tokens = new List<string>();
            StringBuilder token = null;
            bool quoted = false;
            for (int i = 0; i < commandLine.Length; i++)
            {
                char c = commandLine[i];
                if (!quoted && char.IsWhiteSpace(c))
                {
                    if (token != null)
                    {
                        tokens.Add(token.ToString());
                        token = null;
                    }
                    continue;
                }
                token = token ?? new StringBuilder();
                if (c == '\\' && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
                {
                    token.Append('"');
                    i++;
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                }
                else
                {
                    token.Append(c);
                }
            }
            if (token != null)
            {
                tokens.Add(token.ToString());
            }
            return tokens.ToArray();
        }

        /// <summary>The items for a trace line: [a, b, c].</summary>
        public static string DumpList(IList<string> items)
        {
            return items == null ? "null" : "[" + string.Join(", ", items) + "]";
        }

        /// <summary>
        /// Runs action on a thread of its own and returns at once; an exception it throws goes to
        /// onError (null: the trace). The program does not end before the action has.
        /// </summary>
        public static void FireAndForget(Action action, Action<Exception> onError)
        {
            new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    if (onError != null)
                    {
                        onError(e);
                    }
                    else
                    {
                        Tracer.Misc.Error(e, "Background action failed");
                    }
                }
            }).Start();
        }

        public static bool IsDemoResource(string rid)
        {
            return Config.DemoResources.Split(';').Contains(rid);
        }

        /// <summary>
        /// The registry key name of a new store: the letters and digits of its name, in lower case
        /// (the registry gives key names back in any case).
        /// </summary>
        public static string StoreIdFromStoreName(string name)
        {
            StringBuilder id = new StringBuilder();
            foreach (char c in name.ToLowerInvariant())
            {
                if (char.IsLetterOrDigit(c))
                {
                    id.Append(c);
                }
            }
            return id.Length == 0 ? "store" : id.ToString();
        }

        /// <summary>The user's Start menu: Start Menu under the roaming application data, as Windows lays it out.</summary>
        public static string GetCurrentUserStartMenuDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu");
        }

        public static string GetCurrentUserProgramsDir()
        {
            return Path.Combine(GetCurrentUserStartMenuDir(), "Programs");
        }

        /// <summary>The Start menu of all users: Start Menu under the common application data.</summary>
        public static string GetAllUsersStartMenuDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "Start Menu");
        }

        public static string GetAllUsersProgramsDir()
        {
            return Path.Combine(GetAllUsersStartMenuDir(), "Programs");
        }

        /// <summary>
        /// s with each %NAME% replaced by the environment variable NAME in any case, as Windows matches them;
        /// LOCALAPPDATA and APPDATA, when not set, by the user's local and roaming application data folders.
        /// An unknown name stays as it is.
        /// </summary>
        public static string ExpandEnvironmentVariables(string s)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "LOCALAPPDATA", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) },
                { "APPDATA", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) }
            };
            foreach (System.Collections.DictionaryEntry variable in Environment.GetEnvironmentVariables())
            {
                values[(string)variable.Key] = (string)variable.Value;
            }
            string value;
            return s == null ? null : Regex.Replace(s, "%([^%]+)%", m => values.TryGetValue(m.Groups[1].Value, out value) ? value : m.Value);
        }
    }

    public static class ListUtils
    {
        public static void ReplaceContents<T>(IList<T> target, IEnumerable<T> source)
        {
            List<T> items = source.ToList();
            target.Clear();
            foreach (T item in items)
            {
                target.Add(item);
            }
        }
    }
}
