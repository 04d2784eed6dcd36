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

        /// <summary>The store's settings (shortcuts, mandatory resources, reinstall).</summary>
        ProviderSettings Settings { get; }

        /// <summary>The address of the store's configuration.</summary>
        string ConfigURL { get; }

        string ServiceRecordId { get; }

        /// <summary>The user as the store knows them; null for a store that knows no user.</summary>
        UserInfo GetUserInfo(bool allowCredUi);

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

    /// <summary>A store that gives ICA files to launch its resources.</summary>
    public interface IICAProvider : IProvider
    {
        /// <summary>The ICA file of the resource inName; url: the address it came from.</summary>
        string GetICAFile(string inName, string retryKey, bool allowCredUI, out string url, bool isRequestForPreLaunch);
    }

    /// <summary>A store that gives streaming (RADE) files to launch its resources.</summary>
    public interface IRADProvider : IProvider
    {
        string GetRadFile(IResource resource, bool allowCredUI);

        string GetRadFile(string inName, bool allowCredUI);
    }

    /// <summary>The user as a store knows them.</summary>
    public class UserInfo
    {
        public string DisplayName { get; set; }

        public string EmailAddress { get; set; }
    }

    /// <summary>Which of the user's sessions on a store.</summary>
    public enum SessionState
    {
        All,
        Disconnected,
        Active
    }

    /// <summary>When the user's sessions are reconnected.</summary>
    [System.Flags]
    public enum WhenToReconnectEnum
    {
        None = 0,
        Logon = 1,
        UserRequest = 2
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
