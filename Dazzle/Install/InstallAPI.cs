using System;
using System.Collections.Generic;
using System.Linq;
using Dazzle.Model;

namespace Dazzle.Install
{
    /// <summary>Installs resources on this machine (shortcuts, uninstall entry, file types).</summary>
    public static class InstallAPI
    {
        /// <summary>
        /// The client type a description's keywords name instead of the store's: a keyword that is a
        /// client type of the form application/xxx (a mobile application's), or null.
        /// </summary>
        public static string ImpliedClientTypeFromKeywords(string[] keywords)
        {
            return keywords == null ? null : keywords.FirstOrDefault(k => k.StartsWith("application/", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A client of one of the types runs here. Not written yet: it comes with the installing side.</summary>
        public static bool HaveSuitableClient(IResource resource, ClientTypes clientTypes)
        {
            throw new NotImplementedException();
        }

        /// <summary>Carries out the job. Not written yet: it comes with the installing side.</summary>
        public static InstallerJob.Status Install(InstallerJob job)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>Installs of resources launched through ICA or streaming.</summary>
    public static class XenAppInstaller
    {
        /// <summary>
        /// The launcher's arguments that start the resource inName of the store in rid (store@@inName)
        /// through ICA: -s store -ica [-preLaunch] inName -ObrotroID rid [-cmdline cmdline].
        /// </summary>
        public static string GetIcaLaunchString(string rid, string inName, string cmdline = null, bool isPreLaunchSession = false)
        {
            List<string> args = new List<string> { "-s", rid.Substring(0, rid.IndexOf("@@", StringComparison.Ordinal)), "-ica" };
            if (isPreLaunchSession)
            {
                args.Add("-preLaunch");
            }
            args.Add(inName);
            args.Add("-ObrotroID");
            args.Add(rid);
            return Utils.ToArgList(args) + (cmdline == null ? "" : " -cmdline " + cmdline);
        }

        /// <summary>Fills the job's launcher arguments. Not written yet: it comes with the installing side.</summary>
        public static bool ConfigureTemplate(InstallerJob job, ref bool preferOffline)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>Installs of content resources.</summary>
    public static class ContentInstaller
    {
        /// <summary>Fills the job's launcher arguments. Not written yet: it comes with the installing side.</summary>
        public static bool ConfigureTemplate(InstallerJob job)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>A resource's icon as .ico file bytes, with the name it is shown under.</summary>
    public class IconFromRawBytes
    {
        public IconFromRawBytes(byte[] data, string name)
        {
            Data = data;
            Name = name;
        }

        public byte[] Data { get; private set; }

        public string Name { get; private set; }
    }

    /// <summary>The program that opens a file extension.</summary>
    public class DazzleFileTypeAssociation
    {
        public DazzleFileTypeAssociation(string extension)
        {
            Extension = extension;
        }

        public string Extension { get; private set; }

        /// <summary>The ProgID that opens the extension. Not written yet: it comes with the installing side.</summary>
        public string DefaultApp
        {
            get { throw new NotImplementedException(); }
        }
    }
}
