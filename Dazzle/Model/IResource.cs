using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Dazzle.Model
{
    /// <summary>A resource (application, desktop or content) offered by a store.</summary>
    public interface IResource
    {
        /// <summary>The resource id: providerId@@idWithinProvider.</summary>
        string RID { get; }

        IProvider Provider { get; }

        string FriendlyName { get; }

        string Description { get; }

        SubscriptionState State { get; }

        ServerSubscriptionState ServerState { get; }

        RecommendedMode Recommended { get; }

        bool ShowOnDesktop { get; }

        bool ShowOnStartmenu { get; }

        string StartmenuFolder { get; }

        string SubscriptionResponseReason { get; }

        string LaunchCommandLine { get; }

        IComparable DisplayOrder { get; }

        IComparable ServerSideDisplayOrder { get; }

        ObservableCollection<string> PublishedCategories { get; }

        ObrotroOnlinePromptMode? ObrotroOnlinePromptMode { get; }

        string Keywords { get; }

        /// <summary>A launch of the resource is in progress.</summary>
        bool IsLaunching { get; set; }

        /// <summary>The resource prefers its local install (launched here, not on the store's server).</summary>
        bool VPrefer { get; }

        bool IsLocalLaunchSuccessfull { get; }

        /// <summary>The kinds of client the resource runs on, separated by ','.</summary>
        string ExtensionClientTypes { get; }

        /// <summary>The file extensions the resource opens.</summary>
        IEnumerable<string> FileExtensions { get; }

        string ImageFile16 { get; }

        string ImageFile32 { get; }

        string ImageFile48 { get; }

        string ImageFile256 { get; }

        /// <summary>The registry key of the resource's install (its uninstall entry), under HKCU.</summary>
        string LocalRegistryKey { get; }

        void MergeFromNewerVersion(IResource newVersion);
    }
}
