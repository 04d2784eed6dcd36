using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.RedirectionManager.Manager.Common;
using Xunit;

namespace Tests.RedirectionManager
{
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
