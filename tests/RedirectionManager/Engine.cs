using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Controller;
using Obrotro.RedirectionManager.Manager.Common;
using Xunit;

namespace Tests.RedirectionManager
{
    /// <summary>
    /// Does the session engine's part as examples/RedirectionExample does: the five callbacks, a controller
    /// and its managers. No channel is loaded, so no manager opens its (Windows) pipe.
    /// </summary>
    sealed class Engine : IDisposable
    {
        static int windows = 0x1000;

        public readonly IntPtr HostWindow = (IntPtr)Interlocked.Increment(ref windows);
        public readonly IntPtr SessionWindow = (IntPtr)Interlocked.Increment(ref windows);
        public readonly Controller Controller = new Controller();
        public readonly List<string> Calls = new List<string>();

        public Engine()
        {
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
                    throw new InvalidOperationException("no dialog in tests");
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

    /// <summary>
    /// Stands in for a manager's channel driver: hands the driver's messages to the manager's ProcessData
    /// (what the pipe would feed) and catches what the manager sends in a file that takes the pipe's place.
    /// </summary>
    sealed class Driver
    {
        readonly RedirectionManagerBase manager;
        readonly FileStream sent;

        public Driver(RedirectionManagerBase manager)
        {
            this.manager = manager;
            string file = Path.GetTempFileName();
            var pipe = new FileStream(file, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete, 1, true);
            sent = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            File.Delete(file);
            SetField("pipeFStream", pipe);
            SetField("pipeHandle", pipe.SafeFileHandle);
        }

        void SetField(string name, object value)
        {
            typeof(RedirectionManagerBase).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(manager, value);
        }

        public void Send(string xml)
        {
            typeof(RedirectionManagerBase).GetMethod("ProcessData", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(manager, new object[] { Encoding.UTF8.GetBytes(xml) });
        }

        /// <summary>
        /// Checks that the last thing the manager sent (framed as on the pipe) ends with the message.
        /// </summary>
        public void Received(string message)
        {
            Func<string> received = () =>
            {
                sent.Position = 0;
                using (var reader = new StreamReader(sent, Encoding.UTF8, false, 1024, true))
                    return reader.ReadToEnd();
            };
            SpinWait.SpinUntil(() => received().EndsWith(message), 5000);
            Assert.EndsWith(message, received());
        }

        /// <summary>
        /// Makes a call that sends a request and waits for the answer; replies once the request has arrived.
        /// </summary>
        public T Ask<T>(Func<T> call, string reply)
        {
            long before = sent.Length;
            Task answer = Task.Run(() =>
            {
                SpinWait.SpinUntil(() => sent.Length > before, 10000);
                Send(reply);
            });
            Task<T> asked = Task.Run(call);
            Assert.True(asked.Wait(20000), "no answer");
            answer.Wait();
            return asked.Result;
        }
    }
}
