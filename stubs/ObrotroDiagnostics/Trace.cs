// Stand-in for the maker's tracing library Obrotro.Diagnostics, which cannot be had.
// Holds only what Obrotro.RedirectionManager calls; each trace line goes to the .NET trace
// listeners (under Mono e.g. MONO_TRACE_LISTENER=Console.Out), prefixed with the module name.
using System;
using System.Globalization;

namespace Obrotro.Diagnostics
{
    public enum Category
    {
        General,
        Information,
        Error,
        Warning
    }

    public enum SeverityLevel
    {
        Granular,
        Verbose
    }

    /// <summary>
    /// Base of a module that writes traces; the module is named by its TracingModuleAttribute.
    /// </summary>
    public class TraceModule
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TracingModuleAttribute : Attribute
    {
        public TracingModuleAttribute(string moduleName, string guid)
        {
            ModuleName = moduleName;
        }

        public string ModuleName { get; private set; }
    }

    /// <summary>
    /// Writes the trace lines of one trace module.
    /// </summary>
    public class Trace
    {
        private readonly string moduleName;

        protected Trace(Type traceModule)
        {
            var module = (TracingModuleAttribute)Attribute.GetCustomAttribute(traceModule, typeof(TracingModuleAttribute));
            moduleName = module != null ? module.ModuleName : traceModule.Name;
        }

        /// <summary>
        /// True while any trace listener would receive the line.
        /// </summary>
        public bool IsEnabled(Category category, SeverityLevel level)
        {
            return System.Diagnostics.Trace.Listeners.Count > 0;
        }

        /// <summary>
        /// Writes one line; a format given without arguments, or one that does not fit them, is written as it stands.
        /// </summary>
        public void RecordTrace(Category category, SeverityLevel level, string format, params object[] args)
        {
            string text = format;
            if (args != null && args.Length > 0)
            {
                try
                {
                    text = string.Format(CultureInfo.InvariantCulture, format, args);
                }
                catch (FormatException)
                {
                    text = format + " " + string.Join(", ", args);
                }
            }
            System.Diagnostics.Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0:HH:mm:ss.fff} {1} {2} {3}: {4}", DateTime.Now, moduleName, category, level, text));
        }
    }
}
