using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Dazzle.Model
{
    /// <summary>
    /// The program's state as the parts see it: the stores, the resources of the enabled ones, and
    /// whether a refresh is running (its change is raised as "IsRefreshInProgress").
    /// </summary>
    public interface IGlobalState : INotifyPropertyChanged
    {
        IList<IProvider> Providers { get; }

        IEnumerable<IResource> Resources { get; }

        IResource GetResourceById(string rid);

        IProvider GetProviderById(string id);

        IDispatcher Dispatcher { get; }

        RefreshInProgress IsRefreshInProgress { get; }

        /// <summary>A dialog of a store (its logon) is open over the program.</summary>
        bool SecondaryDialogOpen { get; set; }

        PassthroughHelper PassthroughHelper { get; }
    }

    /// <summary>Guards against connecting, from inside a published session, to that same session.</summary>
    public class PassthroughHelper
    {
        /// <summary>
        /// False when inName is the application of the published session this program runs in. No
        /// session engine runs here, so this program is never inside a published session.
        /// </summary>
        public bool IsAppLaunchAllowed(string inName)
        {
            return true;
        }
    }

    /// <summary>Runs a delegate on the program's user-interface thread and returns its result.</summary>
    public interface IDispatcher
    {
        object Invoke(Delegate method);

        /// <summary>The object that runs work on the user-interface thread, as parts hand it on (ResourceUtils.ClearLaunchAfterDelay).</summary>
        object DispatcherObject { get; }
    }

    public enum RefreshInProgress
    {
        None,
        InProgress
    }
}
