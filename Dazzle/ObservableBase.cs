using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using Dazzle.Model;

namespace Dazzle
{
    /// <summary>
    /// Base of the observable model objects. A change notice opens a block that collects the
    /// changed name and the names that depend on it (OnPropertyChanges), then raises
    /// PropertyChanged once per collected name.
    /// </summary>
    public abstract class ObservableBase : INotifyPropertyChanged, IDbDump
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public struct PropertyChangeBlock
        {
            internal List<string> Names;
        }

        /// <summary>Adds the names that change with name to the block (through NotifyPropertyChanged).</summary>
        protected virtual void OnPropertyChanges(ref PropertyChangeBlock block, string name)
        {
        }

        protected void NotifyPropertyChanged(ref PropertyChangeBlock block, string name)
        {
            if (block.Names == null)
            {
                block.Names = new List<string>();
            }
            if (!block.Names.Contains(name))
            {
                block.Names.Add(name);
                OnPropertyChanges(ref block, name);
            }
        }

        protected void NotifyPropertyChanged(string name)
        {
            PropertyChangeBlock block = new PropertyChangeBlock();
            NotifyPropertyChanged(ref block, name);
            foreach (string changed in block.Names)
            {
                NotifyPropertyChanged_NoCheck(changed);
            }
        }

        protected void NotifyPropertyChanged_NoCheck(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>True when the changed name is prop, or empty (everything changed).</summary>
        protected static bool Eq(string changed, string prop)
        {
            return string.IsNullOrEmpty(changed) || changed == prop;
        }

        public virtual void DbDumpChild(XmlElement parent, string options)
        {
            DbDumpSelf(Utils.AppendChild(parent, GetType().Name), options);
        }

        public virtual void DbDumpSelf(XmlElement e, string options)
        {
        }
    }
}
