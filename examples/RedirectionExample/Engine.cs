/*
 * Does the session engine's part for Obrotro.RedirectionManager, as the engine would through COM: the five
 * callbacks, a controller and its managers, and the engine's Get/Set callbacks of the settings relays.
 * The example and the tests use it. No channel is loaded, so no manager opens its (Windows) pipe.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Controller;
using Obrotro.RedirectionManager.Manager.Common;

namespace RedirectionExample
{
    sealed class Engine : IDisposable
    {
        static int windows = 0x1000;

        public readonly IntPtr HostWindow;
        public readonly IntPtr SessionWindow;
        public readonly Controller Controller = new Controller();
        public readonly List<string> Calls = new List<string>();

        /// <summary>
        /// An engine whose windows are handles of its own (no window is made).
        /// </summary>
        public Engine() : this((IntPtr)Interlocked.Increment(ref windows), (IntPtr)Interlocked.Increment(ref windows))
        {
        }

        public Engine(IntPtr hostWindow, IntPtr sessionWindow)
        {
            HostWindow = hostWindow;
            SessionWindow = sessionWindow;
            var callbacks = new InteropCallback();
            callbacks.RegisterCallback(InteropCallbackFunction.GetGlobalChannelNumber,
                new InteropCallback.Delegate_for_GetGlobalChannelNumber((session, channel) => 0));
            callbacks.RegisterCallback(InteropCallbackFunction.CreateChannelComms,
                new InteropCallback.Delegate_for_CreateChannelComms((session, channel, pipe) => false));
            callbacks.RegisterCallback(InteropCallbackFunction.WaitForUIShowup,
                new InteropCallback.Delegate_for_WaitForUIShowup(session => { Calls.Add("WaitForUIShowup " + session); return true; }));
            // A message box would wait for a user: the engine refuses modal mode, which ends the call before the box.
            callbacks.RegisterCallback(InteropCallbackFunction.StartOrEndSeamlessModalMode,
                new InteropCallback.Delegate_for_StartOrEndSeamlessModalMode((session, start) =>
                {
                    Calls.Add("modal " + session + " " + start);
                    throw new InvalidOperationException("no dialog here");
                }));
            callbacks.RegisterCallback(InteropCallbackFunction.GetSessionMainWindow,
                new InteropCallback.Delegate_for_GetSessionMainWindow(session => SessionWindow));
            Controller.Initialize(callbacks, HostWindow);
        }

        public RedirectionManagerBase Add(int session, ManagerCategory category)
        {
            Controller.AddManager(session, category);
            return (RedirectionManagerBase)Controller.GetManager(session, category);
        }

        /// <summary>
        /// Registers the engine's Get/Set settings callbacks with a settings relay.
        /// </summary>
        public static void Relay<TSettings>(object manager, Func<int, TSettings> get, Func<int, TSettings, bool> set)
        {
            Type type = manager.GetType();
            MethodInfo register = type.GetMethod("RegisterCallback", new[] { typeof(SettingsCallbackFunction), typeof(Delegate) });
            register.Invoke(manager, new object[] { SettingsCallbackFunction.Get,
                Delegate.CreateDelegate(type.GetNestedType("Delegate_for_RetrieveSettings"), get.Target, get.Method) });
            register.Invoke(manager, new object[] { SettingsCallbackFunction.Set,
                Delegate.CreateDelegate(type.GetNestedType("Delegate_for_StoreSettings"), set.Target, set.Method) });
        }

        public void Dispose()
        {
            Controller.RemoveAll();
        }
    }
}
