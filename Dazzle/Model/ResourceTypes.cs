using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using Dazzle.DB;

namespace Dazzle.Model
{
    public interface IDbDump
    {
        void DbDumpChild(XmlElement parent, string options);
    }

    public interface IResourceViewModel
    {
    }

    /// <summary>Progress of a job on a resource.</summary>
    public interface IProgressInfo
    {
    }

    /// <summary>No job in progress.</summary>
    public sealed class NullProgressInfo : IProgressInfo, IDbDump
    {
        public static readonly NullProgressInfo Singleton = new NullProgressInfo();

        private NullProgressInfo()
        {
        }

        public void DbDumpChild(XmlElement parent, string options)
        {
        }
    }

    public interface IMarker
    {
    }

    public interface ISubscriptionData
    {
    }

    public class SubscriptionData : ISubscriptionData
    {
    }

    /// <summary>A collection that knows the object it belongs to.</summary>
    public class OwnedObservableCollection<TOwner, T> : ObservableCollection<T>
    {
        public OwnedObservableCollection(TOwner owner)
        {
            Owner = owner;
        }

        public TOwner Owner { get; private set; }
    }

    /// <summary>A display position as the store sends it; it is saved and compared as its text.</summary>
    public class OrderMarker : IComparable
    {
        private readonly string order;

        public OrderMarker(string order)
        {
            this.order = order;
        }

        public int CompareTo(object obj)
        {
            return string.CompareOrdinal(order, obj == null ? null : obj.ToString());
        }

        public override string ToString()
        {
            return order;
        }
    }

    /// <summary>What installing a resource on this machine is to do, and what it did.</summary>
    public class InstallerJob
    {
        public enum Status
        {
            InstalledSuccessfully,
            InstalledButNotStarted,
            Failed
        }

        /// <summary>The shortcuts to make: folders under the Programs menu and the desktop, and the names (none: no shortcut).</summary>
        public class ShortcutEntries
        {
            public string PathUnderProgramsMenu { get; set; }

            public string PathUnderDesktop { get; set; }

            public string StartMenuName { get; set; }

            public string DesktopName { get; set; }
        }

        public InstallerJob()
        {
            StartMenuEntry = new ShortcutEntries();
            CreateUninstallEntry = true;
            FileTypes = new List<FileType>();
            RegPropertiesToAdd = new List<KeyValuePair<string, object>>();
        }

        /// <summary>The resource's RID.</summary>
        public string CtxId { get; set; }

        public IResource Resource { get; set; }

        public string ProgramName { get; set; }

        public string ProgramDescription { get; set; }

        public Dazzle.Install.IconFromRawBytes ProgramIcon { get; set; }

        public ShortcutEntries StartMenuEntry { get; private set; }

        public bool CreateUninstallEntry { get; set; }

        public IList<FileType> FileTypes { get; private set; }

        public bool IsInitialSubscribe { get; set; }

        public string IDForRadeLaunch { get; set; }

        public string IDForICALaunch { get; set; }

        public string ContentAddress { get; set; }

        public string DisplayOrder { get; set; }

        public ClientTypes ClientTypes { get; set; }

        /// <summary>Values written beside the install's uninstall entry.</summary>
        public IList<KeyValuePair<string, object>> RegPropertiesToAdd { get; private set; }

        /// <summary>Set by the install: its uninstall entry's key.</summary>
        public string AddRemoveProgramsRegistryKey { get; set; }

        /// <summary>Set by the install's template: the arguments that launch the resource.</summary>
        public IList<string> LauncherProgramArgs { get; set; }
    }

    public enum ResourceType
    {
        NotSpecified,
        PublishedApp,
        Desktop,
        Content,
        Native,
        Localfile
    }

    public enum SyncAction
    {
    }

    public enum ObrotroOnlinePromptMode
    {
    }

    public static class ObrotroOnlinePromptModeParser
    {
        /// <summary>The mode a description's ObrotroOnlinePromptMode= property gives (its last value), or null.</summary>
        public static ObrotroOnlinePromptMode? ParseFromDescriptionFieldProperty(IEnumerable<string> rawValues, Tracer tracer)
        {
            string raw = rawValues.LastOrDefault();
            ObrotroOnlinePromptMode mode;
            if (raw == null)
            {
                return null;
            }
            if (Enum.TryParse(raw, true, out mode))
            {
                return mode;
            }
            tracer.Trace("ObrotroOnlinePromptMode={0} is not a mode (ignored)", raw);
            return null;
        }
    }
}
