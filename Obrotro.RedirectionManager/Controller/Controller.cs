using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Obrotro.Diagnostics;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.Manager.Display;
using Obrotro.RedirectionManager.Manager.Flash;
using Obrotro.RedirectionManager.Manager.Input;
using Obrotro.RedirectionManager.Manager.LocalIME;
using Obrotro.RedirectionManager.Manager.Security;
using Obrotro.RedirectionManager.Manager.Usb;
using Obrotro.RedirectionManager.Manager.WC;

namespace Obrotro.RedirectionManager.Controller
{
    /// <summary>
    /// Controller object.
    /// </summary>
    [Guid("7947444a-7485-4120-a1a6-bc8b0aa7699a")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class Controller : IController
    {
        #region Private Fields

        /// <summary>
        ///  Manager table for managers in all sessions
        /// </summary>
        private Dictionary<ManagerKey, ManagerUnit> Managers;

        /// <summary>
        ///  Lock guarding the manager table
        /// </summary>
        private readonly Object managerLock = new Object();

        /// <summary>
        ///  Pointer to the Callback IUnknown 
        /// </summary>
        private IInteropCallback callbackToUI;

        /// <summary>
        ///  The hosting window handle
        /// </summary>
        private IntPtr hWndUI;

        #endregion

        /// <summary>
        ///  The Parent That Current Hosting Session
        /// </summary>
        public Win32WindowHandle Parent
        {
            get
            {
                return new Win32WindowHandle(hWndUI);
            }
        }

        #region Control APIs

        /// <summary>
        ///  Method to initialize the controller.
        ///  It provides dependency injection of callback pointer.
        /// </summary>
        /// <param name="callbacks">
        ///  Reference to the COM object that implements callbacks from
        ///  the controller that must reside in the calling process.
        /// </param>
        /// <param name="hWnd">
        ///  The hosting window handle
        /// </param>
        public void Initialize(IInteropCallback callbacks, IntPtr hWnd)
        {
            CdfLogger.TraceEntryExitLog("Controller::Initialize : Entry with hosting window {0}", hWnd);
            hWndUI = hWnd;
            callbackToUI = callbacks;

            lock (managerLock)
            {
                Managers = new Dictionary<ManagerKey, ManagerUnit>(new ManagerKey.EqualityComparer());
            }
            CdfLogger.TraceEntryExitLog("Controller::Initialize : Exit");
        }

        /// <summary>
        /// Stop and remove all the managers
        /// </summary>
        public void RemoveAll()
        {
            CdfLogger.TraceEntryExitLog("Controller::RemoveAll : Entry");

            lock (managerLock)
            {
                if (Managers != null)
                {
                    foreach (var unit in Managers)
                    {
                        CdfLogger.TraceMessage("Controller::RemoveAll : for manager ({0})", unit.Key);

                        if (unit.Value.ManagerThread.IsAlive && unit.Value.ManagerObject != null)
                        {
                            CdfLogger.TraceMessage("Controller::RemoveAll :  - Manager thread is still running, stopping it now.");
                            unit.Value.ManagerObject.Stop();

                            // Join the thread to wait for 1500 ms.
                            if (!unit.Value.ManagerThread.Join(1500))
                            {
                                CdfLogger.TraceError("Controller::RemoveAll :  - failed to stop manager thread within {0} ms. Abort it.", 1500);
                                unit.Value.ManagerThread.Abort();
                            }
                        }

                        if (unit.Value.ManagerObject != null)
                        {
                            unit.Value.ManagerObject.Dispose();
                            unit.Value.ManagerObject = null;
                        }
                    }
                    Managers.Clear();
                }
            }

            CdfLogger.TraceEntryExitLog("Controller::RemoveAll : Exit");
        }

        /// <summary>
        /// Add a manager object to the list of managers and start their threads
        /// </summary>
        /// <param name="sessionUniqueId">
        ///  The identifier of the target session
        /// </param>
        /// <param name="type">
        ///  Type of manager object to add to the controller.
        /// </param>
        public void AddManager(int sessionUniqueId, ManagerCategory type)
        {
            RedirectionManagerBase managerObject = null;
            Thread managerThread = null;

            CdfLogger.TraceEntryExitLog("Controller::AddManager : Entry with session id {0} and manager category {1}", sessionUniqueId, type);
            lock (managerLock)
            {
                if (Managers != null)
                {
                    Win32WindowHandle wHandle = null;

                    /* If session id is -1, the controller is mapped directly onto the 
                     *   hosting window -- usually connectionbar in controller process.
                     */
                    if (-1 == sessionUniqueId)
                    {
                        CdfLogger.TraceMessage("Controller::AddManager : using connectionbar, pick DesktopViewer as parent");
                        wHandle = this.Parent;
                    }
                    /* Otherwise, the controller is mapped onto the module window handle
                     *   determined by querying the session's main window (in core process)
                    */
                    else if (callbackToUI != null && ((InteropCallback)callbackToUI).GetSessionMainWindow != null)
                    {
                        wHandle = new Win32WindowHandle(((InteropCallback)callbackToUI).GetSessionMainWindow(sessionUniqueId));
                        CdfLogger.TraceMessage("Controller::AddManager : not using connectionbar, pick session's main window as parent");
                    }
                    else
                    {
                        CdfLogger.TraceError("Controller::AddManager : not using connectionbar, failed to set session's main window as parent");
                    }

                    if(wHandle == null)
                    {
                        wHandle = new Win32WindowHandle(Obrotro.RedirectionManager.Manager.Common.UnsafeNativeMethods.GetDesktopWindow());
                        CdfLogger.TraceError("Controller::AddManager : unexpected,  pick OS Desktop as parent");
                    }

                    switch (type)
                    {
                        case ManagerCategory.USB:
                            managerObject = new UsbManager(sessionUniqueId, (InteropCallback)callbackToUI, wHandle);
                            break;

                        case ManagerCategory.Flash:
                            managerObject = new FlashManager(sessionUniqueId, (InteropCallback)callbackToUI, wHandle);
                            break;

                        case ManagerCategory.Display:
                            managerObject = new DisplayManager(sessionUniqueId, (InteropCallback)callbackToUI, wHandle);
                            break;

                        case ManagerCategory.WC:
                            managerObject = new WCManager(sessionUniqueId, (InteropCallback)callbackToUI, wHandle);
                            break;

                        case ManagerCategory.FileAccess:
                            managerObject = new FileAccessManager(sessionUniqueId, (InteropCallback)callbackToUI, wHandle);
                            break;

                        case ManagerCategory.AudioAccess:
                            managerObject = new AudioAccessManager(sessionUniqueId, (InteropCallback)callbackToUI, wHandle);
                            break;
                        case ManagerCategory.TWAINAccess:
                            managerObject = new TWAINAccessManager(sessionUniqueId, (InteropCallback)callbackToUI, wHandle);
                            break;

                        case ManagerCategory.LocalIME:
                            managerObject = new LocalIMEManager(sessionUniqueId, (InteropCallback)callbackToUI, wHandle);
                            break;

                        case ManagerCategory.Input:
                            managerObject = new InputManager(sessionUniqueId, (InteropCallback)callbackToUI, wHandle);
                            break;
                    }

                    if (managerObject != null)
                    {
                        managerThread = new Thread(managerObject.Go);
                    }

                    if (managerObject != null && managerThread != null)
                    {
                        try
                        {
                            CdfLogger.TraceMessage("Controller::AddManager : Add new manager");
                            Managers.Add(new ManagerKey(sessionUniqueId, type), new ManagerUnit(managerThread, managerObject));

                            if (!managerThread.IsAlive)
                            {
                                CdfLogger.TraceMessage("Controller::AddManager : start manager thread");
                                managerThread.Start();
                            }
                        }
                        catch (ArgumentException)
                        {
                            CdfLogger.TraceError("Controller::AddManager : failed to add manager or start manager thread");
                            if (managerThread.IsAlive && managerObject != null)
                            {
                                CdfLogger.TraceMessage("Controller::AddManager : Manager thread is still running, stopping it now.");
                                managerObject.Stop();

                                // Join the thread to wait for 1500 ms.
                                if (!managerThread.Join(1500))
                                {
                                    CdfLogger.TraceError("Controller::AddManager : failed to stop manager thread within {0} ms. Abort it.", 1500);
                                    managerThread.Abort();
                                }
                            }

                            if (managerObject != null)
                            {
                                managerObject.Dispose();
                                managerObject = null;
                            }
                        }
                    }
                    else
                    {
                        CdfLogger.TraceError("Controller::AddManager : Could not add manager");
                    }
                }
            }
            CdfLogger.TraceEntryExitLog("Controller::AddManager : Exit");
        }

        /// <summary>
        ///  Remove a manager object
        /// </summary>
        /// <param name="sessionUniqueId">
        ///  The identifier of the target session
        /// </param>
        /// <param name="type">
        ///  Type of manager object to remove from the controller.
        /// </param> 
        public void RemoveManager(int sessionUniqueId, ManagerCategory type)
        {
            CdfLogger.TraceEntryExitLog("Controller::RemoveManager : Entry with session id {0} and manager category {1}", sessionUniqueId, type);
            ManagerKey key = new ManagerKey(sessionUniqueId, type);
            ManagerUnit unit;

            lock (managerLock)
            {
                if (Managers != null && key != null)
                {
                    try
                    {
                        unit = Managers[key];
                        Managers.Remove(key);

                        if (unit.ManagerThread.IsAlive && unit.ManagerObject != null)
                        {
                            CdfLogger.TraceMessage("Controller::RemoveManager : Manager thread is still running, stopping it now.");
                            unit.ManagerObject.Stop();

                            // Join the thread to wait for 1500 ms.
                            if (!unit.ManagerThread.Join(1500))
                            {
                                CdfLogger.TraceError("Controller::RemoveManager : failed to stop manager thread within {0} ms. Abort it.", 1500);
                                unit.ManagerThread.Abort();
                            }
                        }

                        if (unit.ManagerObject != null)
                        {
                            unit.ManagerObject.Dispose();
                            unit.ManagerObject = null;
                        }
                    }
                    catch (KeyNotFoundException)
                    {
                        CdfLogger.TraceError("Controller::RemoveManager : Exception KeyNotFoundException occurred");
                    }
                }
                else
                {
                    CdfLogger.TraceError("Controller::RemoveManager : Could not remove manager");
                }
            }
            CdfLogger.TraceEntryExitLog("Controller::RemoveManager : Exit");
        }

        /// <summary>
        /// Retrieve a manager object
        /// </summary>
        /// <param name="sessionUniqueId">
        ///  The identifier of the target session
        /// </param>
        /// <param name="type">
        ///  Type of manager object to retrieve from the controller.
        /// </param> 
        public IManager GetManager(int sessionUniqueId, ManagerCategory type)
        {
            CdfLogger.TraceEntryExitLog("Controller::GetManager : Entry with session id {0} and manager category {1}", sessionUniqueId, type);
            ManagerKey key = new ManagerKey(sessionUniqueId, type);
            IManager manager = null;

            lock (managerLock)
            {
                if (Managers != null && key != null)
                {
                    try
                    {
                        manager = Managers[key].ManagerObject;
                    }
                    catch (KeyNotFoundException)
                    {
                        CdfLogger.TraceError("Controller::GetManager : Exception KeyNotFoundException occurred");
                    }
                }
                else
                {
                    CdfLogger.TraceError("Controller::GetManager : Could not retrieve manager");
                }
            }
            CdfLogger.TraceEntryExitLog("Controller::GetManager : Exit");
            return manager;
        }
        #endregion
        #region Types

        /// <summary>
        ///  A record to contain ManagerThread and ManagerObject
        /// </summary>
        class ManagerUnit
        {
            private readonly Thread managerThread;
            private RedirectionManagerBase managerObject;

            /// <summary>
            /// The thread that manager object executes on
            /// </summary>
            public Thread ManagerThread
            {
                get { return managerThread; }
            }

            /// <summary>
            /// The manager object of Manager pattern
            /// </summary>
            public RedirectionManagerBase ManagerObject
            {
                get { return managerObject; }
                set { managerObject = value; }
            }

            public ManagerUnit(Thread thread, RedirectionManagerBase manager)
            {
                managerThread = thread;
                managerObject = manager;
            }
        }

        /// <summary>
        /// The key of Manager to form a pair with its ManagerUnit
        /// </summary>
        class ManagerKey
        {
            /// <summary>
            /// The identifier of a session
            /// </summary>
            protected readonly int sessionId;

            /// <summary>
            /// The type of ManagerUnit
            /// </summary>
            protected readonly ManagerCategory type;

            public ManagerKey(int id, ManagerCategory ty)
            {
                sessionId = id;
                type = ty;

            }

            public override string ToString()
            {
                return "Session id " + sessionId + ", Type " + type;
            }

            /// <summary>
            ///  Equality Comparer of a ManagerKey
            /// </summary>
            public class EqualityComparer : IEqualityComparer<ManagerKey>
            {
                public bool Equals(ManagerKey lvalue, ManagerKey rvalue)
                {
                    if (!lvalue.sessionId.Equals(rvalue.sessionId))
                    {
                        return false;
                    }

                    return lvalue.type.Equals(rvalue.type);
                }

                /// <summary>
                ///  This implementation is efficient enough when combining
                ///  a small number of manager's types and sessions.  
                /// </summary>
                /// <param name="value">A ManagerKey</param>
                /// <returns>The XOR of the hash codes of the session id and the type</returns>
                public int GetHashCode(ManagerKey value)
                {
                    return value.sessionId.GetHashCode() ^ value.type.GetHashCode();
                }
            }
        }
        #endregion
    }
}
