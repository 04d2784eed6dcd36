using System;
using System.IO;
using System.Net;
using Dazzle.DB;

namespace Dazzle.Streaming
{
    public enum PackageStatus
    {
        NotRecieved,
        Recieved
    }

    /// <summary>The packages of the streamed applications: offline ones received here, online ones on the store's side.</summary>
    public sealed class RadeDeployDownloader
    {
        public static readonly RadeDeployDownloader Instance = new RadeDeployDownloader();

        private RadeDeployDownloader()
        {
        }

        /// <summary>Recieved when the offline application's deployment record names a package that is on this machine.</summary>
        public PackageStatus GetPackageStatusForLaunch(string offlineId)
        {
            string package, initialApp, friendlyName;
            if (RadeUtils.GetOfflineAppData(offlineId, out package, out initialApp, out friendlyName) && Exists(package))
            {
                return PackageStatus.Recieved;
            }
            return PackageStatus.NotRecieved;
        }

        /// <summary>True when the package that a store's RAD file names on the store's side (PackageRemoteLocation) can be reached.</summary>
        public bool CheckPackageAvailableForOnlineLaunch(string radFile)
        {
            string package;
            return RadeUtils.ParseRadFile(radFile).TryGetValue("PackageRemoteLocation", out package) && Exists(package);
        }

        /// <summary>A local or shared path, or a file or web URL, that answers.</summary>
        private static bool Exists(string location)
        {
            Uri uri;
            if (!Uri.TryCreate(location, UriKind.Absolute, out uri) || uri.IsFile)
            {
                string path = uri != null ? uri.LocalPath : location;
                return File.Exists(path) || Directory.Exists(path);
            }
            try
            {
                WebRequest request = WebRequest.Create(uri);
                request.Method = "HEAD";
                using (request.GetResponse())
                {
                    return true;
                }
            }
            catch (WebException e)
            {
                Tracer.Launch.Error(e, "Package {0} cannot be reached", location);
                return false;
            }
        }
    }
}
