using System.Collections.Generic;
using Microsoft.Win32;

namespace Dazzle.Model
{
    /// <summary>A store: its identity, enabled state and the resources it offers.</summary>
    public interface IProvider
    {
        string ID { get; }

        string FriendlyName { get; }

        /// <summary>EnabledUserOverride when set, else EnabledByAdmin.</summary>
        bool Enabled { get; }

        bool? EnabledUserOverride { get; set; }

        /// <summary>The resources held since the last refresh (or restored from the cache).</summary>
        IEnumerable<IResource> Resources { get; }

        /// <summary>Enumerates the store and merges the answer into the held resources.</summary>
        void RefreshResources(bool allowCredUi);
    }

    /// <summary>Loads, creates and checks the stores of one type.</summary>
    public interface IProviderFactory
    {
        /// <summary>The store saved under key, or null when it is not of this factory's type.</summary>
        IProvider Load(IGlobalState state, RegistryKey key);

        IProvider Create(IGlobalState state, RegistryKey parentKey, string name, string configURL, string fromAdmin);

        bool ValidateURLFormat(string configURL);

        ValidateURLStatus ValidateURLEnteredByUser(string configURL, out string actualUrl, bool useNetwork);
    }

    public enum ValidateURLStatus
    {
        Success,
        OK_Public = Success,
        Invalid,
        BadFormat = Invalid,
        NotPNAgent,
        NeedCerts
    }

    public enum ReconnectStatus
    {
        Success,
        CompletedSuccessfully = Success,
        SessionFound,
        AppFound = SessionFound,
        Cancelled,
        Cancel = Cancelled,
        NotFound,
        Error
    }
}
