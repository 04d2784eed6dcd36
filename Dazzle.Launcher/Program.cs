/*
 * Turns launcher arguments into an ordered list of LaunchInfo attempts and tries them in order
 * until one succeeds or is cancelled, then reports any failure to the user. Launch counts calls in
 * progress for IsLaunching and hands off to LaunchImpl. LaunchImpl parses with ProcessCommandLine,
 * refuses revoked apps, may divert a file argument to the system Open With dialog through
 * FTASwitch, may rewrite a client-drive path, and may start a VPN before the attempts. It keeps
 * the resource's IsLaunching flag in step with the outcome. The registry helpers read HKLM through
 * advapi32 so the 32-bit or 64-bit view can be chosen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

using Dazzle.CustomMessageBox;
using Dazzle.DB;
using Dazzle.DeliveryServicesClient;
using InstallUtils = Dazzle.Install.Env.InstallUtils;
using Dazzle.LaunchUtils;
using Dazzle.Model;
using Dazzle.Model.Authentication;
using Dazzle.ResourceProvider;

using Microsoft.Win32;


namespace Dazzle.Launcher
{
    public static class Program
    {
        /// <summary>
        /// Root handle passed to RegOpenKeyEx by the two HKLM readers below; each combines it with
        /// a Reg view flag to pick the 32-bit or 64-bit registry view.
        /// </summary>
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u);

        /// <summary>
        /// Returns zero on success and hands back the opened key as an int handle; the readers
        /// start that handle at zero and close it in finally only when it was set.
        /// </summary>
        [DllImport("Advapi32.dll", EntryPoint = "RegOpenKeyEx")]
        private static extern uint RegOpenKeyEx(UIntPtr hKey, string lpSubKey, uint ulOptions, int samDesired, out int phkResult);

        [DllImport("Advapi32.dll", EntryPoint = "RegCloseKey")]
        private static extern uint RegCloseKey(int hKey);

        /// <summary>
        /// Same RegQueryValueEx entry point, declared with a StringBuilder for string data;
        /// lpcbData carries the buffer size in bytes in and the stored size out. With no CharSet
        /// given, the default ANSI marshaling applies.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "RegQueryValueEx")]
        public static extern int RegQueryValueStr(int hKey, string lpValueName, int lpReserved, ref uint lpType, StringBuilder lpData, ref uint lpcbData);


        /// <summary>
        /// Unicode variant that fills a raw byte buffer, used for the DWORD read; lpcbData is the
        /// buffer size in bytes on input and the data size on output.
        /// </summary>
        [DllImport("Advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueEx(int hKey,
                                                   [In] string lpValueName,
                                                    IntPtr lpReserved,
                                                   out int lpType,
                                                   [Out] byte[] lpData,
                                                   ref int lpcbData);




        /// <summary>
        /// Takes a root such as "Z:" and returns a drive-type code; CdmGetOriginalDrive compares it
        /// to System.IO.DriveType.Network, whose value matches the Win32 remote-drive code.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetDriveType(string lpRootPathName);

        /// <summary>
        /// Maps a local device name such as "Z:" to the remote name it is connected to; length is
        /// the buffer size in characters, and zero is returned on success.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int WNetGetConnection([MarshalAs(UnmanagedType.LPTStr)] string localName,
           [MarshalAs(UnmanagedType.LPTStr)] StringBuilder remoteName, ref int length);


        /// <summary>
        /// Reports whether UNC links are enabled. The result is true unless the UncLinks key under
        /// HKLM\Software holds UNCEnabled as a DWORD equal to zero, read from the 64-bit view. A
        /// missing key returns true at once, and a value of any other type leaves the default.
        /// Example: bytes 00 00 00 00 give false, 01 00 00 00 give true.
        /// </summary>
        private static bool ISUNCFetureEnabled()
        {
            bool enabled = true; //feature IS UNC by default
            // HKEY_LOCAL_MACHINE\Software\Obrotro\UncLinks|UNCEnabled = 0

            int key = 0;

            try
            {
                uint ret = RegOpenKeyEx(HKEY_LOCAL_MACHINE, @"Software\Obrotro\UncLinks", 0, (int)(Reg.QueryValue | Reg.WOW64_64Key), out key);
                if (ret != 0)
                {
                    return enabled;
                }

                int type = 0;
                // this value will return a 0 or a 1, where 1 = true. huh?  ex. [HKEY_LOCAL_MACHINE\Software\Obrotro\UncLinks]\"UNCEnabled"=dword:00000001
                int len = 5; //type[4] + 'null terminator' + 'one extra'
                byte[] regValue = new byte[5];
                // The result code is not checked; only a value reported with the DWORD type
                // changes the result.
                int r2 = RegQueryValueEx(key, "UNCEnabled", IntPtr.Zero, out type, regValue, ref len);
                if (type == (int)RegistryValueKind.DWord)
                {
                    // The first four bytes are joined little-endian into the DWORD, and any
                    // non-zero value counts as enabled.
                    enabled = ((regValue[0] | regValue[1] << 8 | regValue[2] << 16 | regValue[3] << 24) == 0) ? false : true;
                }
               
            }
            finally
            {
                if (key != 0)
                {
                    RegCloseKey(key);
                }
            }
            Tracer.Launch.Trace("ISUNCFetureEnabled {0}", enabled);
            return enabled;
        }


        /// <summary>
        /// Reads the string NativeDriveMapping from the 32-bit view of the client drive module key.
        /// The result is true only when it equals "True" ignoring case; a missing key or any other
        /// text gives false.
        /// </summary>
        private static bool IsNativeMappingEnabled()
        {
            bool enableMapping = false;
            int key = 0;

            try
            {
                uint ret = RegOpenKeyEx(HKEY_LOCAL_MACHINE, @"Software\Obrotro\ICA Client\Engine\Configuration\Advanced\Modules\ClientDrive",  0, (int)(Reg.QueryValue | Reg.WOW64_32Key), out key);
                if (ret !=0)
                {
                    return enableMapping;
                }
                uint type = 0;

                uint bufferSize = 1024;
                StringBuilder buf = new StringBuilder(1024);
                int r2 = RegQueryValueStr(key, "NativeDriveMapping",0, ref type, buf, ref bufferSize);
                if (String.Equals( buf.ToString(), "True" , StringComparison.OrdinalIgnoreCase))
                {
                        enableMapping = true;
                }

            }
            finally
            {
                if (key != 0)
                {
                    RegCloseKey(key);
                }
            }
            Tracer.Launch.Trace("IsNativeMappingEnabled {0}", enableMapping);
            return enableMapping;
        }
        /// <summary>
        /// Returns the client-side drive letter behind a local drive connected to a \\Client\
        /// share, or the character '0' as the marker for none; non-network drives and failed
        /// lookups return '0'. Example: if Z: is connected to \\Client\C$, the character after the
        /// nine-character prefix, 'C', is returned.
        /// </summary>
        private static char CdmGetOriginalDrive(char DriveLetter)
        {

            char originalDrive = '0';

            // Compose a drive string
            string strDrive = DriveLetter + ":";
            // Find out if the drive is a network drive
            // THIS ONLY CHECK IF THE DRIVE IS A NETWORK DRIVE - NOT IF REDIRECTION OF PERSISTENT DRIVE IS ENABLED ON THE DS!?!?@!
            if (GetDriveType(strDrive) != (int)DriveType.Network)
            {
                // If it is not a network drive no need for further checks
                return originalDrive;
            }
            // Now get the network path this drive is mapped to
            StringBuilder sb = new StringBuilder(513);
            // nLen passes the buffer capacity in characters.
            int nLen = sb.Capacity;
            if (WNetGetConnection(strDrive, sb, ref nLen) == 0)
            {
                // Check if the path string starts with the CDM_UNC_PREFIX
                // If this is the case we have to extract the mapped drive letter for the client drive
                if (sb.ToString().StartsWith("\\\\Client\\", StringComparison.Ordinal))
                {
                    // The drive letter inside the string is the original one, extract it and leave
                    originalDrive = sb["\\\\Client\\".Length];
                }
            }
            return originalDrive;
        }

        /// <summary>
        /// Swaps the drive letter at the start of filePath for the client drive it stands for and
        /// leaves the rest untouched. Example: with Z: connected to \\Client\C$, "Z:\docs\a.txt"
        /// becomes "C:\docs\a.txt". The caller makes sure filePath has at least one character. A
        /// first character that is not a network drive leaves the path as it is.
        /// </summary>
        private static void CheckAndAdjustCDMPath(ref string filePath)
        {

            Tracer.Launch.Trace("CheckAndAdjustCDMPath  path {0} ", filePath);
           
            // Now start with some more detailed checks
            // Get the original drive - we just try to call it - according to CDM_GetOriginalDrive the drive will only be
            // returned if it is a CDM drive with default drive mapping (2-Z:) otherwise ZERO will be returned.
            char origDrive = CdmGetOriginalDrive(filePath[0]);
            if (origDrive != '0')
            {
                // We got a valid drive back - since the name has to start with the LCID (2 char) we are save to
                // simply patch the drive letter in the path
                filePath = origDrive + filePath.Substring(1);
            }

        }
  
 #region Public static methods


        /// <summary>
        /// Overall outcome of Launch. FailedRemoveResource is returned only when the user answers
        /// Yes to removing an app that is no longer available, leaving the removal to the caller.
        /// </summary>
        public enum LaunchStatus
        {
            Failed = 0,
            Succeeded = 1,
            FailedRemoveResource = 2
        }

        /// <summary>
        /// Takes the id of a progress notification, marks the matching LaunchProgressUI cancelled
        /// and closes it; an unknown id does nothing.
        /// </summary>
        public static void CancelLaunch(uint launchBoxId)
        {
            LaunchProgressUI.Cancel(launchBoxId);
        }

        /// <summary>
        /// Name of the value under HKCU\Software\Classes\&lt;ext&gt; that holds, as a decimal
        /// FILETIME string, the last time FTASwitch showed the Open With dialog.
        /// </summary>
        private const string STR_DazzleFTAChoiceTime = "DazzleFTAChoice"; 


        
        /// <summary>
        /// Decides whether to show the system Open With dialog instead of launching. Returns true
        /// only after starting that dialog, and LaunchImpl then ends the launch; false means launch
        /// normally. The dialog is offered only when four conditions hold: the per-user default
        /// ProgID for the extension starts with "Dazzle.", another handler is registered, the user
        /// has made no Explorer choice, and the dialog was not shown within
        /// Config.FTALoopPreventionTime. Every exception yields false.
        /// </summary>
        internal static bool FTASwitch(string file)
        {
            using (Tracer.FTA.Block("FTASwitch for {0}", file))
            {
               
            try
            {
                // Only the first token Utils.Tokenize returns is kept, so arguments after the file
                // name take no part.
                file = Utils.Tokenize(file)[0];

                // http://my/url.txt => .txt
                // https://my/url.txt => .txt
                // /url.txt => .txt
                // url.txt => .txt
                string ext = "";
                int index = file.LastIndexOf('.');
                if (index != -1)
                {
                    // ext keeps the leading dot, so it serves as the class key name as it stands.
                    ext = file.Substring(index);
                }
                else
                {
                    // no file extension is registered in supported content management systems,
                    // but that might change in the future
                    // so we there is no point even asking the user, or recording if the user made a choice.
                    return false; //file extension was not found.
                }
                
                string switchVerb;
                // Opened writable because the loop-prevention timestamp is deleted and set on this
                // key.
                using (RegistryKey cuk = Registry.CurrentUser.OpenSubKey(string.Format(CultureInfo.InvariantCulture,
                    @"Software\Classes\{0}", ext), true))
                {
                    if (cuk == null)
                    {
                        Tracer.FTA.Trace("Cannot find HKCU\\...\\{0} abort fta switch", ext);
                        return false;
                    }

                    // check whether the FTA switcher has been shown once recently
                    // this prevents an endless loop if the ddp is deleted but an app can not open it
                    // e.g. word 97 can not open .docx
                    string strTicks = (string)cuk.GetValue(STR_DazzleFTAChoiceTime, null);
                    if (strTicks != null)
                    {
                        Tracer.FTA.Trace("Found {0} = {1}", STR_DazzleFTAChoiceTime, strTicks);
                        // The timestamp is deleted as soon as it is read, so it blocks only the
                        // next attempt. Example: with FTALoopPreventionTime of one minute, the
                        // dialog shown at 10:00:00 and a relaunch at 10:00:30, that relaunch is
                        // not switched and the value is gone, so the launch after it can show the
                        // dialog again. A value long.Parse cannot read throws, lands in the catch
                        // below and returns false.
                        cuk.DeleteValue(STR_DazzleFTAChoiceTime, false);

                        DateTime stamp = DateTime.FromFileTime(long.Parse(strTicks));

                        Tracer.FTA.Trace("FTA choice dialog shown at {0}", stamp);
                        if (DateTime.Now - stamp < Config.FTALoopPreventionTime)
                        {
                            Tracer.FTA.Trace("Abort FTA choice (loop prevention)");
                            return false;
                        }
                    }

                    // The default value of the per-user class key is the ProgID; only one starting
                    // with "Dazzle." goes on, becoming switchVerb, the name the other handlers are
                    // compared against.
                    string oldProgID = (string)cuk.GetValue("", null);

                    if (oldProgID == null || !oldProgID.StartsWith("Dazzle.", StringComparison.OrdinalIgnoreCase))
                    {
                        Tracer.FTA.Trace("Not default handler => don't show FTA switch");
                        return false; // already has an FTA
                    }
                    switchVerb = oldProgID;

                    //Check apps as candidates
                    bool bSoleDazzleInstance = true;
                    // bSoleDazzleInstance stays true only while every handler found is our own.
                    // The OpenWithProgIds subkeys and values, any OpenWithList subkey, and the
                    // extension's default ProgID when it names an existing class each count as
                    // another handler. A name starting with DazzleDefaultFTA or equal to
                    // switchVerb does not count.
                    using (RegistryKey ext_class = Registry.ClassesRoot.OpenSubKey(
                        string.Format(CultureInfo.InvariantCulture,
                        @"{0}\OpenWithProgIds", ext), false))
                    {
                        if (ext_class != null)
                        {
                            foreach (string valuename in ext_class.GetSubKeyNames())
                            {
                                if (!valuename.StartsWith("DazzleDefaultFTA")
                                    && !valuename.Equals(switchVerb, StringComparison.OrdinalIgnoreCase))
                                {
                                    Tracer.FTA.Trace("Not sole handler. Also found PROGID.Key {0}", valuename);
                                    bSoleDazzleInstance = false;
                                    break;
                                }
                            }

 

                            // Value names are checked too; the empty name is the key's default
                            // value and is skipped.
                            foreach (string valuename in ext_class.GetValueNames())
                            {
                                if (!valuename.StartsWith("DazzleDefaultFTA")
                                    && !valuename.Equals(switchVerb, StringComparison.OrdinalIgnoreCase)
                                    && !string.IsNullOrEmpty(valuename))
                                {
                                    Tracer.FTA.Trace("Not sole handler. Also found PROGID.Value {0}", valuename);
                                    bSoleDazzleInstance = false;
                                    break;
                                }
                            }

             


                        }
                    }

                    if (bSoleDazzleInstance)
                    {

                        using (RegistryKey ext_class = Registry.ClassesRoot.OpenSubKey(
                            string.Format(CultureInfo.InvariantCulture,
                            @"{0}\OpenWithList", ext), false))
                        {
                            if ((ext_class != null) && (ext_class.SubKeyCount > 0))
                            {
                                Tracer.FTA.Trace("Not sole handler. Also found entry under OpenWithList");
                                bSoleDazzleInstance = false;
                            }
                        }
                    }

                    if (bSoleDazzleInstance)
                    {

                        using (RegistryKey ext_class = Registry.ClassesRoot.OpenSubKey(
                            string.Format(CultureInfo.InvariantCulture,
                            @"{0}", ext), false))
                        {
                            if (ext_class != null)
                            {
                                // Under HKCR this default can come from the per-user or the
                                // machine registration; it counts only when a class key of that
                                // name exists.
                                string defaultSetting = ext_class.GetValue(null) as string;

                                if (defaultSetting != null
                                    && !defaultSetting.StartsWith("DazzleDefaultFTA")
                                    && !defaultSetting.Equals(switchVerb, StringComparison.OrdinalIgnoreCase))
                                {
                                    using (RegistryKey reg = Registry.ClassesRoot.OpenSubKey(
                                        defaultSetting, false))
                                    {
                                        if (reg != null)
                                        {
                                            Tracer.FTA.Trace("Not sole handler. Also found default value");
                                            bSoleDazzleInstance = false;
                                        }
                                    }
                                }
                            }
                        }
                    }


                    // With no other handler there is nothing to switch to, so the app is launched.
                    if (bSoleDazzleInstance)
                    {
                        return false;
                    }

                    bool hasChosenCLSIDApp = false;
                    using(RegistryKey cuExtExplore = Registry.CurrentUser.OpenSubKey(
                        string.Format(
                            @"Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{0}",ext), 
                            false))
                    {
                        // Either a UserChoice subkey or a ProgId value under Explorer's FileExts
                        // entry counts as the user's own pick, and the launch goes on.
                        if (cuExtExplore != null)
                        {
                            using (RegistryKey userChoice = cuExtExplore.OpenSubKey("UserChoice"))
                            {
                                //WARNING Not full proof. See link below for comments
                                //http://blogs.msdn.com/winshell/archive/2005/10/24/484482.aspx
                                // Don't know if there's a way to check further than this here
                                if (null != userChoice)
                                {
                                    hasChosenCLSIDApp = true;
                                }
                            }
                            //HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\FileExts\{Ext}\ProgId
                            //way of user selecting non-default app quickly.
                            //if we don't check first, then if there's no UserChoice key, then the user
                            //will get pestered.
                            if ((!hasChosenCLSIDApp) && null != cuExtExplore.GetValue("ProgId", null))
                            {
                                hasChosenCLSIDApp = true;
                            }
                        }
                    }

                    Tracer.FTA.Trace("User choice from Explorer\\FileExt = {0}",hasChosenCLSIDApp);
                    if (hasChosenCLSIDApp)
                    {
                        Tracer.FTA.Trace("User has made choice -> run app");
                        return false;
                    }

                    Tracer.FTA.Trace("User has not made choice -> show switcher");
                    Tracer.FTA.Trace("Set {0} key to {1}", STR_DazzleFTAChoiceTime, DateTime.Now);
                    // The stamp is written before the dialog starts, as FILETIME ticks that
                    // DateTime.FromFileTime above reads back.
                    cuk.SetValue(STR_DazzleFTAChoiceTime, (DateTime.Now.ToFileTime()).ToString());
                }
                

                //Show the 'Switch' dialog

                string strShellArgs = "shell32.dll,OpenAs_RunDLL " + file;

                Tracer.FTA.Trace("Reopen file using shell Arguments={0}", strShellArgs);
                
                
                // This above messes us if there are two ProgIds pointing to the same CLSID
                // and when the new default is added, both ProgIds become not default
                // instead of having 1 default and one non-default.
                // We still need to call OpenAs_RunDll, so
                // Whilst the ShellExecuting the application,
                // temporarily unassociate the file extension from our applications
                // then after the shell call returns, reassociate

                if (Config.EnabledDefaultFTAs)
                {
                    InstallUtils.RemoveDefaultFileTypeAssociation(ext);
                }


                // rundll32 is started directly, without the shell and with its output redirected;
                // nothing waits for it unless default associations are enabled.
                Process proc = Process.Start(new ProcessStartInfo("rundll32.exe")
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        Arguments = strShellArgs
                    }
                );

                if (Config.EnabledDefaultFTAs)
                {
                    if (proc != null)
                    {
                        // Waits at most five seconds for rundll32. After that the association is
                        // restored whether or not the dialog has closed.
                        proc.WaitForExit(5000);
                    }

                    using (RegistryKey ourKey = Registry.CurrentUser.CreateSubKey("Software\\Obrotro\\Dazzle"))
                    {
                        if (ourKey != null)
                        {
                            // The association is recreated from the FTAShortcut value under the
                            // per-user Dazzle key; when that value is missing, the association
                            // removed above stays removed.
                            string appFileName =  (string)ourKey.GetValue("FTAShortcut", null);
                            if (appFileName != null)
                            {
                                 InstallUtils.CreateDefaultFileTypeAssociation(ext, appFileName);
                            }
                        }
                    }
                }

                if (proc != null)
                {
                    proc.Dispose();
                }
                
                // true tells LaunchImpl that the dialog took the place of the launch.
                return true;
            }
            catch (Exception e)
            {
                Tracer.FTA.Error(e, "Error on  FTA check");
                return false;
            }
            }
        }


        /// <summary>
        /// Looks the resource up by id and sets its IsLaunching flag; returns null when state or id
        /// is null or no resource has that id.
        /// </summary>
        private static IResource MarkResourceAsLaunching(IGlobalState state, string obrotroId)
        {
            if (state == null || obrotroId == null)
            {
                return null;
            }
            IResource res = state.GetResourceById(obrotroId);
            if (res != null)
            {
                res.IsLaunching = true;
            }
            return res;
        }


        /// <summary>
        /// Number of Launch calls in progress on any thread; changed only with Interlocked and read
        /// with VolatileRead by IsLaunching.
        /// </summary>
        private static int launchCount = 0;

        /// <summary>
        /// Counts itself in launchCount for the whole call; the decrement sits in finally so an
        /// exception from LaunchImpl cannot leave IsLaunching stuck at true.
        /// </summary>
        public static LaunchStatus Launch(IGlobalState state,
                                          IList<string> args,
                                          bool silent,
                                          IResource optResource,
                                          ReconnectAction icaReconnectAction,
                                          Action postLaunchAction)
        {

            try
            {
                Interlocked.Increment(ref launchCount);
                return LaunchImpl(state, args, silent, optResource, icaReconnectAction, postLaunchAction);
            }
            finally
            {
                Interlocked.Decrement(ref launchCount);
            }
        }


        public static bool IsLaunching
        {
            get
            {
                return Thread.VolatileRead( ref launchCount ) > 0;
            }
        }

    
        /// <summary>
        /// Picks the encoding named by the first charset parameter of a Content-Type value, or
        /// UTF-8 when there is none. Example: "text/plain; charset=iso-8859-1" splits into
        /// "text/plain" and " charset=iso-8859-1", and the second part yields the Latin-1 encoding.
        /// An unknown charset name makes Encoding.GetEncoding throw.
        /// </summary>
        private static Encoding GetEncodingFromContentType(string _strToParse)
        {
            Encoding enc = Encoding.UTF8;

            foreach (var parameter in _strToParse.Split(';'))
            {
                string[] values = parameter.Split('=');
                if (values.Length == 2)
                {
                    if (values[0].Trim().ToLower() == "charset")
                    {
                        enc = Encoding.GetEncoding(values[1].Trim());
                        break;
                    }
                }
            }

            return enc;
        }


        /// <summary>
        /// Runs one launch. It parses the arguments, refuses revoked apps, may divert to the Open
        /// With dialog, may start a VPN, then tries each LaunchInfo in order and shows at most one
        /// message.
        /// </summary>
        private static LaunchStatus LaunchImpl(IGlobalState state,
                                              IList<string> args,
                                              bool silent,
                                              IResource optResource,
                                              ReconnectAction icaReconnectAction,
                                              Action postLaunchAction)
        {

            Tracer.Launch.Trace(TraceKind.EventGUID,
                "Launch args={0}, state={1} silent={2} res={3}",
                Utils.DumpList(args), state, silent, optResource);

            Config.CheckForInstalledComponentsWhenNeeded();


            // Process command line
            // --------------------
            string appCommandLine;
            IList<LaunchInfo> launchType;
            IProvider store;
            string obrotroId;
            string vpnLaunchHint;

            // On a parse failure only a resource passed in is cleared; none has been looked up
            // yet.
            if (!ProcessCommandLine(state, args, silent, out appCommandLine, out launchType, out store, out obrotroId, out vpnLaunchHint))
            {
                if (optResource != null)
                {
                    optResource.IsLaunching = false;
                }

                return LaunchStatus.Failed;
            }


            // A resource passed in decides the store, overriding any -s argument.
            if (optResource != null)
            {
                store = optResource.Provider;
            }

            // A revoked app is refused with a warning even when silent is set;
            // CheckAndWarnForRevokedApp has already cleared IsLaunching.
            if (CheckAndWarnForRevokedApp(state, optResource, obrotroId))
            {
                return LaunchStatus.Failed;
            }

            if (appCommandLine != null)
            {
                Tracer.Launch.Trace("CommandLine Aguments:{0}", appCommandLine);
            }

            //FTA switch
            if (Config.EnableFTACheckOnFirstUse && !String.IsNullOrEmpty(appCommandLine))
            {
                // When the Open With dialog was shown, the launch ends as Failed with no failure
                // message, because the message code below is skipped.
                if (FTASwitch(appCommandLine))
                {
                    if (optResource != null)
                    {
                        optResource.IsLaunching = false;
                    }

                    return LaunchStatus.Failed;
                }
                else
                {
                    //NetEx Bug# 23000 CDM Path resolved
                    if (appCommandLine != null && !ISUNCFetureEnabled() && !IsNativeMappingEnabled() && appCommandLine.Length >= 1)
                    {
                        //The path fed to Receiver is incorrect. Attempt to fix before passing to Deliver
                        CheckAndAdjustCDMPath(ref appCommandLine);
                        // The client-drive rewrite happens only here, inside the FTA branch: when
                        // the dialog was not shown and both the UNC feature and native drive
                        // mapping are off. With EnableFTACheckOnFirstUse false, the path goes on
                        // unchanged.
                        Tracer.Launch.Trace("New Path {0}", appCommandLine);
                    }
                }
            }

            if (optResource == null)
            {
                // Without a resource passed in, the one found by obrotroId is marked as launching;
                // optResource can stay null, and later steps check for that.
                optResource = MarkResourceAsLaunching(state,obrotroId);
            }

            // Error is the outcome of a failed VPN step unless the answer is missing credentials,
            // which turns it into Cancelled.
            LaunchResult prelaunchResult = LaunchResult.Error;
            // Check if VPN launch hint is supplied and start VPN, if available
            // -----------------------------------------------------------------
            bool hasPreLaunchError = false;


            if (!String.IsNullOrEmpty(vpnLaunchHint))
            {
                Tracer.Launch.Trace(TraceKind.EventGUID, "VPN Launch hint: URL=\"" + vpnLaunchHint + "\"");

                // Polls the network location up to 20 times, sleeping two seconds after each
                // undecided answer, so an undecided network holds the launch for about 40 seconds
                // before it goes on. An exception ends the polling and keeps the last known
                // location.
                int retries = 20;
                NetworkLocation currentNetworkLocation = NetworkLocation.NetworkLocationDeciding;

                while (--retries >= 0)
                {
                    try
                    {
                        uint networkLocation = 0;
                        if (AppReceiverDLL.GetNetworkLocationForStore(vpnLaunchHint, ref networkLocation))
                        {
                            currentNetworkLocation = (NetworkLocation)networkLocation;
                        }

                        if (currentNetworkLocation == NetworkLocation.NetworkLocationDeciding)
                        {
                            Tracer.Launch.Trace(TraceKind.EventGUID, "Network location deciding. retry ({0} togo)", retries);
                            Thread.Sleep(2000);
                        }
                        else
                        {
                            Tracer.Launch.Trace(TraceKind.EventGUID, "VPN Launch hint: Current Network detected as {0}", currentNetworkLocation);
                            break;
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Launch.Trace(TraceKind.EventGUID, "VPN Launch hint: GetNetworkLocationForStore exception");
                        Tracer.Launch.Error(e, "VPN Launch hint: GetNetworkLocationForStore exception");
                        break;
                    }
                }


                // Only an outside or hotspot location triggers ConnectivityCheck. A location still
                // undecided after polling is handled like LAN, and the launch goes ahead without a
                // VPN.
                switch (currentNetworkLocation)
                {
                    case NetworkLocation.NetworkLocationDeciding:
                    case NetworkLocation.NetworkLocationLAN:
                    case NetworkLocation.NetworkLocationNone:
                    case NetworkLocation.NetworkLocationVPN:
                        Tracer.Launch.Trace(TraceKind.EventGUID, "VPN Launch hint: Skipping VPN Launch attempt");
                        break;

                    case NetworkLocation.NetworkLocationOutside:
                    case NetworkLocation.NetworkLocationHotspot:
                        Tracer.Launch.Trace(TraceKind.EventGUID, "VPN Launch hint: Attempting to start VPN");

                        try
                        {

                            VPNStatus vpnStatus = (VPNStatus)AppReceiverDLL.ConnectivityCheck(true);
                            switch (vpnStatus)
                            {
                                case VPNStatus.AR_STATUS_SUCCESS:
                                case VPNStatus.AR_STATUS_VPN_STARTED:
                                case VPNStatus.AR_STATUS_VPN_CONNECTED:
                                case VPNStatus.AR_STATUS_VPN_LAUNCHED:
                                case VPNStatus.AR_STATUS_VPN_ALREADY_CONNECTED:
                                    Tracer.Launch.Trace(TraceKind.EventGUID, "VPN Launch hint: VPN Launch attempt successful");
                                    break;

                                // Cancelled here later suppresses the failure message, as for a
                                // user abort.
                                case VPNStatus.AR_STATUS_VPN_NO_CREDENTIALS:
                                    Tracer.Launch.Trace(TraceKind.EventGUID | TraceKind.Error, "VPN Launch hint: ConnectivityCheck() returned user aborted.");
                                    hasPreLaunchError = true;
                                    prelaunchResult = LaunchResult.Cancelled;
                                    break;

                                case VPNStatus.AR_STATUS_VPN_DISCONNECTED:
                                case VPNStatus.AR_STATUS_VPN_ERROR:
                                case VPNStatus.AR_STATUS_VPN_NOT_CONFIGURED:
                                default:
                                    Tracer.Launch.Trace(TraceKind.EventGUID | TraceKind.Error, "VPN Launch hint: ConnectivityCheck() returned failure.");
                                    hasPreLaunchError = true;
                                    prelaunchResult = LaunchResult.Error;
                                    break;
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception also stops the launch, with prelaunchResult left at
                            // Error.
                            hasPreLaunchError = true;
                            Tracer.Launch.Trace(TraceKind.EventGUID, "VPN launch hint: AppReceiverDLL.ConnectivityCheck() exception");
                            Tracer.Launch.Error(e, "VPN Launch hint: AppReceiverDLL.ConnectivityCheck() exception");
                        }
                        break;
                }
            }


            // results gets one entry per LaunchInfo tried, in command-line order, or only the VPN
            // step's result when that step failed.
            List<LaunchResult> results = new List<LaunchResult>(launchType.Count);
            if (hasPreLaunchError)
            {
                // After a VPN failure no LaunchInfo is tried at all.
                results.Insert(0, prelaunchResult);

                if (optResource != null)
                {
                    optResource.IsLaunching = false;
                }
            }
            else
            {
                // result carries the last attempt's outcome, which decides whether
                // postLaunchAction runs.
                LaunchResult result = prelaunchResult;
                for (int i = 0; i < launchType.Count; i++)
                {
                    LaunchInfo li = launchType[i];
                    Tracer.Launch.Trace(TraceKind.EventGUID, "Try launch type {0} of {1} = {2}",
                        i, launchType.Count, li.GetType().Name);

                    // Call-complete reporting is suppressed around each attempt, and
                    // ProblemReporter.CallComplete is called once after all of them.
                    ProblemReporter.SuppressCallComplete();
                    try
                    {
                       
                        bool vprefer = false;
                        // vprefer is set only when the resource prefers it and has already
                        // launched locally with success.
                        if (optResource != null && optResource.VPrefer && optResource.IsLocalLaunchSuccessfull) {
                                vprefer = true;
                            }

                        result = li.DoLaunch(store, state, obrotroId, appCommandLine, icaReconnectAction, vprefer);
                    }
                    catch (Exception e)
                    {
                        Tracer.Launch.Trace(TraceKind.Error, "Launch (sub)attempt failed {0}", e.Message);
                        Tracer.Launch.Error(e, "Exception detail");
                        // An exception in one attempt counts as Error, and the next LaunchInfo is
                        // still tried.
                        result = LaunchResult.Error;
                    }
                    ProblemReporter.EnableCallComplete();
                    results.Insert(i,result);

                    if (result == LaunchResult.Success || result == LaunchResult.Cancelled)
                    {
                        break;
                    }

                }
                if ((postLaunchAction != null) && (result == LaunchResult.Success))
                {
                    postLaunchAction();
                }

                if (optResource != null)
                {
                    if (results.Contains(LaunchResult.Success))
                    {
                        // On success the flag is cleared three seconds later on the dispatcher;
                        // otherwise it is cleared at once.
                        ResourceUtils.ClearLaunchAfterDelay(optResource, state.Dispatcher.DispatcherObject, TimeSpan.FromSeconds(3));
                    }
                    else
                    {
                        optResource.IsLaunching = false;
                    }
                }
            }

            if (!results.Contains(LaunchResult.Success))
            {
                ProblemReporter.NoteError();
            }
            ProblemReporter.CallComplete();

            // A single message is shown, and only when not silent and nothing succeeded or was
            // cancelled. The checks run in a fixed order, and the first result kind found anywhere
            // in results wins, whatever its position. Example: results [MissingSoftware,
            // CouldNotContactStore] with a known store show the unreachable-store message.
            if (!silent && !results.Contains(LaunchResult.Success) && !results.Contains(LaunchResult.Cancelled))
            {
                if (results.Contains(LaunchResult.NoCredentials))
                {
                    MessageBoxProvider.ShowTopMost(CommonResource.NoCredentialsSupplied,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (results.Contains(LaunchResult.CouldNotContactStore) && store != null)
                {
                    MessageBoxProvider.ShowTopMost(CommonResource.CouldNotStartApp,
                                                   string.Format(CommonResource.FarmUnReachable, store.FriendlyName),
                                                   MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (results.Contains(LaunchResult.CouldNotFindStore))
                {
                    MessageBoxProvider.ShowTopMost(CommonResource.StoreNotFound,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (results.Contains(LaunchResult.MissingSoftware))
                {
                    Extensions.WarnNoClient(false, optResource != null ? optResource.ExtensionClientTypes : null);
                }
                else if (results.Contains(LaunchResult.NotDownloaded) && results.Count == 1)
                {
                    // NotDownloaded is reported only when it was the sole attempt.
                    MessageBoxProvider.ShowTopMost(CommonResource.NotDownloaded,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (results.Contains(LaunchResult.CertificateError))
                {
                    MessageBoxProvider.ShowTopMost(CommonResource.LaunchFailedCertificate,
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (results.Contains(LaunchResult.PassthroughClientError))
                {
                    MessageBoxProvider.ShowTopMost(string.Format(CommonResource.LaunchCurrentDesktop, optResource != null ? optResource.FriendlyName : obrotroId),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if (results.Contains(LaunchResult.SessionLimitExceeded))
                {
                    MessageBox.Show(CommonResource.SessionExceeded,
                        CommonResource.MessageBoxProvider_Show_Obrotro_Receiver, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else if ((optResource != null && SubscriptionStateUtils.IsRemovedFromProvider(optResource.State)) || results.Contains(LaunchResult.AppRemoved))
                {
                    // Reached when the provider marked the resource removed or an attempt returned
                    // AppRemoved. A Yes answer is the only path to FailedRemoveResource; No falls
                    // through to Failed.
                    if (Config.AskToRemoveResourcesOnLaunch)
                    {
                        if (MessageBoxProvider.Show(string.Format(
                                                                   CommonResource.LaunchFailedAppUnavailableRemove,
                                                                   optResource != null ? optResource.FriendlyName : obrotroId),
                                                    MessageBoxButton.YesNo, MessageBoxImage.Warning) ==
                            MessageBoxResult.Yes)
                        {
                            return LaunchStatus.FailedRemoveResource;
                        }
                    }
                    else
                    {
                        MessageBoxProvider.Show(string.Format(
                                                                CommonResource.LaunchFailedAppUnavailable,
                                                                optResource != null ? optResource.FriendlyName : obrotroId),
                                                MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                else
                {
                    MessageBox.Show(CommonResource.LaunchFailed,
                        CommonResource.MessageBoxProvider_Show_Obrotro_Receiver, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            if (results.Contains(LaunchResult.Success))
            {
                return LaunchStatus.Succeeded;
            }

            return LaunchStatus.Failed;

        }

        /// <summary>
        /// Looks the resource up by id when none was passed. If it is revoked on the server, clears
        /// IsLaunching, shows a warning and returns true; returns false when no resource is found.
        /// </summary>
        private static bool CheckAndWarnForRevokedApp(IGlobalState state, IResource optResource, string obrotroId)
        {

            if (optResource == null && state != null && obrotroId != null)
            {
                optResource = state.GetResourceById(obrotroId);
            }

            if (optResource != null && optResource.ServerState == ServerSubscriptionState.Revoked)
            {
                optResource.IsLaunching = false;
                MessageBoxProvider.ShowTopMost(CommonResource.Launch_AppIsRevoked,MessageBoxButton.OK, MessageBoxImage.Warning);
                return true;
            }

            return false;
        }

        #endregion
        #region Command Line Processing

        #region command line handlers


        // Abstract class of all cmdline specs i.e. each can represent one or more applications
        // ------------------------------------------------------------------------------------
        public abstract class LaunchInfo
        {
            /// <summary>
            /// Each subclass launches one kind of app named on the command line. LaunchImpl always
            /// calls the overload with icaReconnectAction, whose base version drops
            /// icaReconnectAction and vprefer. Subclasses that override only this overload
            /// therefore receive vprefer as false and no reconnect action.
            /// </summary>
            internal abstract LaunchResult DoLaunch(Model.IProvider store, Model.IGlobalState state, string obrotroId, string appCommandLine,
                        bool vprefer=false);

            internal virtual LaunchResult DoLaunch(Model.IProvider store, Model.IGlobalState state,
                                                    string obrotroId, string appCommandLine,
                                                    ReconnectAction icaReconnectAction,
                                                    bool vprefer=false)
            {
                return DoLaunch(store, state, obrotroId, appCommandLine);
            }
        }


        // Represents a GotoMeeting app
        // ----------------------------
        public class GotoMeetingLaunchInfo : LaunchInfo
        {
            /// <summary>
            /// Only appCommandLine is used; store, state and id are ignored.
            /// </summary>
            internal override LaunchResult DoLaunch(Model.IProvider store, Model.IGlobalState state, string obrotroId, string appCommandLine, bool vprefer=false)
            {
                return GoToMeetingLaunch.Launch(appCommandLine);
            }
        }

        // Represents an ICA app
        // ---------------------          
        public class IcaLaunchInfo : LaunchInfo
        {
            public string Id { get; set; }

            public bool IsPreLaunch { get; set; }

            internal override LaunchResult DoLaunch(Model.IProvider store, Model.IGlobalState state, string obrotroId, string appCommandLine, bool vprefer=false)
            {
                // Forwards with no reconnect action.
                return DoLaunch(store, state, obrotroId, appCommandLine, null, vprefer);
            }

            internal override LaunchResult DoLaunch(Model.IProvider store, Model.IGlobalState state,
                                                    string obrotroId, string appCommandLine,
                                                    ReconnectAction icaReconnectAction, bool vprefer=false)
            {
                // ICA launches need a store, taken from -s or from the resource passed to Launch.
                // Without one, this attempt returns CouldNotFindStore and the next LaunchInfo is
                // tried.
                if (store == null)
                {
                    return LaunchResult.CouldNotFindStore;
                }

                // Id is the argument after -ica, or after -preLaunch when that is present.
                return ICARunner.Launch(store, state, Id, obrotroId, appCommandLine, icaReconnectAction, IsPreLaunch, vprefer);
            }
        }

        // Represents a Relayed Rade app which must be launched online
        // -----------------------------------------------------------
        public class RadeOnlineLaunchInfo : LaunchInfo
        {
            public string Id { get; set; }

            internal override LaunchResult DoLaunch(Model.IProvider store, Model.IGlobalState state, string obrotroId, string appCommandLine, bool vprefer=false)
            {
                // An online launch needs the store and uses Id unchanged.
                string localId = Id;

                if (store != null)
                {
                    return RadeLaunch.LaunchOnline(store, localId, obrotroId, appCommandLine);
                }
                return LaunchResult.CouldNotFindStore;
            }
        }

        // Represents a locally cached Rade app which maybe launched offline
        // -----------------------------------------------------------------
        public class RadeOfflineLaunchInfo : LaunchInfo
        {
            public string Id { get; set; }

            internal override LaunchResult DoLaunch(Model.IProvider store, Model.IGlobalState state, string obrotroId, string appCommandLine, bool vprefer=false)
            {
                string localId = Id;

                // With TreatOfflineAppsAsOnline, the Id is reduced by
                // ResourceUtils.IdWithinProviderFromRID and launched online through the store.
                // Otherwise the full Id is launched offline, which needs no store.
                if (Config.TreatOfflineAppsAsOnline)
                {
                    Tracer.Launch.Trace("Downgrade OfflineRade to OnlineRade");
                    string innerRadeId = ResourceUtils.IdWithinProviderFromRID(localId);
                    if (store != null)
                    {
                        return RadeLaunch.LaunchOnline(store, innerRadeId, obrotroId, appCommandLine);
                    }
                    return LaunchResult.CouldNotFindStore;
                }
                return RadeLaunch.LaunchOffline(localId, appCommandLine);
            }
        }

        public class ContentLaunchInfo : LaunchInfo
        {
            public string Url { get; set; }

            public string SSOUrl { get; set; }

            /// <summary>
            /// Opens published content. With an SSOUrl, the content URL is sent by GET to that URL
            /// through an authenticating delivery service, and the response body becomes the URL to
            /// open, wrapped in a trampoline URL when the service can make one. The result is then
            /// normalized, extended with user and machine parameters for resources flagged
            /// IsGotoAssist;, and opened through the shell if policy allows.
            /// </summary>
            internal override LaunchResult DoLaunch(Model.IProvider store, Model.IGlobalState state, string obrotroId, string appCommandLine, bool vprefer=false)
            {
                string content = Url;

                // content SSO
                // -----------
                if (!string.IsNullOrEmpty(SSOUrl))
                {
                    Tracer.Launch.Trace(TraceKind.EventGUID,
                        "Content SSO URL provided: " + SSOUrl);
                    try
                    {
                        IAuthManagerConnection authcon = AuthManager.CreateConnection();

                        DeliveryServices.BasicDeliveryWebService bws =
                            new DeliveryServices.BasicDeliveryWebService();

                        DeliveryServices.AuthenticatingDeliveryWebService aws =
                            new DeliveryServices.AuthenticatingDeliveryWebService(authcon, bws);
                        
                        DeliveryServices.Requests.DSWebRequest request =
                            new DeliveryServices.Requests.DSWebRequest(new Uri(SSOUrl));
                        request.Method = DeliveryServices.HttpMethod.GET;
                        request.Content = content;
                        // store.ConfigURL is read here, so a null store throws and ends as
                        // CouldNotContactStore in the catch below.
                        DeliveryServices.Responses.DSWebResponse response = aws.SendAndReceive(request, true,"Content SSO", store.ConfigURL);

                        if (response.Status == System.Net.HttpStatusCode.OK)
                        {
                            Encoding enc = GetEncodingFromContentType(response.ContentType.ToString());
                            // The response body is decoded with the charset from its Content-Type,
                            // or UTF-8 when none is given.
                            content = new StreamReader(new MemoryStream(response.Content),enc).ReadToEnd();
                            Tracer.Launch.Trace(TraceKind.EventGUID,
                                "Content SSO replacement url is: " + content);  

                            // Now wrap the url with authman
                            try
                            {
                                string pUrl = content;
                                aws.GenerateTrampolineUrlForAuth(content,true, store.ConfigURL, ref pUrl);

                                content = pUrl;
                                Tracer.Launch.Trace(TraceKind.EventGUID,  "Trampoline url from AuthMan: " + pUrl);
                            }
                            catch (Exception e)
                            {
                                // A failed wrap is only traced, and the unwrapped replacement URL
                                // is used.
                                Tracer.Launch.Trace(TraceKind.EventGUID,  "Call to GenerateTrampolineUrlForAuth returned exception, api may not be supported Error:" + e.Message);
                            }

                        }
                        else if (response.WasCancelled)
                        {
                            Tracer.Launch.Trace(TraceKind.EventGUID | TraceKind.Error,
                                "Launch cancelled " + response.Status);
                            return LaunchResult.Cancelled;
                        }
                        else
                        {
                            Tracer.Launch.Trace(TraceKind.EventGUID | TraceKind.Error,
                                "Content SSO failed server returned " + response.Status);
                            return LaunchResult.CouldNotContactStore;
                        }
                    }
                    catch (Exception e)
                    {
                        Tracer.Launch.Error(e, "Content SSO failed, abort");
                        return LaunchResult.CouldNotContactStore;
                    }
                }


                // url defaulted conectication magic (called "defaulting")
                // -------------------------------------------------------
                content = ConnectionParamUtils.NormalizeContent(content);



                // GoToAssist specific support (defaulting + slightly unstable looking API!)
                // --------------------------------------------------------------------------
                if (state != null)
                {
                    // Only a resource whose Keywords contain "IsGotoAssist;" gets the extra query
                    // parameters, and the user details come from the first provider only.
                    IResource resource = state.Resources.FirstOrDefault(rr => rr.RID == obrotroId);
                    if (resource != null && resource.Keywords != null && resource.Keywords.Contains("IsGotoAssist;"))
                    {
                        try
                        {
                            if (state.Providers != null && state.Providers.Count > 0)
                            {
                                Dazzle.Model.UserInfo userInfo = state.Providers[0].GetUserInfo(true);
                                if (userInfo != null)
                                {
                                    if (!String.IsNullOrEmpty(userInfo.DisplayName))
                                    {
                                        string first, last;
                                        // The display name is split at its first space: "Alpha
                                        // Beta Gamma" gives first "Alpha" and last "Beta Gamma". A
                                        // name with no space gives an empty first name and the
                                        // whole name as last.
                                        int iFirstSep = userInfo.DisplayName.IndexOf(' ');
                                        if (iFirstSep == -1)
                                        {
                                            first = "";
                                            last = userInfo.DisplayName;
                                        }
                                        else
                                        {
                                            first = userInfo.DisplayName.Substring(0, iFirstSep);
                                            last = userInfo.DisplayName.Substring(iFirstSep + 1);
                                        }

                                        content = addArg(content, @"first_name", first);

                                        content = addArg(content, @"last_name", last);
                                    }

                                    if (!String.IsNullOrEmpty(userInfo.EmailAddress))
                                    {
                                        content = addArg(content, @"email", userInfo.EmailAddress);
                                    }

                

               
                                }
                            }
                        }
                        catch(Exception e)
                        {
                            // A failure reading user info is only traced, and the machine
                            // parameters below are still added.
                            Tracer.Launch.Error(e, "Error getting user info");

                        }

                        // Version of the entry assembly, sent as source[Receiver].
                        System.Reflection.AssemblyName assemblyName = System.Reflection.Assembly.GetEntryAssembly().GetName();
                        content = addArg(content, @"source[OS]", Environment.OSVersion.VersionString);
                        content = addArg(content, @"source[Computer Name]", Environment.MachineName);
                        content = addArg(content, @"source[Receiver]", 
                            assemblyName.Version.ToString());

                    }
                }

                // launch (finally)
                // ----------------
                if (content.Trim().StartsWith("http") || content.Trim().StartsWith("https")) //Url 
                {
                    // Content starting with http after trimming needs PublishSafeContent; anything
                    // else, such as a file path, needs PublishUnsafeContent. A blocked launch
                    // shows an information box and returns Cancelled, so LaunchImpl adds no
                    // failure message.
                    if (Config.PublishSafeContent)
                    {
                        Process.Start(new ProcessStartInfo(content) {UseShellExecute = true});
                    }
                    else
                    {
                        MessageBox.Show(string.Format(CommonResource.DisabledPublishedContent, content),
                                        CommonResource.MessageBoxTitle,
                                        MessageBoxButton.OK, MessageBoxImage.Information);
                        return LaunchResult.Cancelled;
                    }
                }
                else
                {
                    if (Config.PublishUnsafeContent)
                    {
                        Process.Start(new ProcessStartInfo(content) { UseShellExecute = true });
                    }
                    else
                    {
                        MessageBox.Show(string.Format(CommonResource.DisabledPublishedContent, content),
                                        CommonResource.MessageBoxTitle,
                                        MessageBoxButton.OK, MessageBoxImage.Information);
                        return LaunchResult.Cancelled;
                    }
                }

                return LaunchResult.Success;
            }

            private static string addArg(string url, string name, string value)
            {
                name = System.Web.HttpUtility.UrlEncode(name);
                value = System.Web.HttpUtility.UrlEncode(value);

                if (url.IndexOf('?') == -1)
                {
                    url += '?'; 
                }
                else
                {
                    url += '&';
                }

                return url + name + '=' + value;
            }
        }

        #endregion

        // parse the command line. with this we should be able to
        // deduce to what apps we want to launch
        // ------------------------------------------------------
        private static bool ProcessCommandLine(IGlobalState state,
                                               IList<string> args,
                                               bool silent,
                                               out string appCommandLine,
                                               out IList<LaunchInfo> launchOrder,
                                               out IProvider store,
                                               out string obrotroId,
                                               out string vpnLaunchHint)
        {
           

            string storeStr = null;
            launchOrder = new List<LaunchInfo>();
            appCommandLine = null;
            store = null;
            obrotroId = null;
            vpnLaunchHint = null;

            ContentLaunchInfo contentLaunchInfo = null;

            for (int i = 0; i < args.Count; i++)
            {
                if (args[i] == "-s") //Store
                {
                    i++;

                    // Only the id is kept here; it is resolved to a provider after the loop.
                    storeStr = args[i];
                }
                else if (args[i] == "-g2m")
                {
                    launchOrder.Add(new GotoMeetingLaunchInfo());
                }
                else if (args[i] == "-ica")
                {
 
                i++;
                    bool isPreLaunch = false;
                    // -preLaunch must come directly after -ica, and the application id follows it.
                    if (args[i] == "-preLaunch")
                    {
                        Tracer.Launch.Trace("ProcessCommandLine: Commandline has prelaunch tag");
                        isPreLaunch = true;
                        i++;
                    }

                launchOrder.Add(new IcaLaunchInfo
                                           {
                                               Id = args[i],
                                               IsPreLaunch = isPreLaunch
                                           }
                          );
                }
                else if (args[i] == "-content")
                {
                    i++;
                    
                    contentLaunchInfo = new ContentLaunchInfo
                        {
                            Url = args[i]
                        };
                    launchOrder.Add(contentLaunchInfo);
                }
                else if (args[i] == "-ssoUrl")
                {
                    i++;

                    // -ssoUrl belongs to the latest -content entry, and only once. After it is set
                    // the reference is cleared, so a second -ssoUrl, or one with no -content
                    // before it, is skipped.
                    if (contentLaunchInfo != null)
                    {
                        contentLaunchInfo.SSOUrl = args[i];
                        contentLaunchInfo = null;
                    }
                }
                else if (args[i] == "-offlinerade")
                {
                    i++;

                    launchOrder.Add(new RadeOfflineLaunchInfo
                                        {
                                            Id = args[i]
                                        }
                        );
                }
                else if (args[i] == "-onlinerade")
                {
                    i++;

                    launchOrder.Add(new RadeOnlineLaunchInfo
                                        {
                                            Id = args[i]
                                        }
                        );
                }

                else if (args[i] == "-file")
                {
                    i++;
                    // -file and -cmdline both set appCommandLine, and the later one wins.
                    appCommandLine = args[i];
                }

                else if (args[i] == "-ObrotroID")
                {
                    i++;
                    obrotroId = args[i];
                }
                else if (args[i] == "-cmdline")
                {
                    if (i + 1 >= args.Count)
                    {
                        break;
                    }

                    i++;

                    // -cmdline takes every remaining argument, joined by Utils.ToArgList, and ends
                    // parsing; as the last argument it ends parsing with nothing taken.
                    appCommandLine = Utils.ToArgList(args, i);
                    break;
                }

                else if (args[i] == "-vpn")
                {
                    i++;
                    vpnLaunchHint = args[i];
                }
                else if (!silent)
                {
                    // An unknown argument fails the parse with a usage message; in silent mode it
                    // is ignored.
                    ShowUsageErrorMessage(args[i]);
                    return false;
                }
            }
            

            if (storeStr != null)
            {
                // store stays null when no -s was given or no provider has that id.
                store = state.GetProviderById(storeStr);
            }

            // With no launch option the parse fails, and the usage message is shown only when not
            // silent.
            if (launchOrder.Count == 0)
            {
                if (!silent)
                {
                    ShowUsageErrorMessage(null);
                }
                return false;
            }

            return true;
        }

       

        /// <summary>
        /// Traces the offending argument, which is null when nothing was given to launch, and shows
        /// the generic internal-error message.
        /// </summary>
        private static void ShowUsageErrorMessage(string parameter)
        {

            Tracer.Launch.Error("A usage error occured when launching this app. The issue was with parameter {0}",
                                parameter);
            MessageBoxProvider.ShowTopMost(CommonResource.LaunchFailedInternalError, MessageBoxButton.OK,
                                         MessageBoxImage.Warning);
        }

        #endregion

        /// <summary>
        /// Registry access rights passed as samDesired to RegOpenKeyEx; WOW64_32Key and WOW64_64Key
        /// pick the 32-bit or 64-bit registry view.
        /// </summary>
        public enum Reg
        {
            QueryValue = 1,
            SetValue = 2,
            CreateSubKey = 4,
            EnumerateSubKeys = 8,
            Notify = 16,
            CreateLink = 32,
            WOW64_32Key = 512,
            WOW64_64Key = 256,
            WOW64_Res = 768,
            Read = 131097,
            Write = 131078,
            Execute = 131097,
            AllAccess = 983103,
        }

        /// <summary>
        /// Passed from Launch through IcaLaunchInfo to ICARunner.Launch; it takes the store and an
        /// internal app name and returns a ReconnectStatus.
        /// </summary>
        public delegate ReconnectStatus ReconnectAction(IProvider store, string internalName);


    }

}
