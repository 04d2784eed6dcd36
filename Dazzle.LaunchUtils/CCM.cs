/*
 * Wraps native session-management calls so managed code can start a session from a file and
 * disconnect, log off or count sessions, then shut the native side down. Each public method in CCM
 * takes the same type-wide lock and calls one CCMNative import. Any exception is turned into a
 * trace entry plus a fixed return value, so callers get a value instead of an exception. CCMNative
 * only declares the imports, and every string parameter crosses as a UTF-16 pointer.
 */
using System;
using Dazzle.DB;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;

namespace Dazzle.LaunchUtils
{
    /// <summary>
    /// Serialized wrappers around the CCM entry points of the native shim library.
    /// </summary>
    public static class CCM
    {
	    /// <summary>
	    /// Passes the paths, command line and url through unchanged and adds a launcher name built
	    /// from the entry assembly; returns the native result, or 100 if anything throws.
	    /// </summary>
	    public static int Launch(string cmSdkDllPath, string icaFilePath, string cmdLine, string url)
	    {
		    // make sure we are only called serially:
		    lock (typeof(CCM))
		    {
			    try
			    {
				    AssemblyName asmName = Assembly.GetEntryAssembly().GetName();
                    string trustedLauncherName = asmName.Name + ":" + asmName.Version;

                    return CCMNative.CCMICALaunch(cmSdkDllPath, icaFilePath, cmdLine, url, trustedLauncherName);
			    }
			    catch(Exception e)
			    {
				    // Any failure, including a library or entry point that cannot be found on
				    // first call, is traced and mapped to 100 rather than rethrown.
				    Tracer.Launch.Error(e, "CCM Launch");
				    return 100;
			    }
		    }
	    }
	    /// <summary>
	    /// The native count is a 32-bit unsigned value, widened to ulong here.
	    /// </summary>
	    public static ulong GetNumberOfActiveSessions(string cmSdkDllPath)
	    {
		    // make sure we are only called serially:
		    lock (typeof(CCM))
		    {
			    try
			    {
				    ulong activeSessions = CCMNative.CCMGetNumberOfActiveSessions(cmSdkDllPath);
				    Tracer.Launch.Trace("No active CCM sessions = {0}", activeSessions);
				    // Counts above 20 are reported as 0, so a native 21 comes back as 0 while 20
				    // stays 20; an exception also yields 0, so callers cannot tell either case
				    // from no sessions.
				    if (activeSessions > 20)
					    activeSessions = 0;
				    return activeSessions;
			    }
			    catch (Exception e)
			    {
				    Tracer.Launch.Error(e, "CCM DisconnectAllSessions");
				    return 0;
			    }
		    }
	    }
	    public static int DisconnectAllSessions(string cmSdkDllPath)
	    {
		    // make sure we are only called serially:
		    lock (typeof(CCM))
		    {
			    try
			    {
				    // Same pattern as Launch: the native result goes back unchanged, and an
				    // exception becomes 100.
				    return CCMNative.CCMDisconnectAllSessions(cmSdkDllPath);
			    }
			    catch(Exception e)
			    {
				    Tracer.Launch.Error(e, "CCM DisconnectAllSessions");
				    return 100;
			    }
		    }
	    }
	    /// <summary>
	    /// Username and domain are passed through as given; no null or empty check is made here.
	    /// </summary>
	    public static int DisconnectUserSessions(string cmSdkDllPath, string username, string domain)
	    {
		    // make sure we are only called serially:
		    lock (typeof(CCM))
		    {
			    try
			    {
				    return CCMNative.CCMDisconnectUserSessions(cmSdkDllPath, username, domain);
			    }
			    catch(Exception e)
			    {
				    Tracer.Launch.Error(e, "CCM DisconnectUserSessions");
				    return 100;
			    }
		    }
	    }
	    public static int LogoffAllSessions(string cmSdkDllPath)
	    {
		    // make sure we are only called serially:
		    lock (typeof(CCM))
		    {
			    try
			    {
				    return CCMNative.CCMLogoffAllSessions(cmSdkDllPath);
			    }
			    catch (Exception e)
			    {
				    Tracer.Launch.Error(e, "CCM LogoffAllSessions");
				    return 100;
			    }
		    }
	    }
	    /// <summary>
	    /// The native return value is discarded, so a failure is visible only as a trace entry when
	    /// an exception is thrown.
	    /// </summary>
	    public static void Exit()
	    {
		    // make sure we are only called serially:
		    lock (typeof(CCM))
		    {
			    try
			    {
				    CCMNative.CCMExit();
			    }
			    catch (Exception e)
			    {
				    Tracer.Launch.Error(e, "CCM Exit");
			    }
		    }
	    }
    }

    /// <summary>
    /// Import declarations only; nothing here takes a lock, so serialization depends on calling
    /// them through the CCM wrappers.
    /// </summary>
    internal static class CCMNative
    {
		[System.Runtime.InteropServices.DllImport("ReceiverShim.dll", EntryPoint="CCMICALaunch")]
		internal static extern int CCMICALaunch(
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string cmSdkDllPath,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string		icaFilePath,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string		cmdLine,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string		url,
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string trustedLauncherName);

        [System.Runtime.InteropServices.DllImport("ReceiverShim.dll", EntryPoint="CCMExit")]
        internal static extern int CCMExit();

        [System.Runtime.InteropServices.DllImport("ReceiverShim.dll", EntryPoint="CCMDisconnectAllSessions")]
        internal static extern int CCMDisconnectAllSessions([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string cmSdkDllPath);

        [System.Runtime.InteropServices.DllImport("ReceiverShim.dll", EntryPoint="CCMDisconnectUserSessions")]
        internal static extern int CCMDisconnectUserSessions(
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string cmSdkDllPath,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string username,
			[System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string domain);

        [System.Runtime.InteropServices.DllImport("ReceiverShim.dll", EntryPoint="CCMLogoffAllSessions")]
        internal static extern int CCMLogoffAllSessions([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string cmSdkDllPath);

        [System.Runtime.InteropServices.DllImport("ReceiverShim.dll", EntryPoint="CCMGetNumberOfActiveSessions")]
        internal static extern uint CCMGetNumberOfActiveSessions([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string cmSdkDllPath);
    }
}
