/*
 * Prints or previews a spooled XPS document, then deletes the spool file. Main takes the file path
 * from the first argument; a lone "-" makes HelperFunctions copy standard input into a new temp
 * .xps file instead. Main reads the document's job print ticket through ObrotroXpsPrintTicket to
 * find a preview request. Preview opens the file in its shell viewer and blocks until that viewer
 * exits. Printing goes through StartPrintDocument, which picks a queue, writes the document and
 * polls the newest job until it is printed, deleted or times out. A registry debug level, read
 * once when HelperFunctions is constructed, is shared by every step and controls tracing, message
 * boxes, exception handling and whether the spool file is kept.
 */
using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Documents;

using System.Windows.Xps.Packaging;
using System.Windows.Xps.Serialization;
using System.Xml;

using System.Collections;
using System.Windows.Xps;

using System.Printing;
using System.Threading;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security;
using System.Windows.Forms;
using xpsprinthelper.Helper;

namespace xpsprinthelper
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Stays false unless PrintDocument reports success; a false result sends the file to
            // preview instead.
            bool bStatus = false;
            // Constructing the helper reads the debug level from the registry, so DebgFlags is set
            // before any later check uses it.
            HelperFunctions hfHelper = new HelperFunctions();

            // With no arguments the name is empty, and the args.Length check below then skips all
            // work.
            string FileName = args.Length >= 1 ? args[0] : "";




            // The document arrives on standard input here; it is copied into a new temp .xps file
            // whose path replaces the argument.
            if (FileName.Equals("-"))
            {
                 FileName = hfHelper.GetSpoolFileFromPipe();
            }

            // HOMEDRIVE is saved here, cleared for the whole printing or preview step and put back
            // at the end of Main.
            string HomeDrive = Environment.GetEnvironmentVariable("HOMEDRIVE");
            
            Environment.SetEnvironmentVariable("HOMEDRIVE", null); //Temporarily Unset HOMEDRIVE

            if (args.Length >= 1)
            {
                // A missing file only produces a trace; nothing is printed, previewed or deleted.
                if (File.Exists(FileName))
                {
                    // Code which may cause an exception.

                    try
                    {
                        // Opened read-only just long enough to read the job print ticket. A
                        // document without a ticket is neither printed nor previewed, but the
                        // spool file is still deleted below.
                        using (XpsDocument doc =
                            new XpsDocument(FileName, FileAccess.Read))
                        {

                            if (doc.FixedDocumentSequenceReader.PrintTicket != null)
                            {
                                
                                ObrotroXpsPrintTicket pt;
                                // The ticket stream is scanned for a preview request; the debug
                                // level decides how much is traced and whether the ticket is saved
                                // to disk.
                                pt = new ObrotroXpsPrintTicket(doc.FixedDocumentSequenceReader.PrintTicket.GetXmlStream(), hfHelper .DebgFlags );

                                // The document is closed before printing or previewing by path, so
                                // this reader no longer has the file open while other components
                                // use it.
                                doc.Close();
                                if (pt.PrintPreview)
                                {
                                    if (hfHelper.DebgFlags > 2)
                                   { System.Diagnostics.Trace.Write("Preview Flag is Set"); }
                                    hfHelper.PreviewDocument(FileName);
                                }
                                else
                                {
                                
                                    // With only the file argument, the empty printer name makes
                                    // StartPrintDocument use the default queue; otherwise the
                                    // second argument is the printer name.
                                    if (args.Length == 1)
                                    { bStatus = hfHelper.PrintDocument("", FileName); }
                                    else
                                    {
                                        string p = args[1];
                                        // Every comma in the printer argument becomes a double
                                        // quote before it is matched against queue full names, so
                                        // a,b becomes a"b.
                                        p = p.Replace(',', '"');
                                        bStatus = hfHelper.PrintDocument(p, FileName);
                                    }

                                    // Printing failed or the printer was not found, so the
                                    // document is shown in preview instead of being dropped.
                                    if (!bStatus)
                                    { 
                                        if (hfHelper.DebgFlags > 2)
                                            { System.Diagnostics.Trace.Write("An Error Occured while printing - Previewing File", FileName); }
                                        hfHelper.PreviewDocument(FileName);
                                    }
                                }
                            }
                        }
                    
                        // Debug levels above 3 keep the spool file for inspection. Otherwise it is
                        // deleted after a one-second pause, or scheduled for deletion at reboot if
                        // it is still in use.
                        if (File.Exists(FileName) && hfHelper.DebgFlags <= 3)
                        {
                            Thread.Sleep(1000);
                            FileHelper.SafeDelete(FileName, hfHelper.DebgFlags);
                            if (hfHelper.DebgFlags >= 1)
                            {System.Diagnostics.Trace.Write("Deleted File", FileName);}
                        }

                    }
                    catch (Exception ex)
                    {
                        // The error is traced and shown only at debug levels above 2; the spool
                        // file is deleted on this path whatever the debug level.
                        if (hfHelper.DebgFlags > 2)
                        {
                            System.Diagnostics.Trace.Write(ex.Message, "Main Exception");
                            System.Windows.Forms.MessageBox.Show(ex.Message, FileName);
                        }

                        if (File.Exists(FileName))
                        {
                            FileHelper.SafeDelete(FileName, hfHelper.DebgFlags);
                        }
                    }
                }
                else
                {
                    System.Diagnostics.Trace.Write("File Not Found", FileName);
                }
            }

            // Restored after the work is done, including when the file was missing or no argument
            // was given.
            Environment.SetEnvironmentVariable("HOMEDRIVE", HomeDrive); //Restore HOMEDRIVE
        }
    }

    /// <summary>
    /// Reads a job print ticket and records whether it asks for preview. Only the stream-taking
    /// constructor parses anything; the parameterless one leaves PrintPreview false.
    /// </summary>
    class ObrotroXpsPrintTicket
    {
        #region ParsePrintInfo
        string ptPreview;
        string ptYes;
        bool m_PrintPreview;
        private string privateNamespace;


        public ObrotroXpsPrintTicket() { privateNamespace = "http://www.obrotro.com/cps/2007/08/printing/XpsUpd"; }

        public ObrotroXpsPrintTicket(Stream printTicketDocument, uint dbgflg)
        {
            if (dbgflg > 2) 
            { System.Diagnostics.Trace.WriteLine("Print ticket Document Enter"); }

            // The preview token must be found first, and the yes token is then searched for only
            // after it, within the same child element.
            ptPreview = "ctx:JobPreview";
            ptYes = "ctx:Yes";

            m_PrintPreview = false;

            privateNamespace = "http://www.obrotro.com/cps/2007/08/printing/XpsUpd";

            // The stream is rewound first, so a stream already read to its end still loads from
            // the start.
            printTicketDocument.Seek(0, SeekOrigin.Begin);
            XmlDocument xDoc = new XmlDocument();
            // With no resolver, external references in the ticket XML are not fetched while
            // loading.
            xDoc.XmlResolver = null;
            xDoc.Load(printTicketDocument);

            // At debug level 4 and above, the parsed ticket is written to PrintTicket.XML in the
            // current working directory.
            if (dbgflg >= 4)
            { xDoc.Save("PrintTicket.XML"); }

            //
            // Get a reference to the document elelements
            //
            XmlElement rootElem = xDoc.DocumentElement;
            XmlNode nextNode;
            
            //
            // Iterate the document
            //
            for (IEnumerator ie = rootElem.GetEnumerator(); ie.MoveNext(); )
            {
                // Each direct child of the root is checked as raw markup text. A child that holds
                // ctx:JobPreview followed later by ctx:Yes sets the flag, while ctx:Yes appearing
                // only before the token does not. Once set, later children never clear the flag.
                nextNode = (XmlNode)ie.Current;
                int x = nextNode.OuterXml.IndexOf(ptPreview,0);
                if (-1 != x)
                {
                    int y = nextNode.OuterXml.IndexOf(ptYes, x + ptPreview.Length);
                    if (-1 != y)
                    {
                        if ( dbgflg > 2)
                        {System.Diagnostics.Trace.Write("Preview Flag is set");}
                        
                        m_PrintPreview = true;
                    }
                }
            }
            if (dbgflg > 2)
            {System.Diagnostics.Trace.WriteLine("Print ticket Document Leave");}
        }

        /// <summary>
        /// Settable so callers can override the parsed result; Main only reads it.
        /// </summary>
        public bool PrintPreview
        {
            set
            {
                this.m_PrintPreview =  value;
            }
            get 
            {
                return m_PrintPreview;
            }
        }

        public string PrivateNamespace
        {
            set
            {
                this.privateNamespace = value;
            }
            get
            {
                return privateNamespace;
            }
        }

        #endregion ParsePrintInfo
    }

    /// <summary>
    /// Shared services for Main: the debug level, reading standard input into a spool file,
    /// preview, printing and job polling. Every method reads the debug level that the constructor
    /// set once.
    /// </summary>
    public class HelperFunctions
    {
        /// <summary>
        /// Debug level from the registry; it stays 0 when the key or value is missing or
        /// unreadable.
        /// </summary>
        uint uDebugFlags;

        #region DLL Imports
        [DllImport("kernel32", SetLastError = true)]
        protected static extern IntPtr GetStdHandle(int nStdHandle);

        [DllImport("kernel32", SetLastError = true)]
        protected static extern IntPtr CreateFile(string FileName, uint DesiredAccess, uint ShareMode, uint SecurityAttributes, uint CreationDisposition, uint FlagsAndAttributes, int hTemplateFile);

        [DllImport("kernel32", SetLastError = true)]
        protected static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32", SetLastError = true)]
        unsafe protected static extern bool ReadFile(IntPtr hFile, void* pBuffer, int NumberOfBytesToRead, int* pNumberOfBytesRead, int Overlapped);

         [DllImport("kernel32", SetLastError = true)]
        unsafe protected static extern bool WriteFile(IntPtr hFile, void* pBuffer, int NumberOfBytesToWrite,int* pNumberOfBytesWritten, int Overlapped);
        #endregion Dll Imports

        /////////////////////////////
        // Get and set Debug Flags //
        /////////////////////////////
        #region DebugFlag get set
        public uint DebgFlags
        {
            set { uDebugFlags = value; }
            get { return uDebugFlags; }
        }
        #endregion DebugFlag get set
        
        // Constructor
        public HelperFunctions()
         {
            GetDebugFlags();
         }
        
        /// <summary>
        /// Copies all of standard input into a new .xps file in the temp folder and returns that
        /// file's path.
        /// </summary>
        public unsafe string GetSpoolFileFromPipe()
        {
            IntPtr readHandle = GetStdHandle(-10); // STD_INPUT_HANDLE
            // The temp name only supplies a unique base name. The .xps file beside it is created,
            // and the placeholder that GetTempFileName made is removed.
            string tfile = Path.GetTempFileName();

            string xpsfile = Path.ChangeExtension(tfile, "xps");
            IntPtr writeHandle = CreateFile(xpsfile, 1073741824u, 0u, 0u, 2u, 0u, 0);
            File.Delete(tfile);
            // Data moves in 64 KB chunks through one pinned buffer that ReadFile and WriteFile
            // share.
            int InBuffer = 65536;
            byte[] ba = new byte[InBuffer];

            fixed (byte* bptr = ba)
            {
                int iBytesRead = 0;
                int iBytesWritten = 0;
                int iLastError = 0;

                do
                {
                    // Counts are reset on each pass, so after a broken pipe the final write copies
                    // zero bytes and the loop then ends on the error check.
                    iBytesRead = 0;
                    iBytesWritten = 0;

                    // read input from parent process
                    if (!ReadFile(readHandle, bptr, InBuffer, &iBytesRead, 0))
                    {
                        // A broken pipe means the writing end has closed; any other read error
                        // stops copying at once.
                        iLastError = Marshal.GetLastWin32Error();
                        // 0x6d = ERROR_BROKEN_PIPE
                        if (iLastError != 0x6d)
                            break;
                    }

                    // write input to the spool file
                } while (WriteFile(writeHandle, bptr, iBytesRead, &iBytesWritten, 0) && iLastError != 0x6d && iBytesRead != 0);
            }                       

            // The file is closed before its path is returned, so the document reader can open it.
            CloseHandle(writeHandle);

            return xpsfile;
        }
        
        #region Preview Document
        // Preview Document in XPSPrintExtHelper
        ///////////////////////////////////////////////
        // Just preview the document in XPSPrintHelper
        ///////////////////////////////////////////////
        public bool PreviewDocument(XpsDocument doc)
        {
            DocumentViewer dv = new DocumentViewer();
            dv.Document = doc.GetFixedDocumentSequence();
            doc.Close();
            return true;
        }

        /// <summary>
        /// Opens the file with the shell's default handler for its type and blocks until the viewer
        /// closes. It always returns true, so Main cannot tell whether preview worked.
        /// </summary>
        public bool PreviewDocument(string DocName)
        {

            if (DebgFlags > 2)
            { System.Diagnostics.Trace.WriteLine("Helper Preview Document Enter"); }

            Process p;

            ProcessStartInfo pStartInfo = new ProcessStartInfo();
            pStartInfo.Verb = "open";
            pStartInfo.FileName = DocName;
            pStartInfo.UseShellExecute = true;

            p = Process.Start(pStartInfo);
            // The launched process is waited on first; the fixed fifteen-second pause then runs
            // before looking for a process with the viewer's name.
            if (p != null)
                p.WaitForExit();

            //////////////////////////////////////////////////////////////////////////
            // HACK: To see if the XPSViewer has started.
            Thread.Sleep(15000);
            //////////////////////////////////////////////////////////////////////////
            try
            {
                Process[] _Proc = Process.GetProcessesByName("XPSViewer");

                // Only the first matching process is waited on; if none is found after the pause,
                // the method returns straight away.
                if (_Proc.Length >= 1)
                {
                    _Proc[0].WaitForExit();
                }

                if (DebgFlags > 2)
                { System.Diagnostics.Trace.WriteLine("Helper::Preview Document Leave"); }
            
            }
            catch (Exception e)
            {
                // Errors while finding or waiting on the viewer are traced by type name only and
                // do not change the result.
                System.Diagnostics.Trace.Write(e.GetType().Name, "Helper::PreviewDocument - General Error");
            }
            return true;
        }
        #endregion Preview Document

        /// <summary>
        /// Reads the XPS value under the machine-wide debug key into DebgFlags. A missing key
        /// leaves the level at 0, a missing value raises the IOException handled below, and access
        /// failures are traced without stopping the program.
        /// </summary>
        void GetDebugFlags()
        {
            try
            {

                RegistryKey DbgKy = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\ICA Client\PrintDebugFlags");

                if (DbgKy != null)
                {
                    try
                    {
                        RegistryValueKind valueKind = DbgKy.GetValueKind("XPS");
                        // A value that is not numeric or is negative fails the unsigned
                        // conversion, lands in the general catch and leaves the level unchanged.
                        DebgFlags = Convert.ToUInt32(DbgKy.GetValue("XPS"));

                        if (DebgFlags >= 1)
                        {
                            System.Diagnostics.Trace.Write(DebgFlags.ToString(), "Helper::GetDebugFlags = ");
                        }
                    }
                    catch (System.IO.IOException ex)
                    {
                        System.Diagnostics.Trace.Write(ex.GetType().Name, "Helper::GetDebugFlags = XPS Reg key not avaliable");
                    }

                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.Write(ex.GetType().Name, "Helper::GetDebugFlags = XPS Reg key ERROR");
                    }
                }

            }

            catch (SecurityException ex)
            {
                System.Diagnostics.Trace.Write(ex.GetType().Name, "Helper::GetDebugFlags = PintDebugFlags Reg key - Access Denied");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.Write(ex.GetType().Name, "Helper::GetDebugFlags = PintDebugFlags Reg key - Error");

            }
        }

        /// <summary>
        /// Returns the print-wait timeout in minutes from the Interval value; 0 means no limit and
        /// is also returned on a missing key, a missing value or any error.
        /// </summary>
        uint GetTimeInterval()
        {
            /////////////////////////////////////////////////////////////
            // Check The Registry For Timeout value in Mintues - Seconds
            /////////////////////////////////////////////////////////////
            uint uTimeInterval = 0;

            try
            {

                RegistryKey tmo = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\ICA Client\XPSPrintHelper");

                if (tmo != null)
                {
                    try
                    {
                        RegistryValueKind valueKind = tmo.GetValueKind("Interval");
                        uTimeInterval = Convert.ToUInt32(tmo.GetValue("Interval"));

                        if (DebgFlags >= 1)
                        {
                            System.Diagnostics.Trace.Write(uTimeInterval.ToString(), "Helper::GetTimeInterval = ");
                        }
                    }
                    catch (System.IO.IOException ex)
                    {
                        System.Diagnostics.Trace.Write(ex.GetType().Name, "Helper::GetTimeInterval = XPS Reg key not avaliable");
                        return 0;
                    }

                    catch (Exception ex)
                    {
                        System.Diagnostics.Trace.Write(ex.GetType().Name, "Helper::GetTimeInterval = XPS Reg key ERROR");
                        return 0;
                    }
                }

            }

            catch (SecurityException ex)
            {
                System.Diagnostics.Trace.Write(ex.GetType().Name, "Helper::GetDebugFlags = GetTimeInterval Reg key - Access Denied");
                return 0;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.Write(ex.GetType().Name, "Helper::GetDebugFlags = GetTimeInterval Reg key - Error");
                return 0;
            }

            return uTimeInterval;
        }
        /// <summary>
        /// Chooses a queue, sends the file to it and waits for the resulting job. The result is
        /// true whenever a queue was chosen, even if the wait timed out. It is false when the named
        /// printer matched no queue, in which case a message box is shown. Exceptions from writing
        /// the document are left to PrintDocument.
        /// </summary>
        public bool StartPrintDocument(string PrinterName, string FileName)
        {
            bool boolStatus = false;

            PrintQueue docQ = null;
            
            LocalPrintServer lps = new LocalPrintServer();


            // A null name or one shorter than three characters selects the default queue, so the
            // empty name Main passes for a single argument prints there.
            if (PrinterName == null || PrinterName.Length < 3)
                {
                    boolStatus = true;
                    docQ = lps.DefaultPrintQueue;
                }
                else
                {
                    // Only local queues and printer connections are searched. The name must equal
                    // the queue's full name, ignoring case, and the first match wins.
                    EnumeratedPrintQueueTypes[] enumerationFlags = {EnumeratedPrintQueueTypes.Local, 
                                                                    EnumeratedPrintQueueTypes.Connections};

                    PrintQueueCollection prQc = lps.GetPrintQueues(enumerationFlags);

                    foreach (PrintQueue PqCacheItem in prQc)
                     {
                        if ((string.Compare(PrinterName, PqCacheItem.FullName, true)) == 0)
                        {
                            boolStatus = true;
                            docQ = PqCacheItem;

                            if (DebgFlags > 2)
                                System.Diagnostics.Trace.Write(docQ.Name, "Helper::PrintDocument found printer");
                            break;
                        }
                    }


                }

                if (docQ != null)
                {
                    
                    // The description is set on the queue's current job settings before the writer
                    // is created from that queue.
                    docQ.CurrentJobSettings.Description = "Obrotro XPS Print Document";

                    XpsDocumentWriter writer = PrintQueue.CreateXpsDocumentWriter(docQ);

                    // Sends the whole file from its path; whether it actually printed is checked
                    // separately through the queue's job list.
                    writer.Write(FileName, XpsDocumentNotificationLevel.ReceiveNotificationEnabled);

                    Thread.Sleep(5000);

                    try
                    {
                        // Raw-only queues skip the job wait entirely, so the method returns as
                        // soon as the write finishes.
                        if (!docQ.IsRawOnlyEnabled)
                        {
                            // The job tracked is whichever job on this queue has the latest
                            // submission time after the five-second pause, taken to be the one
                            // just written.
                            PrintSystemJobInfo job = GetMostRecentlySubmittedJob(docQ);
                            if (job != null)
                            {

                                ///////////////////////////////////////////////////////////////////
                                // If the time interval is not in the registry we need to 
                                // assume something goofy has happened and we will wait indefinitly
                                // for the job to complete. If there is a valid number in the 
                                // registry assume that is the wait time.
                                ///////////////////////////////////////////////////////////////////
                                uint uTimeOut = GetTimeInterval();
                                // For example, an Interval of 3 polls every two seconds for up to
                                // three minutes, about 90 checks.
                                if (uTimeOut == 0)
                                {
                                    PollForJobCompletion(job, TimeSpan.FromSeconds(2), TimeSpan.MaxValue); 
                                }
                                else
                                {
                                    PollForJobCompletion(job, TimeSpan.FromSeconds(2), TimeSpan.FromMinutes(uTimeOut));
                                }
                            }
                        }
                    }
                    catch (PrintSystemException ex)
                    {
                        // Queue errors during the job lookup or wait are swallowed here, and the
                        // result stays true because a queue was found.
                        if (DebgFlags > 1)
                        {System.Diagnostics.Trace.Write(ex.Message, "Helper::PrintDocument Print Q exception");}
                    }




                }



            // Reached only when no queue matched the name; the caller then previews the document.
            if (!boolStatus)
            {
                    if (DebgFlags > 2)
                        System.Diagnostics.Trace.Write(PrinterName, "Helper::PrintDocument printer NOT found ");
                    MessageBox.Show("Helper::PrintDocument - printer NOT found - Previewing Document ", PrinterName);

                
               
             }

            return boolStatus;
        }

        #region Print Document
        /// <summary>
        /// Wraps StartPrintDocument with error handling that reports print failures by trace and
        /// message box and returns false, so Main falls back to preview. At debug level 5 and above
        /// nothing is caught here. Exceptions then reach Main's handler, which deletes the spool
        /// file without previewing.
        /// </summary>
        public bool PrintDocument(string PrinterName, string FileName)
        {
            bool boolStatus;

            string errMsg;

            boolStatus = false;


            if (DebgFlags > 2)
            { System.Diagnostics.Trace.Write("Helper::PrintDocument Enter"); }
            
            if (DebgFlags >= 5)
            {
                boolStatus = StartPrintDocument(PrinterName, FileName);
            }
            else
            {
                try
                {

                    boolStatus = StartPrintDocument(PrinterName, FileName);

#region errhandler
                }

                catch (PrintJobException ex)
                {
                    errMsg = "Helper::PrintDocument - Print Job Exception - " + PrinterName;
                    // When the message refers to an inner exception, that inner exception's
                    // message is traced and shown instead.
                    if (ex.Message.Contains("inner exception"))
                    {
                        System.Diagnostics.Trace.Write(ex.InnerException.Message, PrinterName);
                        MessageBox.Show(ex.InnerException.Message, errMsg);
                    }
                    else
                    { 
                        System.Diagnostics.Trace.Write(ex.Message, PrinterName);
                        MessageBox.Show(ex.Message, errMsg);
                    }

                }
                catch (PrintQueueException ex)
                {
                    errMsg = "Helper::PrintDocument - Printer Exception - " + PrinterName;
                    boolStatus = false;

                    System.Diagnostics.Trace.Write(ex.Message, PrinterName);
                    MessageBox.Show(ex.Message, errMsg);
                    
                }
                catch (Exception ex)
                {
                    // Exception types other than the two print exceptions are traced only, with no
                    // message box.
                    errMsg = "Helper::PrintDocument - Exception - " + ex.GetType().Name;
                    boolStatus = false;
                    System.Diagnostics.Trace.Write(ex.Message, "TitleBar");
                }
            }
#endregion

            if (DebgFlags > 2)
            { System.Diagnostics.Trace.Write("Helper::PrintDocument Leave"); }
           
            return boolStatus;
        }
#endregion Print Document

        #region OTHERSTUFF

        /// <summary>
        /// Returns the job with the latest submission time, or null when the queue lists no jobs;
        /// when times are equal, the first job listed is kept.
        /// </summary>
        static PrintSystemJobInfo GetMostRecentlySubmittedJob(PrintQueue queue)
        {
            if (queue == null)
            {
                throw new ArgumentNullException("queue");
            }
            PrintSystemJobInfo selectedJob = null;
            DateTime latestDateTime = DateTime.MinValue;
            PrintJobInfoCollection allJobs = queue.GetPrintJobInfoCollection();
            foreach (PrintSystemJobInfo job in allJobs)
            {
                if (job.TimeJobSubmitted > latestDateTime)
                {
                    latestDateTime = job.TimeJobSubmitted;
                    selectedJob = job;
                }
            }
            return selectedJob;
        }

        // Wait unitl the document is printed or killed
        static bool PollForJobCompletion(PrintSystemJobInfo job, TimeSpan pollInterval, TimeSpan timeout)
        {
             if (job == null)
            {
                throw new ArgumentNullException("job");
            }
            // Sleeps before every check, so even a finished job takes one interval to be seen.
            // Returns true once the job is printed or deleted and false when the timeout passes.
            // With TimeSpan.MaxValue the elapsed time never reaches the limit, so it polls until
            // one of those states.
            DateTime start = DateTime.Now;
            
            while (DateTime.Now - start < timeout)
            {
                Thread.Sleep(pollInterval);
                // Refresh reloads the job's status from the print system before the flags are
                // read.
                job.Refresh();
                if (job.IsPrinted || job.IsDeleted)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion OTHERSTUFF
    }
}
