using System;
using System.IO;
using System.Xml;
using System.Threading;
using System.Globalization;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using Obrotro.Diagnostics;
using Microsoft.Win32.SafeHandles;
using System.Security.Permissions;
using Obrotro.RedirectionManager.COM;


namespace Obrotro.RedirectionManager.Manager.Common
{
    /// <summary>
    /// Manager base class for hosting named pipe and communicating with channel redirector
    /// </summary>
    public abstract class RedirectionManagerBase : IDisposable, IManager
    {
        /// <summary>
        /// A reasonably reliable way to determine the number of bytes present in the returned xml inside the Read methods
        /// </summary>
        static readonly int SizeInfoLength = "<Size>0x12345678</Size>".Length;

        /// <summary>
        /// Name of the channel being redirected
        /// </summary>
        private readonly string channelName;

        /// <summary>
        /// Session id of the current active session
        /// </summary>
        private readonly int sessionId;

        /// <summary>
        /// pipe stream used for communicating to and from the VC core
        /// </summary>
        private FileStream pipeFStream;

        /// <summary>
        /// pipe handle for communicating to ands from the VC core
        /// </summary>
        private SafeFileHandle pipeHandle;

        /// <summary>
        /// Win 32 window handle of the current active session or of the
        /// plugin associated with the process in question, accepts IWin32WindowHandle as type
        /// </summary>
        private Win32WindowHandle parentHandle;

        /// <summary>
        /// This object contains topmost callbacks which the service host layer uses to communicate
        /// with the PNA Plugin Helper service
        /// </summary>
        private InteropCallback interopCallbacks;

        /// <summary>
        /// Event handle that mirrors the manager keepalive flag status
        /// </summary>
        private EventWaitHandle evtHandleSessionRedirManagerRunning;

        /// <summary>
        /// Flag indicating event creation, to avoid forceful assignment 
        /// of event state.
        /// </summary>
        private bool evtCreatedNew;

        /// <summary>
        /// handle to the current session main window
        /// </summary>
        private IntPtr handleSessionMainWindow;

        /// <summary>
        /// Name of the event that signals if a redirection manager is running
        /// </summary>
        private string evtName;

        /// <summary>
        /// flag that the redirection manager uses to enquire if active mode services is active or not
        /// </summary>
        protected bool isActive;

        /// <summary>
        /// Delegate for read callback
        /// </summary>
        private readonly AsyncCallback readAsyncCallback;

        /// <summary>
        /// Delegate for write callback
        /// </summary>
        private readonly AsyncCallback writeAsyncCallback;

        /// <summary>
        /// Object synchronization lock for read sync.
        /// </summary>
        private readonly object readLock = new object();

        /// <summary>
        /// Callback functionality associated with client status changed event
        /// </summary>
        public Delegate_for_OnStatusChanged StatusActiveChanged;

        /// <summary>
        /// Delegate type for active status changed
        /// </summary>
        /// <param name="sessionUniqueId"></param>
        public delegate void Delegate_for_OnStatusChanged(int sessionUniqueId);

        /// <summary>
        /// Callback functionality associated with OnStopped event
        /// </summary>
        public Delegate_for_OnStopped Stopped;

        /// <summary>
        /// Type of delegate used when redirection manager is stopped by the ICA task framework
        /// </summary>
        /// <param name="sessionUniqueId"></param>
        public delegate void Delegate_for_OnStopped(int sessionUniqueId);

        /// <summary>
        /// Process incoming data, implemented by sub classes
        /// </summary>
        /// <param name="data"></param>
        protected abstract void ProcessData(byte[] data);

        /// <summary>
        /// Set the internal active state.
        /// </summary>
        /// <param name="newActiveState">New state of the pipe</param>
        protected abstract void PipeStateChange(bool newActiveState);

        /// <summary>
        /// Constructor for channel manager service class
        /// </summary>
        /// <param name="SessionId">Local id of the session for which comms is required</param>
        /// <param name="callbacks">Callbacks into the hosting layer</param>
        /// <param name="chName">Name of the Obrotro channel to redirect</param>
        /// <param name="parent">Parent window handle</param>
        /// <param name="singleton">Whether only one manager per session window and channel may run</param>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
        protected RedirectionManagerBase(int SessionId, InteropCallback callbacks,
                                         String chName, Win32WindowHandle parent, bool singleton)
        {
            CdfLogger.TraceEntryExitLog(
                    "RedirectionManagerBase::RedirectionManagerBase : Entry with session id {0}, channel {1}, singleton {2}",
                    SessionId,
                    chName,
                    singleton
                );

            sessionId = SessionId;
            interopCallbacks = callbacks;
            channelName = chName;
            parentHandle = parent;
            readAsyncCallback = new AsyncCallback(this.OnCompletedRead);
            writeAsyncCallback = new AsyncCallback(this.OnCompletedWrite);
            handleSessionMainWindow = IntPtr.Zero;
            evtName = String.Empty;

            //If singleton is required then create an event whose name includes
            //the pipe name and the main session window handle
            //If that event already exists then  pipe handler is already present
            //and KeepAlive must be set to false - So that it can be used to
            //terminate the loop.

            if (singleton)
            {
                evtName = "Global\\ObrotroRedirectionManager-";
                if (Callbacks != null && Callbacks.GetSessionMainWindow != null)
                    handleSessionMainWindow = Callbacks.GetSessionMainWindow(sessionId);

                if (handleSessionMainWindow != IntPtr.Zero)
                {
                    evtName += handleSessionMainWindow.ToString() + "-" + channelName.Trim();

                    CdfLogger.TraceEntryExitLog(
                        "RedirectionManagerBase::RedirectionManagerBase : use event {0} to enforce singleton", 
                        evtName
                    );

                    try
                    {
                        evtHandleSessionRedirManagerRunning = new EventWaitHandle(
                                                                false,
                                                                EventResetMode.ManualReset,
                                                                evtName,
                                                                out evtCreatedNew
                                                            );

                        CdfLogger.TraceMessage(
                            "RedirectionManagerBase::RedirectionManagerBase : {0}",
                            evtCreatedNew ? "new" : "existing"
                        );

                        KeepAlive = evtCreatedNew;
                    }
                    catch (Exception)
                    {
                        KeepAlive = false;
                        CdfLogger.TraceMessage(
                            "RedirectionManagerBase::RedirectionManagerBase : exception occurred while creating the event"
                        );
                    }
                }
                else
                {
                    KeepAlive = false;
                }
            }
            else
                KeepAlive = true;
        
            CdfLogger.TraceEntryExitLog(
                    "RedirectionManagerBase::RedirectionManagerBase : Exit (KeepAlive {0})",
                    KeepAlive
                );
        }

        /// <summary>
        /// Flag to control and enquire if the redirection manager is meant to be in the main loop.
        /// </summary>
        protected bool KeepAlive { get; set; }

        /// <summary>
        /// Accessor for callbacks.
        /// </summary>
        public InteropCallback Callbacks
        {
            get { return interopCallbacks; }
        }

        /// <summary>
        /// Accessor for the parent win32 window handle.
        /// </summary>
        public Win32WindowHandle Parent
        {
            get { return parentHandle; }
        }

        protected int SessionId
        {
            get { return sessionId; }
        }

        /// <summary>
        ///  Returns the status of redirection manager whether active or not
        /// </summary>
        /// <returns>indicates active status</returns>
        public bool IsActive()
        {
            return isActive;
        }

        /// <summary>
        /// called by client to register event handlers.
        /// Used by the native adapters that use IntPtr to store function addresses
        /// </summary>
        /// <param name="code">type callbacks/events</param>
        /// <param name="ptrNativeFunction">function pointer to be used as callback</param>
        public void RegisterEventHandler(ManagerEventHandler code, IntPtr ptrNativeFunction)
        {
            Type t = null;
            switch (code)
            {
                case ManagerEventHandler.OnStatusChanged:
                    t = typeof(RedirectionManagerBase.Delegate_for_OnStatusChanged);
                break;
                case ManagerEventHandler.OnStopped:
                    t = typeof(RedirectionManagerBase.Delegate_for_OnStopped);
                break;
            }

            this.RegisterEventHandler(code, Marshal.GetDelegateForFunctionPointer(ptrNativeFunction, t));
        }


        /// <summary>
        /// called by client to register event handlers
        /// Used by the implementations that use delegates to store function addresses
        /// </summary>
        /// <param name="code">type callbacks/events</param>
        /// <param name="method">function pointer to be used as callback</param>
        public void RegisterEventHandler(ManagerEventHandler code, Delegate method)
        {
            switch (code)
            {
                case ManagerEventHandler.OnStatusChanged:
                    StatusActiveChanged += (Delegate_for_OnStatusChanged)method;
                break;
                case ManagerEventHandler.OnStopped:
                    Stopped += (Delegate_for_OnStopped)method;
                break;
            }
        }

        /// <summary>
        /// Start redirection manager that hosts pipe
        /// </summary>
        [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
        public void Go()
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase:: Go : Entry");
            //Operational loop - to be able to establish connections with the VC
            //Core and be able to cycle through existing pipe connections.

            if (channelName.Length == 7)
            {
                while (KeepAlive)
                {
                    CdfLogger.TraceMessage("RedirectionManagerBase::Go : Attempt to establish pipe connection");

                    try
                    {
                        CdfLogger.TraceMessage("RedirectionManagerBase::Go : Attempt to establish pipe connection");

                        //Get the channel number to ensure the VC is loaded - Needed at the time of logoff/reconnect
                        while (KeepAlive && Callbacks.GetGlobalChannelNumber(SessionId, channelName) == 0)
                        {
                            CdfLogger.TraceMessage("RedirectionManagerBase::Go : Wait for VC to have loaded");
                            Thread.Sleep(1000);
                        }

                        if (KeepAlive)
                        {
                            // PCoIP has different main window as the session progresses. Also this needs to be
                            // matched with ACR client
                            //
                            IntPtr handleNewSessionMainWindow = Callbacks.GetSessionMainWindow(sessionId);
                            if (handleNewSessionMainWindow != IntPtr.Zero && handleNewSessionMainWindow != handleSessionMainWindow)
                            {
                                // create this event again with new name using new window handle &
                                // close the older handle, because PCoIP thinks that a different 
                                // redirection manager is already running and not instantiate the 
                                // client until this event is closed

                                evtName = "Global\\ObrotroRedirectionManager-";
                                evtName += handleNewSessionMainWindow.ToString() + "-" + channelName.Trim();

                                CdfLogger.TraceMessage(
                                    "RedirectionManagerBase::Go : Different main session window handle(Possibly ACR); create new EventWaitHandle; evtName = {0}",
                                    evtName
                                );

                                if (evtHandleSessionRedirManagerRunning != null)
                                    evtHandleSessionRedirManagerRunning.Close();

                                evtHandleSessionRedirManagerRunning = new EventWaitHandle(
                                                                        false,
                                                                        EventResetMode.ManualReset,
                                                                        evtName,
                                                                        out evtCreatedNew
                                                                      );

                                handleSessionMainWindow = handleNewSessionMainWindow;
                            }

                            //Create the pipe
                            String pipename;
                            do
                            {
                                pipename = @"\\.\pipe\ObrotroRedirectionManager-" + channelName.Trim() + @"-0x" +
                                                    System.Convert.ToString(DateTime.Now.Ticks, 16);

                                CdfLogger.TraceMessage("RedirectionManagerBase::Go : Attempt to create pipe {0}", pipename);

                                pipeHandle = UnsafeNamedPipe.CreateVCPipe(pipename);

                                //Wait 200 ms for a sweep of pipe ports if pipe creation was not possible this time
                                Thread.Sleep(200);
                            }
                            while (KeepAlive && pipeHandle.IsInvalid);

                            //Inform the VC to connect to the pipe and then monitor the received and sent data
                            //to be able to connect across the named pipe
                            if (KeepAlive && Callbacks.CreateChannelComms(SessionId, channelName, pipename))
                            {
                                CdfLogger.TraceMessage("RedirectionManagerBase::Go : Create file stream over pipe");

                                pipeFStream = new FileStream(pipeHandle, FileAccess.ReadWrite, 1024, true);
                                this.PipeStateChange(true);

                                this.ReceiveLoop();

                                this.PipeStateChange(false);
                            }

                            if (!pipeHandle.IsClosed)
                            {
                                CdfLogger.TraceMessage("RedirectionManagerBase::Go : Close pipe");
                                UnsafeNamedPipe.ClosePipe(pipeHandle);
                            }
                        }
                    }
                    catch (Exception)
                    {
                        CdfLogger.TraceError("RedirectionManagerBase::Go : Exception occurred");

                        // Pipe state change and sleep to avoid a tight loop
                        this.PipeStateChange(false);
                        Thread.Sleep(1000);
                    }
                }
            }
            else
                CdfLogger.TraceError("RedirectionManagerBase::Go : Invalid channel name");

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::Go : Exit");
        }

        /// <summary>
        /// Receive data.
        /// </summary>
        protected virtual void ReceiveLoop()
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ReceiveLoop : Entry");
            try
            {
                while (KeepAlive)
                {
                    CdfLogger.TraceMessage("RedirectionManagerBase::ReceiveLoop : Attempt to read size of data from pipe");

                    // Read the size of the data that follows
                    byte[] recdata = ReadAsync(SizeInfoLength);
                    if (KeepAlive && recdata.Length == SizeInfoLength)
                    {
                        MemoryStream stream = new MemoryStream(recdata);
                        XmlReader xr = XmlReader.Create(stream);
                        //Acquire the size of the data to be read - content is in hex i.e "0x...."
                        if (xr.ReadToDescendant("Size") && xr.Read())
                        {
                            int datasize = Convert.ToInt32(xr.Value, 16);

                            CdfLogger.TraceMessage(
                                "RedirectionManagerBase::ReceiveLoop : Attempt to read data ({0} bytes) from pipe",
                                datasize
                            );

                            byte[] calldata = ReadAsync(datasize);
                            if (KeepAlive)
                            {
                                // Notify the callback of the received data
                                CdfLogger.TraceMessage(
                                    "RedirectionManagerBase::ReceiveLoop : send data ({0} bytes) for processing",
                                    calldata.Length
                                );

                                ProcessData(calldata);
                            }
                        }

                        stream.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                CdfLogger.TraceError(
                    "RedirectionManagerBase::ReceiveLoop : Exception occurred - {0}",
                    ex.Message
                );
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ReceiveLoop : Exit");
        }
        #region Asynchronous File I/O

        private void OnCompletedRead(IAsyncResult asyncResult)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnCompletedRead : Entry");
            Monitor.Enter(asyncResult.AsyncState);
            Monitor.Pulse(asyncResult.AsyncState);
            Monitor.Exit(asyncResult.AsyncState);
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnCompletedRead : Exit");
        }

        private void OnCompletedWrite(IAsyncResult asyncResult)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnCompletedWrite : Entry");
            
            try
            {
                pipeFStream.EndWrite(asyncResult);
            }
            catch
            {
                CdfLogger.TraceError(
                    "RedirectionManagerBase::OnCompletedWrite : exception occurred while completing pipe write"
                );

                this.PipeStateChange(false);
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnCompletedWrite : Exit");
        }

        /// <summary>
        /// Read count bytes of data from pipe.
        /// </summary>
        /// <param name="count">No. of bytes to be read</param>
        /// <returns></returns>
        protected byte[] ReadAsync(int count)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ReadAsync : Entry (count {0})", count);
            byte[] result;
            
            try
            {
                if (!pipeHandle.IsClosed)
                {
                    result = new byte[count];
                    int offset = 0;

                    // A byte-mode pipe may hand over fewer bytes than asked: read on until all arrived
                    while (offset < result.Length)
                    {
                        Monitor.Enter(readLock);
                        IAsyncResult res = pipeFStream.BeginRead(result, offset, count - offset, readAsyncCallback, readLock);
                        Monitor.Wait(readLock);
                        Monitor.Exit(readLock);
                        try
                        {
                            int read = pipeFStream.EndRead(res);
                            offset += read;
                            if (read == 0)
                            {
                                result = new byte[0];
                                this.PipeStateChange(false);
                            }
                        }
                        catch (Exception)
                        {
                            result = new byte[0];
                            this.PipeStateChange(false);
                        }
                    }
                }
                else
                {
                    CdfLogger.TraceError(
                        "RedirectionManagerBase::ReadAsync : closed pipe detected"
                    );

                    this.PipeStateChange(false);
                    result = new byte[0];
                }
            }
            catch
            {
                CdfLogger.TraceError(
                    "RedirectionManagerBase::ReadAsync : exception occurred while begin pipe read"
                );

                this.PipeStateChange(false);
                result = new byte[0];
            }

            if (result.Length == 0)
            {
                CdfLogger.TraceEntryExitLog(
                    "RedirectionManagerBase::ReadAsync : received zero bytes of data; Throwing exception to end receive loop"
                );

                throw new Exception("Zero Length Result Exception");
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ReadAsync : Exit (count {0})", result.Length);
            return result;
        }

        /// <summary>
        /// Write data to pipe
        /// </summary>
        /// <param name="data">data to be written</param>
        protected void WriteAsync(string data)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::WriteAsync : Entry");
            try
            {
                if (!pipeHandle.IsClosed)
                {
                    byte[] buf = System.Text.Encoding.UTF8.GetBytes(data);
                    pipeFStream.BeginWrite(buf, 0, buf.Length, writeAsyncCallback, null);

                }
                else
                {
                    this.PipeStateChange(false);

                    CdfLogger.TraceError(
                        "RedirectionManagerBase::WriteAsync : closed pipe detected"
                    );
                }
            }
            catch
            {
                CdfLogger.TraceError(
                    "RedirectionManagerBase::WriteAsync : exception occurred while begin pipe write"
                );

                this.PipeStateChange(false);
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::WriteAsync : Exit");
        }
        #endregion Asynchronous File I/O

        /// <summary>
        /// Send data.
        /// </summary>
        /// <param name="data">byte array of data to be sent</param>
        protected virtual void TransmitData(byte[] data)
        {
            CdfLogger.TraceEntryExitLog(
                "RedirectionManagerBase::TransmitData : Entry (count {0})",
                data.Length
            );

            if (KeepAlive)
            {
                // Send the size followed by the data
                string theSize = "<Size>0x" +
                                data.Length.ToString("X8", NumberFormatInfo.InvariantInfo) + "</Size>";
                WriteAsync(theSize + System.Text.Encoding.UTF8.GetString(data));
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::TransmitData : Exit");
        }

        /// <summary>
        /// Stop pumping and Close the pipe.
        /// </summary>
        public virtual void Stop()
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::Stop : Entry");
            if (pipeFStream != null)
            {
                try
                {
                    pipeFStream.Close();
                }
                catch (Exception)
                {
                    CdfLogger.TraceError(
                        "RedirectionManagerBase::Stop : exception occurred while closing the pipe"
                    );
                }
            }

            this.PipeStateChange(false);
            KeepAlive = false;
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::Stop : Exit");
        }

        /// <summary>
        /// Show a popup dialog
        /// </summary>
        /// <param name="owner">owner window</param>
        /// <param name="text">Text to be conveyed</param>
        /// <param name="caption">Window title</param>
        /// <param name="buttons">Buttons on the dialog</param>
        /// <param name="icon">Icon</param>
        protected void ShowPopup(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ShowPopup : Entry ({0})", text);
            if (SessionId != -1)
            {
                CdfLogger.TraceMessage(
                    "RedirectionManagerBase::ShowPopup : not using desktop viewer, turn modal mode on"
                );
                
                //not going through desktop viewer, use seamless windows modal mode
                if (interopCallbacks != null && interopCallbacks.StartOrEndSeamlessModalMode != null)
                    interopCallbacks.StartOrEndSeamlessModalMode(SessionId, true);
            }

            this.isActive = false;
            OnStatusActiveChanged();
            MessageBox.Show(owner, text, caption, buttons, icon);
            this.isActive = true;
            OnStatusActiveChanged();
            
            if (SessionId != -1)
            {
                CdfLogger.TraceMessage(
                    "RedirectionManagerBase::ShowPopup : not using desktop viewer, turn modal mode off"
                );

                //not going through desktop viewer, use seamless windows modal mode
                if (interopCallbacks != null && interopCallbacks.StartOrEndSeamlessModalMode != null)
                    interopCallbacks.StartOrEndSeamlessModalMode(SessionId, false);
            }
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ShowPopup : Exit");
        }

        /// <summary>
        /// Shows a modal popup dialog and returns the dialog result i.e.,the button clicked
        /// by the user
        /// </summary>
        /// <param name="owner">owner window</param>
        /// <param name="text">text to be displayed</param>
        /// <param name="caption">caption/title of the window</param>
        /// <param name="buttons">button/s to bring up in the dialog</param>
        /// <param name="icon">icon to be displayed on the dialog box</param>
        /// <returns></returns>
        protected DialogResult ShowDialog(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ShowPopup : Entry ({0})", text);
            if (SessionId != -1)
            {
                CdfLogger.TraceMessage(
                    "RedirectionManagerBase::ShowPopup : not using desktop viewer, turn modal mode on"
                );
                
                //not going through desktop viewer, use seamless windows modal mode
                if (interopCallbacks != null && interopCallbacks.StartOrEndSeamlessModalMode != null)
                    interopCallbacks.StartOrEndSeamlessModalMode(SessionId, true);
            }

            this.isActive = false;
            OnStatusActiveChanged();
            DialogResult res = MessageBox.Show(owner, text, caption, buttons, icon);
            this.isActive = true;
            OnStatusActiveChanged();
            
            if (SessionId != -1)
            {
                CdfLogger.TraceMessage(
                    "RedirectionManagerBase::ShowPopup : not using desktop viewer, turn modal mode off"
                );
                
                //not going through desktop viewer, use seamless windows modal mode
                if (interopCallbacks != null && interopCallbacks.StartOrEndSeamlessModalMode != null)
                    interopCallbacks.StartOrEndSeamlessModalMode(SessionId, false);
            }
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::ShowPopup : Exit");
            return res;
        }

        /// <summary>
        /// Broadcast setting of isActive.
        /// </summary>
        protected void OnStatusActiveChanged()
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnStatusActiveChanged : Entry");

            if (StatusActiveChanged != null)
            {
                // this is called by sub-classses potentially on different threads, ensure thread safety
                // by copying event handler to temp property and using that to make the call

                Delegate_for_OnStatusChanged delegateStatusActiveChanged = StatusActiveChanged;
                delegateStatusActiveChanged(sessionId);
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnStatusActiveChanged : Exit");
        }

        /// <summary>
        /// Broadcast the stopping event.
        /// </summary>
        protected void OnStopped()
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnStopped : Entry");
            if (Stopped != null)
                Stopped(sessionId);
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::OnStopped : Exit");
        }

        #region IDisposable Members

        protected virtual void Dispose(bool disposing)
        {
            CdfLogger.TraceEntryExitLog(
                "RedirectionManagerBase::Dispose(bool) : Entry (disposing {0})",
                disposing
            );

            if (pipeFStream != null)
                pipeFStream.Dispose();

            if (evtHandleSessionRedirManagerRunning != null)
            {
                evtHandleSessionRedirManagerRunning.Close();
                evtHandleSessionRedirManagerRunning = null;
            }

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::Dispose(bool) : Exit");
        }

        public virtual void Dispose()
        {
            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::Dispose() : Entry");

            Dispose(true);
            GC.SuppressFinalize(this);

            CdfLogger.TraceEntryExitLog("RedirectionManagerBase::Dispose() : Exit");
        }

        #endregion
    }


    public class Win32WindowHandle : IWin32Window
    {
        public Win32WindowHandle(IntPtr hwnd) { _hwnd = hwnd; }
        public IntPtr Handle { get { return _hwnd; } }
        private IntPtr _hwnd;
    }

    [SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
    [SecurityPermission(SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    internal class UnsafeNamedPipe
    {
        //CreateNamedPipe flags
        private const uint PIPE_ACCESS_DUPLEX = 0x00000003;
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        private const uint PIPE_TYPE_BYTE = 0x00000000;
        private const uint PIPE_WAIT = 0x00000000;
        private const uint NMPWAIT_WAIT_FOREVER = 0xffffffff;

        //Token access right and information class
        private const uint TOKEN_QUERY = 0x00000008;
        private const uint TokenPrimaryGroup = 5;

        /// <summary>
        /// Create a named pipe loaded with the necessary security to allow
        /// a pipe connection by the VC.
        /// </summary>
        /// <param name="pipename">Name of the pipe as required by the win 32 API</param>
        /// <returns>Pipe handle</returns>
        internal static SafeFileHandle CreateVCPipe(string pipename)
        {
            CdfLogger.TraceEntryExitLog("UnsafeNamedPipe::CreateVCPipe : Entry");
            //Get the process owner
            System.Security.Principal.WindowsIdentity windowsIdentity = System.Security.Principal.WindowsIdentity.GetCurrent();
            // Construct the security attributes of the pipe
            // O -> owner      G -> group
            // D-> Discretionary acls follow : (A;NP;GRGW;;;SID) - allow, no inheritance, read, write)
            String strNamedPipeSD = "O:" + windowsIdentity.User.ToString();
            strNamedPipeSD += "G:" + UnsafeNamedPipe.GetPrimaryGroupSIDString();
            strNamedPipeSD += "D:P(A;NP;GRGW;;;" + windowsIdentity.User.ToString() + ")";

            windowsIdentity.Dispose();
            windowsIdentity = null;

            System.Security.AccessControl.RawSecurityDescriptor rsdNamedPipe =
                new System.Security.AccessControl.RawSecurityDescriptor(strNamedPipeSD);
            UnsafeNativeMethods.SECURITY_ATTRIBUTES secAttrNamedPipe = new UnsafeNativeMethods.SECURITY_ATTRIBUTES();
            secAttrNamedPipe.nLength = System.Runtime.InteropServices.Marshal.SizeOf(typeof(UnsafeNativeMethods.SECURITY_ATTRIBUTES));
            secAttrNamedPipe.bInheritHandle = 0;
            byte[] payload = new byte[rsdNamedPipe.BinaryLength];
            rsdNamedPipe.GetBinaryForm(payload, 0);
            secAttrNamedPipe.lpSecurityDescriptor = System.Runtime.InteropServices.Marshal.AllocHGlobal(payload.Length);
            System.Runtime.InteropServices.Marshal.Copy(payload, 0, secAttrNamedPipe.lpSecurityDescriptor, payload.Length);

            // Create pipe
            SafeFileHandle ret = UnsafeNativeMethods.CreateNamedPipe(pipename,
                            PIPE_ACCESS_DUPLEX |
                            FILE_FLAG_OVERLAPPED,
                            PIPE_TYPE_BYTE | PIPE_WAIT,
                            1,
                            4096,
                            4096,
                            NMPWAIT_WAIT_FOREVER,
                            secAttrNamedPipe);

            // Always free the security attributes after constructing pipe
            System.Runtime.InteropServices.Marshal.FreeHGlobal(secAttrNamedPipe.lpSecurityDescriptor);
            secAttrNamedPipe.lpSecurityDescriptor = System.IntPtr.Zero;
            
            CdfLogger.TraceEntryExitLog("UnsafeNamedPipe::CreateVCPipe : Exit");
            return ret;
        }

        /// <summary>
        /// Close the pipe and clear off buffers.
        /// </summary>
        /// <param name="fHandle">Handle to the pipe</param>
        internal static void ClosePipe(SafeFileHandle fHandle)
        {
            CdfLogger.TraceEntryExitLog("UnsafeNamedPipe::ClosePipe : Entry");
            
            if (!fHandle.IsInvalid && !fHandle.IsClosed)
            {
                UnsafeNativeMethods.FlushFileBuffers(fHandle);
                UnsafeNativeMethods.DisconnectNamedPipe(fHandle);
                fHandle.Close();
            }

            CdfLogger.TraceEntryExitLog("UnsafeNamedPipe::ClosePipe : Exit");
            return;
        }

        /// <summary>
        /// Get the current user's primary group
        /// </summary>
        /// <returns></returns>
        private static string GetPrimaryGroupSIDString()
        {
            CdfLogger.TraceEntryExitLog("UnsafeNamedPipe::GetPrimaryGroupSIDString : Entry");
            
            string retVal = "";
            uint cbTokenIL = 0;
            SafeFileHandle currentProcessToken;
            System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            UInt32 result = UnsafeNativeMethods.OpenProcessToken(currentProcess.Handle, TOKEN_QUERY,
                                                             out currentProcessToken);
            if (0 != result)
            {
                result = UnsafeNativeMethods.GetTokenInformation(currentProcessToken, TokenPrimaryGroup,
                                                             System.IntPtr.Zero, 0, out cbTokenIL);
                if (cbTokenIL > 0)
                {
                    IntPtr pObject = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)cbTokenIL);
                    result = UnsafeNativeMethods.GetTokenInformation(currentProcessToken, TokenPrimaryGroup,
                                                             pObject, cbTokenIL, out cbTokenIL);
                    if (0 != result)
                    {
                        TOKEN_PRIMARY_GROUP tpg =
                            (TOKEN_PRIMARY_GROUP)System.Runtime.InteropServices.Marshal.PtrToStructure(pObject, typeof(TOKEN_PRIMARY_GROUP));
                        // The SID lies inside the buffer: copy from it to the buffer's end
                        byte[] SidBytes = new byte[cbTokenIL - (tpg.PrimaryGroup.ToInt64() - pObject.ToInt64())];
                        System.Runtime.InteropServices.Marshal.Copy(tpg.PrimaryGroup, SidBytes, 0, SidBytes.Length);
                        System.Security.Principal.SecurityIdentifier sidGroup = new System.Security.Principal.SecurityIdentifier(SidBytes, 0);
                        retVal = sidGroup.ToString();
                    }
                    System.Runtime.InteropServices.Marshal.FreeHGlobal(pObject);
                }
                currentProcessToken.Close();
            }
            
            CdfLogger.TraceEntryExitLog("UnsafeNamedPipe::GetPrimaryGroupSIDString : Exit");
            return (retVal);
        }

        /// <summary>
        /// TOKEN_PRIMARY_GROUP structure
        /// </summary>
        public struct TOKEN_PRIMARY_GROUP
        {
            public IntPtr PrimaryGroup;
        }
    }
}
