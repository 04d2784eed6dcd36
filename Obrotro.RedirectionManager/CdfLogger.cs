using System;
using Obrotro.Diagnostics;

namespace Obrotro.RedirectionManager
{
    /// <summary>
    /// CdfLogger is the .NET logger used for CDF logging 
    /// </summary>

    [System.ComponentModel.RunInstaller(true)]

    // Every *.dll has to be registered with CDF to be used by .NET logger
    [TracingModule("IcaClient_RedirManager", "6C8E0EE6-61A4-4FE5-8A04-52BB6C99F342")]
    public class CdfModule : TraceModule
    {
    }

    public class CdfLogger : Trace
    {
        /// <summary>
        /// Singleton logger for CDF logging
        /// </summary>
        public static CdfLogger Logger
        {
            get;
            private set;
        }

        private CdfLogger(Type traceModule) : base(traceModule)
        {

        }

        /// <summary>
        /// Construct singleton logger object once - SINGLETON
        /// </summary>
        static CdfLogger()
        {
            Logger = new CdfLogger(typeof(CdfModule));
        }

        /// <summary>
        /// Log for Controlpanel,Downlevel and Usb
        /// Signature : Methodname + Entry/Exit/EntryExit + "reason if any"
        /// </summary>

        private void TraceEntryExitLog(SeverityLevel level, string format, params object[] args)
        {
            if (Logger.IsEnabled(Category.General, level))
            {
                Logger.RecordTrace(Category.General, level, format, args);
            }
        }

        /// <summary>
        /// Log for handled conditions indicating some info
        /// </summary>
        private void TraceMessage(SeverityLevel level, string format, params object[] args)
        {
            if (Logger.IsEnabled(Category.Information, level))
            {
                Logger.RecordTrace(Category.Information, level, format, args);
            }
        }
         
       
        /// <summary>
        /// Log for Errors.
        /// Use the following signature.
        /// Signature: Error at: ClassName::Methodname -> "Errormessage" Reason: OPTIONAL Err:"Error obtained from ex" 
        /// </summary>

        private void TraceError(SeverityLevel level, string format, params object[] args)
        {
            if (Logger.IsEnabled(Category.Error, level))
            {
                Logger.RecordTrace(Category.Error, level, format, args);
            }
        }

        private void TraceWarning(SeverityLevel level, string format, params object[] args)
        {
            if (Logger.IsEnabled(Category.Warning, level))
            {
                Logger.RecordTrace(Category.Warning, level, format, args);
            }
        }

        /// <summary>
        /// Static method to call Entry/Exit logger
        /// </summary>
        public static void TraceEntryExitLog(string format, params object[] args)
        {
            Logger.TraceEntryExitLog(SeverityLevel.Granular, format, args);
        }

        /// <summary>
        /// Static method to call Informational logger
        /// </summary>
        public static void TraceMessage(string format, params object[] args)
        {
            Logger.TraceMessage(SeverityLevel.Verbose, format, args);
        }
       
        /// <summary>
        /// Static method to call error logger
        /// </summary>
        public static void TraceError(string format, params object[] args)
        {
            Logger.TraceError(SeverityLevel.Verbose, format, args);
        }
    }
}
