// Example: does the session engine's part for 013_ObrotroRedirectionManager, as the engine would through COM.
// The channel drivers (USB, Flash, IME, input) are the engine's and do not run here, so the engine reports
// no channel loaded and those managers stay inactive; the settings relays keep their settings in memory.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Controller;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.Manager.Display;
using Obrotro.RedirectionManager.Manager.Security;
using Obrotro.RedirectionManager.Manager.WC;

namespace RedirectionExample
{
    static class Program
    {
        const int Session = 1;

        [STAThread]
        static void Main()
        {
            using (var window = new Form { Text = "Session " + Session })
            {
                IntPtr hWnd = window.Handle;
                var callbacks = new InteropCallback();
                callbacks.RegisterCallback(InteropCallbackFunction.GetGlobalChannelNumber,
                    new InteropCallback.Delegate_for_GetGlobalChannelNumber((session, channel) => 0));
                callbacks.RegisterCallback(InteropCallbackFunction.CreateChannelComms,
                    new InteropCallback.Delegate_for_CreateChannelComms((session, channel, pipe) => false));
                callbacks.RegisterCallback(InteropCallbackFunction.WaitForUIShowup,
                    new InteropCallback.Delegate_for_WaitForUIShowup(session => true));
                callbacks.RegisterCallback(InteropCallbackFunction.StartOrEndSeamlessModalMode,
                    new InteropCallback.Delegate_for_StartOrEndSeamlessModalMode((session, start) => true));
                callbacks.RegisterCallback(InteropCallbackFunction.GetSessionMainWindow,
                    new InteropCallback.Delegate_for_GetSessionMainWindow(session => hWnd));

                IController controller = new Controller();
                controller.Initialize(callbacks, hWnd);

                foreach (ManagerCategory category in Enum.GetValues(typeof(ManagerCategory)))
                {
                    controller.AddManager(Session, category);
                    var manager = (RedirectionManagerBase)controller.GetManager(Session, category);
                    manager.RegisterEventHandler(ManagerEventHandler.OnStatusChanged,
                        new RedirectionManagerBase.Delegate_for_OnStatusChanged(session => Console.WriteLine("  {0}: status changed", category)));
                    manager.RegisterEventHandler(ManagerEventHandler.OnStopped,
                        new RedirectionManagerBase.Delegate_for_OnStopped(session => Console.WriteLine("  {0}: stopped", category)));
                    Console.WriteLine("{0}: {1}, active {2}", category, manager.GetType().Name, manager.IsActive());
                }

                IManager first = controller.GetManager(Session, ManagerCategory.USB);
                controller.AddManager(Session, ManagerCategory.USB);
                Console.WriteLine("second USB add refused: {0}", controller.GetManager(Session, ManagerCategory.USB) == first);

                // The engine keeps the settings that the relays hand over.
                var store = new Dictionary<string, object>();
                var display = (DisplayManager)controller.GetManager(Session, ManagerCategory.Display);
                display.RegisterCallback(SettingsCallbackFunction.Set,
                    new DisplayManager.Delegate_for_StoreSettings((session, settings) => { store["Display"] = settings.Get(); return true; }));
                display.RegisterCallback(SettingsCallbackFunction.Get, new DisplayManager.Delegate_for_RetrieveSettings(session =>
                {
                    var settings = new DisplaySettings();
                    settings.Set((DisplaySettingsData)store["Display"]);
                    return settings;
                }));
                var mode = new DisplaySettings();
                mode.Set(new DisplaySettingsData { displayMode = DisplayMode.ScaleToFit });
                IDisplayManager displayManager = display;
                Console.WriteLine("Display stored {0}, read back {1}", displayManager.StoreSettings(mode), displayManager.RetrieveSettings().Get().displayMode);

                var webcam = (WCManager)controller.GetManager(Session, ManagerCategory.WC);
                webcam.RegisterCallback(SettingsCallbackFunction.Set,
                    new WCManager.Delegate_for_StoreSettings((session, settings) => { store["WC"] = settings.Get(); return true; }));
                webcam.RegisterCallback(SettingsCallbackFunction.Get, new WCManager.Delegate_for_RetrieveSettings(session =>
                {
                    var settings = new WCSettings();
                    settings.Set((WCSettingsData)store["WC"]);
                    return settings;
                }));
                var camera = new WCSettings();
                camera.Set(new WCSettingsData { DefWebCamName = "Front camera", ServerName = "session host" });
                IWCManager webcamManager = webcam;
                Console.WriteLine("WC stored {0}, read back {1}", webcamManager.StoreSettings(camera), webcamManager.RetrieveSettings().Get().DefWebCamName);

                foreach (ManagerCategory category in new[] { ManagerCategory.TWAINAccess, ManagerCategory.FileAccess, ManagerCategory.AudioAccess })
                {
                    var access = (IAccessManager)controller.GetManager(Session, category);
                    RegisterAccessCallbacks(access, category.ToString(), store);
                    var choice = new AccessSettings { securitySetting = AccessSettings.icoSecuritySetting.Read_Write, Remember = true };
                    bool stored = access.StoreSettings(choice);
                    var back = (AccessSettings)access.RetrieveSettings();
                    Console.WriteLine("{0} stored {1} as {2}, read back {3}, remember {4}", category, stored, store[category.ToString()], back.securitySetting, back.Remember);
                }

                // No channel driver runs here: the channel managers are inactive and answer with their defaults.
                UsbSettingsData usb = ((IUsbManager)controller.GetManager(Session, ManagerCategory.USB)).RetrieveSettings().Get();
                FlashSettingsData flash = ((IFlashManager)controller.GetManager(Session, ManagerCategory.Flash)).RetrieveSettings().Get();
                LocalIMESettingsData ime = ((ILocalIMEManager)controller.GetManager(Session, ManagerCategory.LocalIME)).RetrieveSettings().Get();
                Console.WriteLine("USB settings: new {0}, existing {1}", usb.NewDevices, usb.ExistingDevices);
                Console.WriteLine("Flash settings: {0}, learn more at {1}", flash.FeatureState, flash.LearnMoreURL);
                Console.WriteLine("IME settings: {0}", ime.IMEMode);

                Console.WriteLine("removing USB");
                controller.RemoveManager(Session, ManagerCategory.USB);
                Console.WriteLine("removing all");
                controller.RemoveAll();
                controller.AddManager(Session, ManagerCategory.Flash);
                Console.WriteLine("Flash added again after RemoveAll: {0}", controller.GetManager(Session, ManagerCategory.Flash) != null);
                controller.RemoveAll();
            }
        }

        static void RegisterAccessCallbacks(IAccessManager access, string name, Dictionary<string, object> store)
        {
            // The engine keeps the packed value; each access manager declares its own delegate types.
            Func<int, IAccessSettings> get = session => new AccessSettings((int)store[name]);
            Func<int, IAccessSettings, bool> set = (session, settings) => { store[name] = settings.GetAbsoluteValue(); return true; };
            switch (access)
            {
                case TWAINAccessManager twain:
                    twain.RegisterCallback(SettingsCallbackFunction.Get, new TWAINAccessManager.Delegate_for_RetrieveSettings(get));
                    twain.RegisterCallback(SettingsCallbackFunction.Set, new TWAINAccessManager.Delegate_for_StoreSettings(set));
                    break;
                case FileAccessManager file:
                    file.RegisterCallback(SettingsCallbackFunction.Get, new FileAccessManager.Delegate_for_RetrieveSettings(get));
                    file.RegisterCallback(SettingsCallbackFunction.Set, new FileAccessManager.Delegate_for_StoreSettings(set));
                    break;
                case AudioAccessManager audio:
                    audio.RegisterCallback(SettingsCallbackFunction.Get, new AudioAccessManager.Delegate_for_RetrieveSettings(get));
                    audio.RegisterCallback(SettingsCallbackFunction.Set, new AudioAccessManager.Delegate_for_StoreSettings(set));
                    break;
            }
        }
    }
}
