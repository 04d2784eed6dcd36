/*
 * Tests redirection managers that an Engine creates for session 1 by category, fed XML messages
 * through a Driver wrapped around each manager. Driver.Ask pairs a manager call with the XML the
 * test gives as its answer, Send delivers a message unasked, and Received checks the XML the
 * manager wrote. Most tests first make the manager active with a Ready status, then check how
 * device lists and settings answers become objects and how changed settings are written back.
 * Engine.Calls lists the user-interface calls the tests expect. One test instead feeds a real
 * named pipe, in two parts, to a manager's private receive loop through reflection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Obrotro.RedirectionManager.COM;
using Obrotro.RedirectionManager.Manager.Common;
using Obrotro.RedirectionManager.Manager.Flash;
using Obrotro.RedirectionManager.Manager.Input;
using Obrotro.RedirectionManager.Manager.LocalIME;
using Obrotro.RedirectionManager.Manager.Usb;
using RedirectionExample;
using Xunit;

namespace Tests.RedirectionManager
{
    public class ChannelManagerTests
    {
        /// <summary>
        /// Builds one device item of a device list. interfaces, when given, is inserted raw inside
        /// the item, which is how an interface list is nested. Every item carries the same vendor
        /// and product ids and the same generic, optimised and non-redirected flags.
        /// </summary>
        static string Item(string name, string id, string connection, string parent = "", string interfaces = "")
        {
            return "<Item><DeviceName>" + name + "</DeviceName><DeviceID>" + id + "</DeviceID><InterfaceNumber>0</InterfaceNumber>" +
                   "<Connection>" + connection + "</Connection><DeviceType>generic</DeviceType><OptiEnabled>true</OptiEnabled>" +
                   "<RedirectionMode>false</RedirectionMode><DenyRule>false</DenyRule><VID>046D</VID><PID>0825</PID><Release>0010</Release>" +
                   "<ParentDisplayName>" + parent + "</ParentDisplayName>" + interfaces + "</Item>";
        }

        /// <summary>
        /// Sends Ready under the status element of the manager's category and asserts that the
        /// manager became active; every test that needs a live manager except the Input test begins
        /// here.
        /// </summary>
        static Driver Ready(IManager manager, string status)
        {
            var driver = new Driver((RedirectionManagerBase)manager);
            driver.Send("<" + status + ">Ready</" + status + ">");
            Assert.True(manager.IsActive());
            return driver;
        }

        [Fact]
        public void UsbManagerReadsTheDeviceList()
        {
            using (var engine = new Engine())
            {
                var usb = (IUsbManager)engine.Add(1, ManagerCategory.USB);
                Driver driver = Ready((IManager)usb, "USBDriverStatus");
                // The answer lists Webcam 9, Key 7 and Key 3, each with a different connection
                // value.
                IUsbDevice[] devices = driver.Ask(usb.ListDevices,
                    "<USBDeviceList>" + Item("Webcam", "9", "Local") + Item("Key", "7", "ThisSession") + Item("Key", "3", "Busy") + "</USBDeviceList>");
                // The request starts with a size header: <USBDeviceList></USBDeviceList> is 15 +
                // 16 = 31 characters, hex 0x0000001F.
                driver.Received("<Size>0x0000001F</Size><USBDeviceList></USBDeviceList>");
                // Devices come back as Key 3, Key 7, Webcam 9, not in the answer's order.
                Assert.Equal(new[] { "Key 3", "Key 7", "Webcam 9" }, devices.Select(d => d.Get().DisplayName + " " + d.Get().DeviceId));
                // A device whose connection is ThisSession counts as attached.
                Assert.True(driver.Ask(usb.AreDevicesAttached, "<USBDeviceList>" + Item("Key", "7", "ThisSession") + "</USBDeviceList>"));

                // A hub with one nested interface; the hub's empty ParentDisplayName element and
                // the interface's unrecognised connection text are the cases checked.
                var device = (UsbDevice)driver.Ask(usb.ListDevices, "<USBDeviceList>" + Item("Hub", "5", "OtherSession", "",
                    "<USBInterfaceList>" + Item("Audio", "5.1", "Elsewhere", "Hub") + "</USBInterfaceList>") + "</USBDeviceList>").Single();
                Assert.Equal(UsbDeviceConnectionStatus.OtherSession, device.ConnectionStatus);
                // DeviceType generic, OptiEnabled true and RedirectionMode false map to these
                // three flags.
                Assert.True(device.GenericDevice);
                Assert.True(device.OptiVCEnabled);
                Assert.False(device.GUsbMode);
                Assert.Equal("046D", device.VID);
                // An empty parent name becomes null, not an empty string.
                Assert.Null(device.ParentDisplayName);
                UsbDevice part = device.DeviceInterfaceListData.Single();
                Assert.Equal("Audio", part.DisplayName);
                Assert.Equal("Hub", part.ParentDisplayName);
                // The connection text Elsewhere matches no status and becomes Unknown; an
                // interface without its own list gets an empty one.
                Assert.Equal(UsbDeviceConnectionStatus.Unknown, part.ConnectionStatus);
                Assert.Empty(part.DeviceInterfaceListData);

                // All devices gone: the list empties.
                Assert.Empty(driver.Ask(usb.ListDevices, "<USBDeviceList></USBDeviceList>"));
                Assert.False(driver.Ask(usb.AreDevicesAttached, "<USBDeviceList></USBDeviceList>"));

                // A Stopped status makes the manager inactive again.
                driver.Send("<USBDriverStatus>Stopped</USBDriverStatus>");
                Assert.False(((IManager)usb).IsActive());
            }
        }

        [Fact]
        public void UsbManagerReadsAndStoresItsSettings()
        {
            using (var engine = new Engine())
            {
                var usb = (IUsbManager)engine.Add(1, ManagerCategory.USB);
                Driver driver = Ready((IManager)usb, "USBDriverStatus");
                // Each ReadOnly attribute becomes a separate flag beside its action.
                var settings = (UsbSettings)driver.Ask(usb.RetrieveSettings, "<USBRetrieveSettings><NewDevices ReadOnly=\"true\">Always</NewDevices>" +
                                                                             "<ExistingDevices ReadOnly=\"false\">Ignore</ExistingDevices></USBRetrieveSettings>");
                Assert.Equal(UsbInsertionAction.Always, settings.NewDevices);
                Assert.True(settings.NewDevicesReadOnly);
                Assert.Equal(UsbInsertionAction.Ignore, settings.ExistingDevices);
                Assert.False(settings.ExistingDevicesReadOnly);

                settings.ExistingDevices = UsbInsertionAction.Ask;
                // Only ExistingDevices, the one changed value, is written; NewDevices, unchanged
                // and marked read-only, is left out.
                Assert.True(usb.StoreSettings(settings));
                driver.Received("<USBStoreSettings><ExistingDevices>Ask</ExistingDevices></USBStoreSettings>");
            }
        }

        [Fact]
        public void UsbSettingsText()
        {
            // Every action round-trips through its text form, and the lower-case "always" is
            // refused with InvalidDataException, so the parse is case-sensitive.
            foreach (UsbInsertionAction action in Enum.GetValues(typeof(UsbInsertionAction)))
                Assert.Equal(action, UsbSettings.FromString(UsbSettings.ToString(action)));
            Assert.Throws<InvalidDataException>(() => UsbSettings.FromString("always"));
        }

        /// <summary>
        /// Keeps the manager handed to Initialize and, when asked to show, takes the manager's
        /// insert list so the test can read and mark it.
        /// </summary>
        sealed class InsertNotification : IUsbInsertNotification
        {
            public IUsbManager Manager;
            public IUsbDevice[] Shown;

            public void Initialize(int sessionID, IUsbManager usbManager, IntPtr ptrAppReceiverInstance) { Manager = usbManager; }

            public bool ShowInsertNotification() { Shown = Manager.GetInsertList(); return true; }

            public void Dispose() { }
        }

        [Fact]
        public void UsbManagerReadsAnInsertionList()
        {
            using (var engine = new Engine())
            {
                var usb = (IUsbManager)engine.Add(1, ManagerCategory.USB);
                Driver driver = Ready((IManager)usb, "USBDriverStatus");
                // An insertion message holding two devices at session start.
                const string inserted = "<USBInsertionAction SessionStart=\"true\"><Item><DeviceName>Key</DeviceName><DeviceID>7</DeviceID></Item>" +
                                        "<Item><DeviceName>Cam</DeviceName><DeviceID>9</DeviceID></Item></USBInsertionAction>";
                var notification = new InsertNotification();
                // With the notification registered before the message, the manager asks it, and
                // the engine is expected to record WaitForUIShowup for session 1.
                usb.RegisterUSBInsertNotification(notification, IntPtr.Zero);
                driver.Send(inserted);
                Assert.Equal(new[] { "WaitForUIShowup 1" }, engine.Calls);
                Assert.Equal(new[] { "Key", "Cam" }, notification.Shown.Select(d => d.Get().DisplayName));
                ((UsbDevice)notification.Shown[0]).Attach = true;
                usb.SendInsertList();
                driver.Received("<USBInsertionAction><USBDeviceAttach><DeviceID>7</DeviceID></USBDeviceAttach>" +
                                "<USBDeviceRelease><DeviceID>9</DeviceID></USBDeviceRelease></USBInsertionAction>");

                // With no one to ask, every inserted device is released.
                usb.RegisterUSBInsertNotification(null, IntPtr.Zero);
                // The same message is now answered without any SendInsertList call.
                driver.Send(inserted);
                driver.Received("<USBInsertionAction><USBDeviceRelease><DeviceID>7</DeviceID></USBDeviceRelease>" +
                                "<USBDeviceRelease><DeviceID>9</DeviceID></USBDeviceRelease></USBInsertionAction>");
            }
        }

        [Fact]
        public void UsbManagerPutsAttachAndReleaseFailuresToTheUser()
        {
            using (var engine = new Engine())
            {
                Driver driver = Ready(engine.Add(1, ManagerCategory.USB), "USBDriverStatus");
                // An attach or release that carries an error code opens a modal dialog for the
                // session; the engine's dialog throws "no dialog here", which reaches the test
                // wrapped in TargetInvocationException.
                var error = Assert.Throws<TargetInvocationException>(() =>
                    driver.Send("<USBDeviceAttach><DeviceName>Key</DeviceName><ErrorCode>5</ErrorCode><DeviceID>7</DeviceID></USBDeviceAttach>"));
                Assert.Equal("no dialog here", error.InnerException.Message);
                error = Assert.Throws<TargetInvocationException>(() =>
                    driver.Send("<USBDeviceRelease><DeviceName>Key</DeviceName><ErrorCode>5</ErrorCode></USBDeviceRelease>"));
                Assert.Equal("no dialog here", error.InnerException.Message);
                // Both failures are recorded as modal calls for session 1.
                Assert.Equal(new[] { "modal 1 True", "modal 1 True" }, engine.Calls);
            }
        }

        [Fact]
        public void FlashManagerReadsItsSettingsAnswer()
        {
            using (var engine = new Engine())
            {
                var flash = (IFlashManager)engine.Add(1, ManagerCategory.Flash);
                // Even before any driver status, RetrieveSettings returns settings with a
                // learn-more URL.
                Assert.False(string.IsNullOrEmpty(flash.RetrieveSettings().Get().LearnMoreURL));
                Driver driver = Ready((IManager)flash, "FlashDriverStatus");
                var settings = (FlashSettings)driver.Ask(flash.RetrieveSettings, "<FlashRetrieveSettings><FeatureState ReadOnly=\"false\">On</FeatureState>" +
                                                                                 "<DownloadURL>http://dl</DownloadURL><LearnMoreURL>http://more</LearnMoreURL></FlashRetrieveSettings>");
                Assert.Equal(FlashFeatureState.On, settings.FeatureState);
                Assert.Equal("http://dl", settings.DownloadURL);
                Assert.Equal("http://more", settings.LearnMoreURL);
                settings.FeatureState = FlashFeatureState.Off;
                Assert.True(flash.StoreSettings(settings));
                // Only FeatureState is written back; the URLs are not.
                driver.Received("<FlashStoreSettings><FeatureState>Off</FeatureState></FlashStoreSettings>");
            }
        }

        [Fact]
        public void ASettingsAnswerThatDoesNotParseLeavesTheManagerAnswering()
        {
            using (var engine = new Engine())
            {
                var flash = (IFlashManager)engine.Add(1, ManagerCategory.Flash);
                Driver driver = Ready((IManager)flash, "FlashDriverStatus");
                // A value outside the enum makes handling the message throw, and the next Ask is
                // expected to succeed, so the failure leaves the manager answering. The LocalIME
                // and USB managers are checked the same way below.
                Assert.Throws<TargetInvocationException>(() => driver.Send("<FlashRetrieveSettings><FeatureState>Blocked</FeatureState></FlashRetrieveSettings>"));
                Assert.Equal(FlashFeatureState.Off, driver.Ask(flash.RetrieveSettings, "<FlashRetrieveSettings><FeatureState>Off</FeatureState></FlashRetrieveSettings>").Get().FeatureState);

                // A second manager, of another category, is added for the same session 1.
                var ime = (ILocalIMEManager)engine.Add(1, ManagerCategory.LocalIME);
                driver = Ready((IManager)ime, "LocalIMEDriverStatus");
                Assert.Throws<TargetInvocationException>(() => driver.Send("<LocalIMERetrieveSettings><FeatureState>Hybrid</FeatureState></LocalIMERetrieveSettings>"));
                Assert.Equal(LocalIMEMode.Buffered, driver.Ask(ime.RetrieveSettings, "<LocalIMERetrieveSettings><FeatureState>Buffered</FeatureState></LocalIMERetrieveSettings>").Get().IMEMode);

                var usb = (IUsbManager)engine.Add(1, ManagerCategory.USB);
                driver = Ready((IManager)usb, "USBDriverStatus");
                Assert.Throws<TargetInvocationException>(() => driver.Send("<USBRetrieveSettings><NewDevices>Later</NewDevices></USBRetrieveSettings>"));
                Assert.Equal(UsbInsertionAction.Ask, ((UsbSettings)driver.Ask(usb.RetrieveSettings, "<USBRetrieveSettings><NewDevices>Ask</NewDevices></USBRetrieveSettings>")).NewDevices);
            }
        }

        [Fact]
        public void AMessageThatArrivesInPartsIsReadWhole()
        {
            using (var engine = new Engine())
            {
                RedirectionManagerBase flash = engine.Add(1, ManagerCategory.Flash);
                // mkfifo makes a named pipe. Opening its write end blocks until a reader opens, so
                // the writer is opened on another task while the read end is opened here,
                // asynchronously.
                string fifo = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                Process.Start("mkfifo", fifo).WaitForExit();
                Task<FileStream> writing = Task.Run(() => new FileStream(fifo, FileMode.Open, FileAccess.Write, FileShare.ReadWrite));
                var pipe = new FileStream(fifo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024, true);
                // The name can be removed once both ends are open; the open streams keep the pipe
                // alive.
                File.Delete(fifo);
                // The manager's private stream and handle are set to the read end, and its private
                // ReceiveLoop runs on a task.
                typeof(RedirectionManagerBase).GetField("pipeFStream", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(flash, pipe);
                typeof(RedirectionManagerBase).GetField("pipeHandle", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(flash, pipe.SafeFileHandle);
                Task loop = Task.Run(() => typeof(RedirectionManagerBase).GetMethod("ReceiveLoop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(flash, null));

                const string body = "<FlashDriverStatus>Ready</FlashDriverStatus>";
                // The body is 44 characters, so the header is <Size>0x0000002C</Size>, 23
                // characters; the first 30 bytes therefore hold the header and 7 bytes of the
                // body.
                byte[] message = Encoding.UTF8.GetBytes("<Size>0x" + body.Length.ToString("X8") + "</Size>" + body);
                using (FileStream writer = writing.Result)
                {
                    writer.Write(message, 0, 30);
                    writer.Flush();
                    // The pause lets the loop read the first part alone before the rest arrives.
                    Thread.Sleep(500);
                    writer.Write(message, 30, message.Length - 30);
                    writer.Flush();
                    // The manager becomes active only once the whole Ready message has been read.
                    Assert.True(SpinWait.SpinUntil(flash.IsActive, 5000));
                }
                // Closing the write end is expected to end the loop within five seconds.
                Assert.True(loop.Wait(5000));
            }
        }

        [Fact]
        public void LocalIMEManagerReadsItsSettingsAnswer()
        {
            using (var engine = new Engine())
            {
                var ime = (ILocalIMEManager)engine.Add(1, ManagerCategory.LocalIME);
                Driver driver = Ready((IManager)ime, "LocalIMEDriverStatus");
                var settings = (LocalIMESettings)driver.Ask(ime.RetrieveSettings, "<LocalIMERetrieveSettings><FeatureState>Seamless</FeatureState>" +
                                                                                 "<LearnMoreURL>http://more</LearnMoreURL><IsIMEPageShown>No</IsIMEPageShown></LocalIMERetrieveSettings>");
                Assert.Equal(LocalIMEMode.Seamless, settings.FeatureState);
                Assert.Equal("http://more", settings.LearnMoreURL);
                Assert.Equal(IMEPageShownMode.No, settings.IsIMEPageShown);
                settings.FeatureState = LocalIMEMode.Buffered;
                Assert.True(ime.StoreSettings(settings));
                // The answer names the mode FeatureState, but the stored message names it
                // LocalIMEMode.
                driver.Received("<LocalIMEStoreSettings><LocalIMEMode>Buffered</LocalIMEMode></LocalIMEStoreSettings>");
            }
        }

        [Fact]
        public void InputManagerReadsItsSettingsAnswer()
        {
            using (var engine = new Engine())
            {
                var input = (IInputManager)engine.Add(1, ManagerCategory.Input);
                // The Input manager is used without a Ready status first.
                var driver = new Driver((RedirectionManagerBase)input);
                var settings = (InputSettings)driver.Ask(input.RetrieveSettings, "<RespRelativeMouseData><HostSupported>true</HostSupported>" +
                                                                                "<FeatureSupported>True</FeatureSupported><EnableRelativeMouse>false</EnableRelativeMouse></RespRelativeMouseData>");
                // HostSupported true and FeatureSupported True both read as true, so the case of
                // this value does not matter.
                Assert.True(settings.HostSupported);
                Assert.True(settings.FeatureSupported);
                Assert.False(settings.EnableRelativeMouse);
                settings.EnableRelativeMouse = true;
                Assert.True(input.StoreSettings(settings));
                driver.Received("<SetRelativeMouseData><EnableRelativeMouse>true</EnableRelativeMouse></SetRelativeMouseData>");
            }
        }
    }
}
