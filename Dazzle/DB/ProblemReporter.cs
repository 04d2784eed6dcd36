using System.Threading;

namespace Dazzle.DB
{
    /// <summary>
    /// Collects the errors of one user call (a launch, a refresh): errors are noted while the call
    /// runs, and when it completes a call with errors is reported in the trace. Inner calls can
    /// suppress the completion so that only the outermost one reports.
    /// </summary>
    public static class ProblemReporter
    {
        private static int suppressed;
        private static int errors;

        public static void SuppressCallComplete()
        {
            Interlocked.Increment(ref suppressed);
        }

        public static void EnableCallComplete()
        {
            Interlocked.Decrement(ref suppressed);
        }

        public static void NoteError()
        {
            Interlocked.Increment(ref errors);
        }

        public static void CallComplete()
        {
            if (Volatile.Read(ref suppressed) > 0)
            {
                return;
            }
            int noted = Interlocked.Exchange(ref errors, 0);
            if (noted > 0)
            {
                Tracer.Misc.Trace("Call completed with {0} error(s)", noted);
            }
        }
    }
}
