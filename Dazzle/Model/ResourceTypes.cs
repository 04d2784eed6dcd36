using System;
using System.Collections.ObjectModel;
using System.Xml;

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

    public class InstallerJob
    {
        public enum Status
        {
            InstalledSuccessfully,
            InstalledButNotStarted
        }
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
}
