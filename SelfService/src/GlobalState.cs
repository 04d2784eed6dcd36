/*
 * Holds the program's stores and exposes the resources of the enabled ones as a query over them,
 * evaluated afresh on each enumeration. Refresh walks the enabled stores, refreshing each and
 * reinstalling resources that ask for it, and raises PropertyChanged for IsRefreshInProgress at
 * its start and end. Delegates handed to the dispatcher run at once on the calling thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Dazzle.DB;
using Dazzle.Install;
using Dazzle.Model;
using Dazzle.ResourceProvider;

namespace Dazzle.SelfService
{
    /// <summary>The program's state: its stores, the resources of the enabled ones, and the refresh flag.</summary>
    internal sealed class GlobalState : IGlobalState
    {
        private readonly List<IProvider> providers = new List<IProvider>();
        private readonly IDispatcher dispatcher = new InlineDispatcher();
        private readonly PassthroughHelper passthroughHelper = new PassthroughHelper();
        private RefreshInProgress refreshInProgress;

        public event PropertyChangedEventHandler PropertyChanged;

        public IList<IProvider> Providers
        {
            get { return providers; }
        }

        public IEnumerable<IResource> Resources
        {
            // Lazy: a store enabled or disabled later is reflected on the next enumeration, and a
            // resource held by two enabled stores appears twice.
            get { return providers.Where(p => p.Enabled).SelectMany(p => p.Resources); }
        }

        public IResource GetResourceById(string rid)
        {
            // Searches enabled stores only and returns the first match, so on a duplicate RID the
            // earlier store wins; null when nothing matches.
            return Resources.FirstOrDefault(r => r.RID == rid);
        }

        public IProvider GetProviderById(string id)
        {
            // Searches every store, enabled or not; null when no ID matches.
            return providers.FirstOrDefault(p => p.ID == id);
        }

        public IDispatcher Dispatcher
        {
            get { return dispatcher; }
        }

        public bool SecondaryDialogOpen { get; set; }

        public PassthroughHelper PassthroughHelper
        {
            get { return passthroughHelper; }
        }

        public RefreshInProgress IsRefreshInProgress
        {
            get { return refreshInProgress; }
            private set
            {
                refreshInProgress = value;
                // The handler is copied to a local so that one removed between the null check and
                // the call does not cause a null invocation.
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs("IsRefreshInProgress"));
                }
            }
        }

        /// <summary>
        /// Refreshes the resources of every enabled store (a store that fails keeps what it held), and
        /// installs again those whose store asks it for an installed resource that changed (RequiresReinstall).
        /// </summary>
        public void Refresh()
        {
            // Every per-store failure is caught inside the loop, so the flag returns to None once
            // all stores have been tried.
            IsRefreshInProgress = RefreshInProgress.InProgress;
            foreach (IProvider p in providers.Where(p => p.Enabled))
            {
                try
                {
                    p.RefreshResources(true);
                    // ToList takes a snapshot first, so the loop does not enumerate the store's
                    // resources while Install runs on them.
                    foreach (ResourceBase r in p.Resources.OfType<ResourceBase>().Where(r => r.RequiresReinstall()).ToList())
                    {
                        try
                        {
                            // Only a non-Failed status prints a message; a Failed status prints
                            // nothing, while an exception is traced and the next resource is
                            // tried.
                            if (r.Install(false, true) != InstallerJob.Status.Failed)
                            {
                                Console.WriteLine("reinstalled {0}", r.RID);
                            }
                        }
                        catch (Exception e)
                        {
                            Tracer.Install.Error(e, "Reinstall {0} failed", r.RID);
                        }
                    }
                }
                catch (Exception e)
                {
                    Tracer.Misc.Error(e, "Refresh of store {0} failed", p.ID);
                }
            }
            IsRefreshInProgress = RefreshInProgress.None;
        }

        /// <summary>This program has one thread: a delegate runs at once.</summary>
        private sealed class InlineDispatcher : IDispatcher
        {
            public object Invoke(Delegate method)
            {
                // DynamicInvoke passes no arguments, so the delegate must take none; an exception
                // it throws arrives wrapped in TargetInvocationException.
                return method.DynamicInvoke();
            }

            public object DispatcherObject
            {
                get { return this; }
            }
        }
    }
}
