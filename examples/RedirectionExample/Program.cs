// Example: does the session engine's part for Obrotro.RedirectionManager, as the engine would through COM.
// The channel drivers (USB, Flash, IME, input) are the engine's and do not run here, so the engine reports
// no channel loaded and those managers stay inactive; the settings relays keep their settings in memory.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.Manager.Display;
using Obrotro.RedirectionManager.Manager.Security;
using Obrotro.RedirectionManager.Manager.WC;

namespace RedirectionExample
{
    static class Program
    {
        const int Session = 1;

        /// <summary>
        /// Windows Forms requires a single-threaded apartment on the thread that creates the Form.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The form is never shown; it only supplies a real window handle for the engine's host
            // window and session window.
            using (var window = new Form { Text = "Session " + Session })
            {
                var engine = new Engine(window.Handle, window.Handle);
                IController controller = engine.Controller;

                // Every ManagerCategory value gets a manager. The cast in Engine.Add assumes each
                // manager derives from RedirectionManagerBase.
                foreach (ManagerCategory category in Enum.GetValues(typeof(ManagerCategory)))
                {
                    var manager = engine.Add(Session, category);
                    manager.RegisterEventHandler(ManagerEventHandler.OnStatusChanged,
                        new RedirectionManagerBase.Delegate_for_OnStatusChanged(session => Console.WriteLine("  {0}: status changed", category)));
                    manager.RegisterEventHandler(ManagerEventHandler.OnStopped,
                        new RedirectionManagerBase.Delegate_for_OnStopped(session => Console.WriteLine("  {0}: stopped", category)));
                    Console.WriteLine("{0}: {1}, active {2}", category, manager.GetType().Name, manager.IsActive());
                }

                IManager first = controller.GetManager(Session, ManagerCategory.USB);
                // A second add for the same session and category is made on purpose. The printed
                // test is true when GetManager still returns the first instance.
                controller.AddManager(Session, ManagerCategory.USB);
                Console.WriteLine("second USB add refused: {0}", controller.GetManager(Session, ManagerCategory.USB) == first);

                // The engine keeps the settings that the relays hand over.
                var store = new Dictionary<string, object>();
                // Relay looks up RegisterCallback and the nested delegate types by reflection on
                // GetType(), so it needs the manager object itself and not just the interface.
                IDisplayManager displayManager = (DisplayManager)controller.GetManager(Session, ManagerCategory.Display);
                Engine.Relay<IDisplaySettings>(displayManager, session => (IDisplaySettings)store["Display"], (session, settings) => { store["Display"] = settings; return true; });
                var mode = new DisplaySettings();
                mode.Set(new DisplaySettingsData { displayMode = DisplayMode.ScaleToFit });
                // Arguments are evaluated left to right, so StoreSettings fills store["Display"]
                // before RetrieveSettings reads it. A read before any store would throw
                // KeyNotFoundException.
                Console.WriteLine("Display stored {0}, read back {1}", displayManager.StoreSettings(mode), displayManager.RetrieveSettings().Get().displayMode);

                IWCManager webcamManager = (WCManager)controller.GetManager(Session, ManagerCategory.WC);
                Engine.Relay<IWCSettings>(webcamManager, session => (IWCSettings)store["WC"], (session, settings) => { store["WC"] = settings; return true; });
                var camera = new WCSettings();
                camera.Set(new WCSettingsData { DefWebCamName = "Front camera", ServerName = "session host" });
                Console.WriteLine("WC stored {0}, read back {1}", webcamManager.StoreSettings(camera), webcamManager.RetrieveSettings().Get().DefWebCamName);

                foreach (ManagerCategory category in new[] { ManagerCategory.TWAINAccess, ManagerCategory.FileAccess, ManagerCategory.AudioAccess })
                {
                    var access = (IAccessManager)controller.GetManager(Session, category);
                    // The engine keeps the packed value.
                    string name = category.ToString();
                    // Only the packed int from GetAbsoluteValue is kept. Get rebuilds an
                    // AccessSettings from that int, so securitySetting and Remember come back
                    // through the packing.
                    Engine.Relay<IAccessSettings>(access, session => new AccessSettings((int)store[name]), (session, settings) => { store[name] = settings.GetAbsoluteValue(); return true; });
                    var choice = new AccessSettings { securitySetting = AccessSettings.icoSecuritySetting.Read_Write, Remember = true };
                    bool stored = access.StoreSettings(choice);
                    var back = (AccessSettings)access.RetrieveSettings();
                    Console.WriteLine("{0} stored {1} as {2}, read back {3}, remember {4}", category, stored, store[category.ToString()], back.securitySetting, back.Remember);
                }

                Console.WriteLine("removing USB");
                controller.RemoveManager(Session, ManagerCategory.USB);
                Console.WriteLine("removing all");
                // RemoveAll is also what Engine.Dispose does; the engine itself is not disposed
                // here.
                controller.RemoveAll();
            }
        }
    }
}
