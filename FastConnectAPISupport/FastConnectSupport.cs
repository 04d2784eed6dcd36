using System;
using System.Threading;
using static Dazzle.DB.Tracer;

namespace FastConnectAPISupport
{
    /// <summary>
    /// Encapsulates the support for the Fast Connect SDK
    /// </summary>
    /// <remarks>
    /// At the moment we have only (minimal) support for the IcaIsReconnectInProgress API to allow user credential notification (#685373)
    /// </remarks>
    public sealed class FastConnectSupport
    {
        /// <summary>
        /// Tries to intialise the IcaIsReconnectInProgress support for the Fast Connect API.
        /// </summary>
        public static void InitialiseFcIsReconnectInProgressSessionSupport(int sessionCount)
        {
            var result = false;
            try
            {
                result = sessionCount == 0 ? EmitIsNoReconnectInProgressEvent() : EmitIsReconnectInProgressEvent();
            }
            catch (Exception ex)
            {
                DServices.Error("There was a problem while trying to initialise IsReconectInProgress Fast Connect SDK support: " + ex.Message);
            }

            if (!result)
            {
                DServices.Error("Unable to emit Fast Connect IsReconnectInProgress event.");
            }
        }

        private static bool EmitIsReconnectInProgressEvent()
        {
            bool created;

            using (var reconnectInProgressEvent = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\CTX_SSON_RECONNECTION", out created))
            {
                reconnectInProgressEvent.Set();
                return !created;
            }
        }

        private static bool EmitIsNoReconnectInProgressEvent()
        {
            bool created;

            using (var noReconnectInProgressEvent = new EventWaitHandle(false, EventResetMode.ManualReset, @"Local\CTX_SSON_NORECONNECTION", out created))
            {
                noReconnectInProgressEvent.Set();
                return !created;
            }
        }
    }
}
