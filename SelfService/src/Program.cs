/*
 * Command-line front end of the self-service program. Main creates the cache and temp directories,
 * builds the store factories, loads the saved stores from the user's registry into one
 * GlobalState, sets up Test and FmdSetup, then splits the arguments into commands and runs each in
 * order through RunCommand. A failing command does not stop later ones; the exit code is 1 if any
 * failed, else 0. All commands share the one GlobalState, so a store added by -add earlier on the
 * line is seen by later commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Dazzle.DB;
using Dazzle.FMD;
using Dazzle.Install;
using Dazzle.LaunchUtils;
using Dazzle.Model;
using Dazzle.Model.Authentication;
using Dazzle.PNAgent;
using Dazzle.ResourceProvider;
using DummyProvider;
using Microsoft.Win32;
using PreLaunch;

namespace Dazzle.SelfService
{
    /// <summary>
    /// The self-service program's start: it loads the stores saved in the registry, then runs the
    /// commands on its command line in order. A command is a word starting with '-' followed by
    /// its operands (the words up to the next one starting with '-').
    /// </summary>
    internal static class Program
    {
        /// <summary>Each store is a subkey here, its value "type" naming its factory.</summary>
        private const string SitesKey = @"Software\Obrotro\Dazzle\Sites";

        /// <summary>
        /// The store types: a saved store is loaded, and a new URL created, by the first that takes it.
        /// Set at the start, once the PNAgent type has the sign-in connection.
        /// </summary>
        private static IProviderFactory[] Factories;

        /// <summary>
        /// Printed to stderr when there are no arguments and after every bad command.
        /// </summary>
        private const string Usage =
@"usage: SelfService.exe command... where a command is one of
  -add <name> <url>          add a store (url ""test:"" makes a TEST store, a PNAgent server's
                             http://host:port/ or its config.xml URL a PNAgent store)
  -stores                    list the stores: id, name, enabled or disabled
  -list                      refresh the enabled stores, then list their resources:
                             RID, name, description, categories, recommended mode, state
  -details [<rid>...]        list the resources' details, fetched from their stores as needed:
                             RID, client types, keywords, file extensions, image files 16/32/48/256
  -test <verb> <id> [<arg>]  pass a command to the TEST store's server side (chooseprovider,
                             addresource, rename, description, featured yes|no, delete, setcategory)
  -enable <id>, -disable <id>  switch the user's override of a store on or off
  -subscribe <rid>           install a listed resource: its entry, icon, start-menu and desktop shortcuts
                             and file types, which launch it through this program
  -unsubscribe <rid>         remove what the resource's install wrote (not for a mandatory resource)
  -launch <args>             launch a resource; the rest of the line is the launcher's arguments
                             (-s <store> -ica <id>, -offlinerade <rid>, -onlinerade <id>, -content <url>
                             [-ssoUrl <url>], -g2m, -ObrotroID <rid>, -file <file>, -cmdline <args...>)
  -prelaunch                 when prelaunch is on and due today, wait for its time, then launch each
                             prelaunch resource of the enabled stores not run yet
  -sessions, -disconnect, -logoff  the session engine's active sessions: count, disconnect, log off";

        private static int Main(string[] args)
        {
            // With no arguments, usage is printed and 1 returned before any directory or store is
            // touched.
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }
            // CreateDirectory does nothing when the directory already exists.
            Directory.CreateDirectory(Config.CacheDirectory);
            Directory.CreateDirectory(Config.TempDirectory);
            // The PNAProviderFactory connection is set before Factories is built and LoadStores
            // uses it; array order decides which factory gets the first try, TestProviderFactory
            // before PNAProviderFactory.
            PNAProviderFactory.InitStaticReference(AuthManager.CreateConnection());
            Factories = new IProviderFactory[] { TestProviderFactory.Static, PNAProviderFactory.Static };
            GlobalState state = new GlobalState();
            LoadStores(state);
            Test.Init(state);
            FmdSetup.Init(state, null, false);
            int exitCode = 0;
            // Each word is taken as a command, then its operands are the following words up to one
            // starting with '-'; after -launch every remaining word is an operand. Example:
            // "-enable s1 -list" gives -enable [s1] then -list []; "-launch -s st -ica x" gives
            // -launch with four operands.
            for (int i = 0; i < args.Length;)
            {
                string command = args[i++];
                List<string> operands = new List<string>();
                while (i < args.Length && (command == "-launch" || !args[i].StartsWith("-")))
                {
                    operands.Add(args[i++]);
                }
                if (!RunCommand(state, command, operands))
                {
                    exitCode = 1;
                }
            }
            return exitCode;
        }

        private static void LoadStores(GlobalState state)
        {
            using (RegistryKey sites = Registry.CurrentUser.OpenSubKey(SitesKey))
            {
                // A missing Sites key means no saved stores; it is not created here.
                if (sites == null)
                {
                    return;
                }
                foreach (string name in sites.GetSubKeyNames())
                {
                    using (RegistryKey key = sites.OpenSubKey(name))
                    {
                        // Select is lazy, so FirstOrDefault stops at the first factory whose Load
                        // returns non-null and later factories are not asked.
                        IProvider store = Factories.Select(f => f.Load(state, key)).FirstOrDefault(p => p != null);
                        if (store != null)
                        {
                            state.Providers.Add(store);
                        }
                        else
                        {
                            // A store that no factory loads is traced and skipped; its registry
                            // subkey is left in place.
                            Tracer.Misc.Error("No store type takes the saved store {0}", name);
                        }
                    }
                }
            }
        }

        private static bool RunCommand(GlobalState state, string command, IList<string> operands)
        {
            switch (command)
            {
                case "-add":
                    // Exactly two operands are needed; any other count prints usage and fails the
                    // command.
                    return operands.Count == 2 ? AddStore(state, operands[0], operands[1]) : Fail(command);
                case "-stores":
                    foreach (IProvider p in state.Providers)
                    {
                        Console.WriteLine("{0}\t{1}\t{2}", p.ID, p.FriendlyName, p.Enabled ? "enabled" : "disabled");
                    }
                    return true;
                case "-list":
                    // Refreshes first, so the listing shows the enabled stores' current content,
                    // including any reinstalls.
                    state.Refresh();
                    foreach (IResource r in state.Resources)
                    {
                        Console.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", r.RID, r.FriendlyName, r.Description,
                            string.Join(",", r.PublishedCategories), r.Recommended, r.State);
                    }
                    return true;
                case "-details":
                    // With no operands every resource is shown; otherwise only those whose RID is
                    // listed, and an RID that matches nothing is silently skipped.
                    foreach (IResource r in state.Resources.Where(r => operands.Count == 0 || operands.Contains(r.RID)))
                    {
                        try
                        {
                            // Reading these properties can fetch from the store; a CommsError
                            // stops the command at that resource and returns false, so later
                            // resources are not printed.
                            Console.WriteLine("{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}", r.RID, r.ExtensionClientTypes, r.Keywords,
                                string.Join(",", r.FileExtensions ?? Enumerable.Empty<string>()), r.ImageFile16, r.ImageFile32, r.ImageFile48, r.ImageFile256);
                        }
                        catch (CommsError e)
                        {
                            Console.Error.WriteLine("Could not get the details of {0}: {1}", r.RID, e.Message);
                            return false;
                        }
                    }
                    return true;
                case "-test":
                    // A verb and an ID are required; the verb itself is checked by
                    // Test.ProcessTestCommand, not here.
                    if (operands.Count < 2)
                    {
                        return Fail(command);
                    }
                    Test.ProcessTestCommand(operands);
                    return true;
                case "-enable":
                case "-disable":
                    // GetProviderById searches all stores, so a disabled store can be found and
                    // switched back on.
                    IProvider store = operands.Count == 1 ? state.GetProviderById(operands[0]) : null;
                    if (store == null)
                    {
                        return Fail(command);
                    }
                    // The two commands share this branch: true for -enable, false for -disable.
                    store.EnabledUserOverride = command == "-enable";
                    return true;
                case "-subscribe":
                case "-unsubscribe":
                    // GetResourceById sees only the enabled stores' resources as currently held,
                    // without a refresh; an unknown RID or a resource that is not a ResourceBase
                    // fails the command.
                    ResourceBase resource = operands.Count == 1 ? state.GetResourceById(operands[0]) as ResourceBase : null;
                    if (resource == null)
                    {
                        return Fail(command);
                    }
                    return command == "-subscribe" ? Subscribe(resource) : Unsubscribe(resource);
                case "-launch":
                    // The reconnect callback is passed only when workspace control is on; the
                    // command succeeds only for LaunchStatus.Succeeded.
                    return Launcher.Program.Launch(state, operands, false, null, Config.SupportWorkspaceControl ? Reconnect : null, null) == Launcher.Program.LaunchStatus.Succeeded;
                case "-prelaunch":
                    PreLaunch(state);
                    // Always reports success, including when prelaunch is off or not due.
                    return true;
                case "-sessions":
                    // -sessions prints the count and always succeeds, while -disconnect and
                    // -logoff succeed only when the call returns 0.
                    Console.WriteLine(CCM.GetNumberOfActiveSessions(Config.ObrotroICAPath));
                    return true;
                case "-disconnect":
                    return CCM.DisconnectAllSessions(Config.ObrotroICAPath) == 0;
                case "-logoff":
                    return CCM.LogoffAllSessions(Config.ObrotroICAPath) == 0;
                default:
                    return Fail(command);
            }
        }

        /// <summary>Installs the resource (its entry, icon, shortcuts and file types), as the self-service host subscribes it.</summary>
        private static bool Subscribe(ResourceBase r)
        {
            // A resource that cannot be subscribed is reported as subscribed already.
            if (!r.CanSubscribe)
            {
                Console.Error.WriteLine("{0} is subscribed already", r.RID);
                return false;
            }
            try
            {
                InstallerJob.Status status = r.Install(true, true);
                Console.WriteLine("{0}\t{1}", r.RID, r.State);
                // Any status other than Failed counts as success; the state printed is the one
                // after the install.
                return status != InstallerJob.Status.Failed;
            }
            catch (Exception e)
            {
                Tracer.Install.Error(e, "Subscribe {0} failed", r.RID);
                Console.Error.WriteLine("Could not subscribe {0}: {1}", r.RID, e.Message);
                return false;
            }
        }

        /// <summary>Removes what the resource's install wrote; a mandatory resource, or one not subscribed, stays.</summary>
        private static bool Unsubscribe(ResourceBase r)
        {
            if (!r.CanUnSubscribe)
            {
                Console.Error.WriteLine("{0} cannot be unsubscribed", r.RID);
                return false;
            }
            // Both removal calls run before the state is set by hand to Unsubscribed, so the state
            // changes only after both return.
            r.Unsubscribe(true);
            InstallAPI.Uninstall(r);
            r.State = SubscriptionState.Unsubscribed;
            Console.WriteLine("{0}\t{1}", r.RID, r.State);
            return true;
        }

        /// <summary>The launcher's reconnect: the store reconnects the user's sessions; AppFound when one holds the application.</summary>
        private static ReconnectStatus Reconnect(IProvider store, string internalName)
        {
            // The cast requires the store to derive from ProviderBase; any other IProvider throws
            // InvalidCastException.
            return ((ProviderBase)store).ReconnectUserSessions(true, internalName);
        }

        /// <summary>
        /// Prelaunch (PreLaunch decides whether and when): waits for the configured time, then launches each
        /// prelaunch resource that has not run yet, without asking, and records it as run. A scheduled
        /// prelaunch clears those records when its time comes, so it launches each resource again.
        /// </summary>
        private static void PreLaunch(GlobalState state)
        {
            double seconds;
            // Short-circuit: ProcessPreLaunchStuff is called only when prelaunch is enabled, and
            // it supplies the delay in seconds.
            if (!PreLaunchConfig.PreLaunchIsEnabled || !PreLaunchConfig.ProcessPreLaunchStuff(out seconds))
            {
                Console.WriteLine("Prelaunch is off or not due today");
                return;
            }
            // Stores are refreshed before the wait, so the resources launched are those listed at
            // that moment.
            state.Refresh();
            Thread.Sleep(TimeSpan.FromSeconds(seconds));
            // Any delay other than the just-in-time value clears all executed records so every
            // prelaunch resource is launched again; with just-in-time, resources already recorded
            // are skipped.
            if (seconds != PreLaunchConfig.PRLAUNCH_JUST_IN_TIME)
            {
                PreLaunchConfig.ResetAllPreLaunchExecutedState();
            }
            foreach (ResourceBase r in state.Resources.OfType<ResourceBase>().Where(r => r.IsPreLaunchResource))
            {
                // Records are keyed by a fixed prefix plus the resource's RID.
                string name = PreLaunchConfig.PRELAUNCH_RESOURCE_NAME_PREFIX + r.RID;
                // The launch is tried only when no record exists and is recorded only on
                // Succeeded, so a failed launch is tried again on the next prelaunch.
                if (!PreLaunchConfig.IsPrelaunchExecuted(name)
                    && Launcher.Program.Launch(state, Utils.Tokenize(r.LaunchCommandLine), true, r, null, null) == Launcher.Program.LaunchStatus.Succeeded)
                {
                    PreLaunchConfig.SetPreLaunchExecutedState(name);
                    Console.WriteLine("prelaunched {0}", r.RID);
                }
            }
        }

        /// <summary>The factories check the URL; the first that accepts it creates the store under Sites.</summary>
        private static bool AddStore(GlobalState state, string name, string url)
        {
            foreach (IProviderFactory factory in Factories)
            {
                string actualUrl;
                // Factories are tried in array order; one that rejects the URL is skipped, and the
                // validated URL it returns is the one stored.
                if (factory.ValidateURLEnteredByUser(url, out actualUrl, true) != ValidateURLStatus.Success)
                {
                    continue;
                }
                // CreateSubKey opens the Sites key, creating it on the first add.
                using (RegistryKey sites = Registry.CurrentUser.CreateSubKey(SitesKey))
                {
                    IProvider store = factory.Create(state, sites, name, actualUrl, bool.FalseString);
                    // A factory that accepts the URL but returns null from Create lets the next
                    // factory try.
                    if (store != null)
                    {
                        // Any existing store with the same ID is removed first so that adding
                        // replaces it; when none exists, Remove is given null and simply returns
                        // false.
                        state.Providers.Remove(state.GetProviderById(store.ID));
                        state.Providers.Add(store);
                        Console.WriteLine("added {0}", store.ID);
                        return true;
                    }
                }
            }
            // Reached when no factory both accepts the URL and creates a store, so a Create
            // failure is reported as an invalid URL too.
            Console.Error.WriteLine("The store URL {0} is not valid", url);
            return false;
        }

        /// <summary>
        /// Always returns false so callers can return its result directly after the message and
        /// usage are printed.
        /// </summary>
        private static bool Fail(string command)
        {
            Console.Error.WriteLine("Bad command or operands: {0}", command);
            Console.Error.WriteLine(Usage);
            return false;
        }
    }
}
