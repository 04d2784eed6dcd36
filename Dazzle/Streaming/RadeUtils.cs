using System;
using System.Collections.Generic;
using System.IO;
using Dazzle.DB;

namespace Dazzle.Streaming
{
    /// <summary>
    /// The offline (streamed) applications deployed on this machine. Each has a deployment record:
    /// the RAD file of the application as its store gave it, kept as
    /// &lt;CacheDirectory&gt;/Rade/&lt;offline id&gt;.rad, whose PackageLocation names the package
    /// received here and PackageRemoteLocation the package on the store's side.
    /// </summary>
    public static class RadeUtils
    {
        public static string DeploymentFile(string offlineId)
        {
            return Path.Combine(Config.CacheDirectory, "Rade", offlineId + ".rad");
        }

        public static string GetRemotePackageLocation(string offlineId)
        {
            string location;
            return ReadDeployment(offlineId).TryGetValue("PackageRemoteLocation", out location) ? location : null;
        }

        /// <summary>The local package, initial application and name of a deployed offline application.</summary>
        public static bool GetOfflineAppData(string offlineId, out string packageLocalLocation, out string initialApp, out string friendlyName)
        {
            IDictionary<string, string> values = ReadDeployment(offlineId);
            values.TryGetValue("InitialApp", out initialApp);
            values.TryGetValue("FriendlyName", out friendlyName);
            return values.TryGetValue("PackageLocation", out packageLocalLocation);
        }

        /// <summary>The Name=Value lines of a RAD file (section headers and other lines are skipped).</summary>
        public static IDictionary<string, string> ParseRadFile(string content)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = line.IndexOf('=');
                if (i > 0 && !line.StartsWith("["))
                {
                    values[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
            }
            return values;
        }

        private static IDictionary<string, string> ReadDeployment(string offlineId)
        {
            string file = DeploymentFile(offlineId);
            if (!File.Exists(file))
            {
                Tracer.Launch.Trace("No deployment record {0}", file);
                return new Dictionary<string, string>();
            }
            return ParseRadFile(File.ReadAllText(file));
        }
    }
}
