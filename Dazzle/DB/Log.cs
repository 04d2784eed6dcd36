using System.Diagnostics;

namespace Dazzle.DB
{
    /// <summary>
    /// The program's event log. There is no Windows event log here, so an entry is written as a
    /// trace line of its kind (warnings and errors also to standard error).
    /// </summary>
    public static class Log
    {
        public static void Write(EventLogEntryType type, string format, params object[] args)
        {
            Tracer.Misc.Trace(type == EventLogEntryType.Error || type == EventLogEntryType.Warning ? TraceKind.Error : TraceKind.Normal,
                "Event log " + type + ": " + format, args);
        }
    }
}
