using Dazzle.DB;
using Dazzle.Model;
using Dazzle.Model.Authentication;
using Microsoft.Win32;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using System;

namespace Dazzle.PNAgent
{
  public class PNAProviderFactory : IProviderFactory
  {
    public const string PROVIDER_TYPE = "PNA";
    public static IAuthManagerConnection AuthConnection;

    private const string PNAUrlSuffix = "/Obrotro/PNAgent/config.xml";

    public static PNAProviderFactory Static { get; private set; }

    public static void InitStaticReference (IAuthManagerConnection authManagerConnection)
    {
      Static = new PNAProviderFactory(authManagerConnection);
    }

    private PNAProviderFactory (IAuthManagerConnection authManagerConnection)
    {
      AuthConnection = authManagerConnection;
    }

    public IProvider Load (IGlobalState mstate, RegistryKey key)
    {
      object o = key.GetValue("type", null);
      if (o != null && o is string && (string)o == PROVIDER_TYPE)
      {
        return PNAgentClient.LoadPNAgentClient(mstate, key);
      }
      else
      {
        return null;
      }
    }

    public IProvider Create (IGlobalState state, RegistryKey parentKey, string name, string configUrl, string fromAdmin)
    {
      using (Tracer.PNA.Block("PNAProviderFactoryCreate name={0} configURL={1} parentKey={2}", name, configUrl, parentKey))
      {
        if (!ValidateURLFormat(configUrl)) return null;
        Uri configUri = new Uri(configUrl);
        PNAgentClient provider;
        string keyBaseName = Utils.StoreIdFromStoreName(name);
        string key = keyBaseName;
        int index = 0;
        // Increment the index at the end until there is no key in the registry at key(index).
        string[] subkeyNames = parentKey.GetSubKeyNames();

        // case insensitive compare requested
        IList<string> lowerKeys = new List<string>();
        foreach (string s in subkeyNames)
          lowerKeys.Add(s.ToLower());

        while (lowerKeys.Contains(key))
        {
          index++;
          key = keyBaseName + index;
        }

        // Use CreateSubKey, not OpenSubKey, to make sure the key really does exist afterwards
        using (RegistryKey subkey = parentKey.CreateSubKey(key))
        {
          Tracer.PNA.Trace("Create site at regkey {0}", subkey == null ? null : subkey.ToString());
          provider = PNAgentClient.CreatePNAgentClient(state, subkey, name, configUri, fromAdmin);
        }
        return provider;
      }
    }

    public bool ValidateURLFormat (string configURL)
    {
      try
      {
        if (configURL == null) return false;
        Uri uri;
        try
        {
          uri = new Uri(configURL);
        }
        catch (Exception)
        {
          return false; // bad url
        }
        if (!ValidScheme(uri.Scheme)) return false;
        if (uri.Segments[uri.Segments.Length - 1].EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
          return true;
        return false;
      } catch (Exception) {
        return false;
      }
    }


    public ValidateURLStatus ValidateURLEnteredByUser (string configURL, out string actualUrlValidated, bool useNetwork)
    {
      using (Tracer.Misc.Block("ValidateURLEnteredByUser {0}", configURL))
      {
        actualUrlValidated = configURL;

        try
        {
          if (!Config.SupportPNAStores)
            return ValidateURLStatus.Invalid;

          Uri convertedUri = ConvertToPNAUrl(configURL);
          if (convertedUri == null)
            return ValidateURLStatus.Invalid;

          actualUrlValidated = convertedUri.ToString();

          if (!useNetwork)
            return ValidateURLStatus.Success;

          try
          {
            string response = Utils.TimedWebClientDownloadString(convertedUri, Config.ServerTimeoutShort);

            PNAgentClient newClient = new PNAgentClient(null, null);
            newClient.ConfigURL = configURL;
            if (newClient.InitFromConfigXML(response, PNAgentClient.ConfigMode.Network))
              return ValidateURLStatus.Success;
            else
              return ValidateURLStatus.NotPNAgent;
          }
          catch (WebException e)
          {
            if (e.Status == WebExceptionStatus.TrustFailure)
              return ValidateURLStatus.NeedCerts;
            else
              return ValidateURLStatus.NotPNAgent;
          }
        }
        catch (Exception)
        {
          return ValidateURLStatus.Invalid;
        }
      }
    }

    /// <summary>Convert from a site URL to a config file URL.  The url parameter must be a site URL (one entered by the user or returned from GetStoreURL).  First, if this
    /// is a "base url" without the final segment, this converts it to a full URL.  Then this checks that it is a config file URL (based on extension).  Not every PNAgent server
    /// supports config files.</summary>
    /// <param name="rawUrl">rawUrl parameter is actually a "site URL", what the user typically enters.  Specifically with a potentially non-full URL
    /// which may or may not include the /config.xml at the end (so, must start with http or https)</param>
    /// <returns>full URL to the PN config file, or null if the url can't be converted.</returns>
    static Uri ConvertToPNAUrl(string rawUrl)
    {
      //First we may need to process the URL before adding it to the DB. In the case of http://server,
      //we will allow the user to enter this instead of the full URL, in that case we will fix up this
      //URL properly to be 'http://server/Obrotro/PNAgent/config.xml'.
      //In the case of http://server/OBROTRO/PNAgent/config.xml, we will leave it as it is.
      //Everything else is invalid.
        if (rawUrl == null) return null;
        Uri uri;
        try
        {
            uri = new Uri(rawUrl);
        }
        catch (Exception)
        {
            return null;
        }

        if (!ValidScheme(uri.Scheme))
            return null;

        //If there is a '.xml' in the last URL path segment then this is a full URL - So, we don't need to do any special processing
        if (uri.Segments[uri.Segments.Length - 1].EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            return uri;

        //If the original URL was http://server, this will be true
        if (!string.IsNullOrEmpty(uri.AbsolutePath) && uri.AbsolutePath.Equals("/"))
            return new Uri(uri.Scheme + "://" + uri.Authority + PNAUrlSuffix);

        return null;
    }

    static internal bool ValidScheme(string scheme)
    {
        scheme = scheme.ToLowerInvariant(); // scheme was forced lowercase by Uri parser
        if (Config.SupportPNAStores)
        {
          if (scheme != "http" && scheme != "https" && scheme != "file") return false;
        }
        else
        {
          if (scheme != "file") return false;
        }
        return true;
    }
  }
}
