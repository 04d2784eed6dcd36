/*
 * Exercises the redirection controller through the Engine helper: managers are added per session
 * and category, fetched back, stopped and removed, and their settings are passed through store and
 * retrieve delegates the test supplies. Each test builds its own Engine inside a using block, so
 * it is disposed when the test ends. The packing of access settings into a number is checked on
 * its own, and the last test captures Trace output to find the controller's entry line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.Manager.Display;
using Obrotro.RedirectionManager.Manager.Flash;
using Obrotro.RedirectionManager.Manager.Security;
using Obrotro.RedirectionManager.Manager.Usb;
using Obrotro.RedirectionManager.Manager.WC;
using RedirectionExample;
using Xunit;

namespace Tests.RedirectionManager
{
    public class ControllerTests
    {
        [Fact]
        public void ControllerAddsReturnsAndRemovesManagersPerSessionAndCategory()
        {
            using (var engine = new Engine())
            {
                RedirectionManagerBase usb = engine.Add(1, ManagerCategory.USB);
                // Session -1 is used next to session 1 so the two can be told apart by the window
                // each manager is parented to.
                RedirectionManagerBase bar = engine.Add(-1, ManagerCategory.Flash);
                Assert.IsType<UsbManager>(usb);
                Assert.IsType<FlashManager>(bar);
                // Each session gets its own instance, even for the same category.
                Assert.NotSame(usb, engine.Add(2, ManagerCategory.USB));
                // A category that was only added for another session is not found under session 1.
                Assert.Null(engine.Controller.GetManager(1, ManagerCategory.Flash));
                // Manager windows depend on the session. A positive session id parents the manager
                // to the session window, while -1 parents it to the host window.
                Assert.Equal(engine.SessionWindow, usb.Parent.Handle);
                Assert.Equal(engine.HostWindow, bar.Parent.Handle);

                // Adding an existing session and category pair again keeps the first instance
                // rather than replacing it.
                engine.Controller.AddManager(1, ManagerCategory.USB);
                Assert.Same(usb, engine.Controller.GetManager(1, ManagerCategory.USB));

                int stopped = 0;
                // The OnStopped handler receives the session id, so stopped ends up holding 1 only
                // if removal stops this manager.
                usb.RegisterEventHandler(ManagerEventHandler.OnStopped, new RedirectionManagerBase.Delegate_for_OnStopped(session => stopped = session));
                engine.Controller.RemoveManager(1, ManagerCategory.USB);
                Assert.Equal(1, stopped);
                Assert.Null(engine.Controller.GetManager(1, ManagerCategory.USB));
            }
        }

        [Fact]
        public void RemoveAllStopsEveryManagerAndTheyCanBeAddedAgain()
        {
            using (var engine = new Engine())
            {
                var stopped = new List<ManagerCategory>();
                // Three different categories for one session show that RemoveAll is not limited to
                // a single category.
                foreach (ManagerCategory category in new[] { ManagerCategory.USB, ManagerCategory.Flash, ManagerCategory.LocalIME })
                {
                    // The lambda captures the loop's category, and each iteration has its own
                    // copy, so every stopped manager adds its own category.
                    engine.Add(1, category).RegisterEventHandler(ManagerEventHandler.OnStopped,
                        new RedirectionManagerBase.Delegate_for_OnStopped(session => stopped.Add(category)));
                }
                engine.Controller.RemoveAll();
                Assert.Equal(3, stopped.Count);
                Assert.Null(engine.Controller.GetManager(1, ManagerCategory.Flash));
                // After RemoveAll, the same pair can be added again as a new manager.
                Assert.NotNull(engine.Add(1, ManagerCategory.Flash));
            }
        }

        [Fact]
        public void SettingsRelaysPassSettingsToAndFromTheEngine()
        {
            using (var engine = new Engine())
            {
                var kept = new Dictionary<string, object>();
                var display = (IDisplayManager)engine.Add(3, ManagerCategory.Display);
                // The keys join the category name and the session, for example "Display3", so each
                // session's settings are kept apart.
                Engine.Relay<IDisplaySettings>(display, session => (IDisplaySettings)kept["Display" + session],
                    (session, settings) => { kept["Display" + session] = settings; return true; });
                var mode = new DisplaySettings();
                mode.Set(new DisplaySettingsData { displayMode = DisplayMode.ScaleToFit });
                Assert.True(display.StoreSettings(mode));
                Assert.Equal(DisplayMode.ScaleToFit, display.RetrieveSettings().Get().displayMode);

                var webcam = (IWCManager)engine.Add(3, ManagerCategory.WC);
                Engine.Relay<IWCSettings>(webcam, session => (IWCSettings)kept["WC" + session],
                    (session, settings) => { kept["WC" + session] = settings; return true; });
                var camera = new WCSettings();
                camera.Set(new WCSettingsData { DefWebCamName = "Front", ServerName = "host" });
                Assert.True(webcam.StoreSettings(camera));
                Assert.Equal("Front", webcam.RetrieveSettings().Get().DefWebCamName);

                // The engine keeps an access setting as the packed number.
                foreach (ManagerCategory category in new[] { ManagerCategory.TWAINAccess, ManagerCategory.FileAccess, ManagerCategory.AudioAccess })
                {
                    var access = (IAccessManager)engine.Add(3, category);
                    // Retrieve rebuilds the settings from the stored int, so the round trip is
                    // checked through the packed form and not an object reference.
                    Engine.Relay<IAccessSettings>(access, session => new AccessSettings((int)kept[category.ToString() + session]),
                        (session, settings) => { kept[category.ToString() + session] = settings.GetAbsoluteValue(); return true; });
                    Assert.True(access.StoreSettings(new AccessSettings { securitySetting = AccessSettings.icoSecuritySetting.Read, Remember = true }));
                    // Read with Remember set packs to 5.
                    Assert.Equal(5, kept[category.ToString() + 3]);
                    var back = (AccessSettings)access.RetrieveSettings();
                    Assert.Equal(AccessSettings.icoSecuritySetting.Read, back.securitySetting);
                    Assert.True(back.Remember);
                }
            }
        }

        [Fact]
        public void AccessSettingBits()
        {
            // 0x1E comes back as Read_Write and remembered, but disabled and not allowed to
            // persist. Packed back, it becomes 6 because its extra bits are dropped.
            var settings = new AccessSettings(0x1E);
            Assert.Equal(AccessSettings.icoSecuritySetting.Read_Write, settings.securitySetting);
            Assert.True(settings.Remember);
            Assert.False(settings.Enabled);
            Assert.False(settings.AllowPerisit);
            // Only the choice and REMEMBER are packed back; DISABLED and DISABLE_REMEMBERING are read only.
            Assert.Equal(6, settings.GetAbsoluteValue());

            // Setting 0x03 clears Remember and the flags that 0x1E had left off.
            settings.SetAbsoluteValue(0x03);
            Assert.Equal(AccessSettings.icoSecuritySetting.None, settings.securitySetting);
            Assert.False(settings.Remember);
            Assert.True(settings.Enabled);
            Assert.True(settings.AllowPerisit);
            // A new AccessSettings packs to 3, the same number that read as None above.
            Assert.Equal(3, new AccessSettings().GetAbsoluteValue());
        }

        [Fact]
        public void TraceLinesAreWritten()
        {
            var lines = new StringWriter();
            var listener = new TextWriterTraceListener(lines);
            // The listener is added before the Engine is created, so lines written while the
            // manager is added are captured.
            Trace.Listeners.Add(listener);
            try
            {
                using (var engine = new Engine())
                    engine.Add(4, ManagerCategory.Display);
            }
            finally
            {
                // Removing the listener in finally keeps later tests from writing into this
                // StringWriter, even when the Engine throws.
                Trace.Listeners.Remove(listener);
            }
            // The expected line carries the session id and the category name as they were passed
            // to Add.
            Assert.Contains("IcaClient_RedirManager General Granular: Controller::AddManager : Entry with session id 4 and manager category Display", lines.ToString());
        }
    }
}
