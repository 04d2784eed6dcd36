using System;
using System.Diagnostics;
using System.IO;

namespace Dazzle.DB
{
    /// <summary>What a trace line is about; callers may combine kinds.</summary>
    [Flags]
    public enum TraceKind
    {
        Normal = 0,
        Error = 1,
        EventGUID = 2,
        Debug = 4,
        Detail = 8,
        Dev = 0x10,
        DevError = 0x20,
        Extra = 0x40,
        Verbose = 0x80
    }

    /// <summary>
    /// The product trace, one category per area (Tracer.Misc, Tracer.PNA, ...). Lines go to
    /// System.Diagnostics.Trace (under Mono: MONO_TRACE_LISTENER=Console.Error shows them);
    /// errors also go to standard error. A message given without arguments is written as it is.
    /// </summary>
    public sealed class Tracer
    {
        public static readonly Tracer Misc = new Tracer("Misc");
        public static readonly Tracer Launch = new Tracer("Launch");
        public static readonly Tracer PNA = new Tracer("PNA");
        public static readonly Tracer CleanUp = new Tracer("CleanUp");
        public static readonly Tracer FTA = new Tracer("FTA");
        public static readonly Tracer FMD = new Tracer("FMD");
        public static readonly Tracer Install = new Tracer("Install");
        public static readonly Tracer UI = new Tracer("UI");
        public static readonly Tracer DServices = new Tracer("DServices");

        private readonly string category;

        private Tracer(string category)
        {
            this.category = category;
        }

        public void Trace(string format, params object[] args)
        {
            Trace(TraceKind.Normal, format, args);
        }

        public void Trace(TraceKind kind, string format, params object[] args)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + category + " " + kind + ": "
                + (args == null || args.Length == 0 ? format : string.Format(format, args));
            System.Diagnostics.Trace.WriteLine(line);
            if ((kind & TraceKind.Error) != 0)
            {
                Console.Error.WriteLine(line);
            }
        }

        public void Error(string format, params object[] args)
        {
            Trace(TraceKind.Error, format, args);
        }

        public void Error(Exception e, string format, params object[] args)
        {
            Trace(TraceKind.Error, format, args);
            Trace(TraceKind.Error, e.ToString());
        }

        /// <summary>The user's call (a launch) ends in this error: traced, and noted for the call's problem report.</summary>
        public void CallCompletedWithError(string message)
        {
            Error(message);
            ProblemReporter.NoteError();
        }

        public void CallCompletedWithError(Exception e, string message)
        {
            Error(e, message);
            ProblemReporter.NoteError();
        }

        /// <summary>An error that was expected and is handled; traced as a normal line.</summary>
        public void UninterestingError(Exception e, string message)
        {
            Trace(message + ": " + e.Message);
        }

        /// <summary>A failure to reach a server.</summary>
        public void NetworkError(Exception e, string message)
        {
            Error(e, message);
        }

        public void AssertFailed(string message)
        {
            Error("Assertion failed: " + message);
        }

        /// <summary>Traces the start of a block now and its end when the result is disposed.</summary>
        public IDisposable Block(string format, params object[] args)
        {
            return Block(TraceKind.Normal, format, args);
        }

        public IDisposable Block(TraceKind kind, string format, params object[] args)
        {
            string text = args == null || args.Length == 0 ? format : string.Format(format, args);
            Trace(kind, "Enter " + text);
            return new BlockEnd(this, kind, text);
        }

        private sealed class BlockEnd : IDisposable
        {
            private readonly Tracer tracer;
            private readonly TraceKind kind;
            private readonly string text;

            public BlockEnd(Tracer tracer, TraceKind kind, string text)
            {
                this.tracer = tracer;
                this.kind = kind;
                this.text = text;
            }

            public void Dispose()
            {
                tracer.Trace(kind, "Exit " + text);
            }
        }
    }

    /// <summary>The trace set-up of a program.</summary>
    public static class TraceModule
    {
        /// <summary>
        /// With a trace configuration (the file confFile in dir, else defaultConfig when not null), the
        /// trace lines of module also go to the file &lt;dir&gt;/&lt;module&gt;.log.
        /// </summary>
        public static void Init(string dir, string confFile, string module, string[] args, string defaultConfig)
        {
            if (File.Exists(Path.Combine(dir, confFile)) || defaultConfig != null)
            {
                Directory.CreateDirectory(dir);
                System.Diagnostics.Trace.Listeners.Add(new TextWriterTraceListener(Path.Combine(dir, module + ".log")));
                System.Diagnostics.Trace.AutoFlush = true;
            }
        }
    }
}
