/*
 * FastConnectAPISupport: the Fast Connect events, held by the test as the outside consumer holds them.
 */
using System.IO;
using System.Threading;
using FastConnectAPISupport;
using Xunit;

namespace Tests.FastConnect
{
    public class FastConnectTests
    {
        [Fact]
        public void ReconnectInProgressEventIsSignalledToItsHolder()
        {
            // Both named events are manual-reset, so a set state stays and WaitOne(0) reads it
            // without waiting. The created flag is overwritten and not used.
            bool created;
            using (var reconnection = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\CTX_SSON_RECONNECTION", out created))
            using (var noReconnection = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\CTX_SSON_NORECONNECTION", out created))
            {
                TextWriter stderr = System.Console.Error;
                StringWriter errors = new StringWriter();
                // Standard error is captured while the support code runs. The finally block
                // restores it even when an assertion fails, and afterwards nothing may have been
                // written.
                System.Console.SetError(errors);
                try
                {
                    // Argument 2 is expected to set only the reconnection event, and 0 the other
                    // one. Neither event is reset, so the last check looks only at the second
                    // event.
                    FastConnectSupport.InitialiseFcIsReconnectInProgressSessionSupport(2);
                    Assert.True(reconnection.WaitOne(0));
                    Assert.False(noReconnection.WaitOne(0));

                    FastConnectSupport.InitialiseFcIsReconnectInProgressSessionSupport(0);
                    Assert.True(noReconnection.WaitOne(0));
                }
                finally
                {
                    System.Console.SetError(stderr);
                }
                Assert.Equal("", errors.ToString());
            }
        }
    }
}
