/*
 * Builds a temporary ICA file from server-supplied content and starts the native client with it.
 * GenerateLaunchFile picks a directory (the per-user Resource Cache value, else
 * Config.TempDirectory, which is then saved back), rewrites the content according to Config,
 * writes it as UTF-8, and returns the quoted path together with a command line redirected to the
 * client drive. LaunchViaFile hands that path and command line to the configured launch method.
 * When a delay is configured, it spaces launches apart with a process-wide lock and a completion
 * timestamp. GetInternalNameFromICAFileContent reads the InitialProgram value, and the short-path
 * helpers keep a path usable by a client limited to ANSI characters.
 */
using System;
using Dazzle.DB;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Text;

namespace Dazzle.LaunchUtils
{
	/// <summary>
	/// Utilities for launching ICA using the Obrotro native client.
	/// </summary>
    public static class ICALaunchUtils
	{
        #region Native Methods Wrappers

        /// <summary>
        /// Returns the length of the short path written to the buffer, or zero on failure;
        /// ToShortPathName uses the buffer only on a positive result.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = false)]
		static extern int GetShortPathNameW([MarshalAs(UnmanagedType.LPWStr)] string longPath, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder shortPathBuffer, int bufferSize);

		[DllImport("Kernel32.dll", CharSet=CharSet.Unicode)]
		static extern int WideCharToMultiByte(
			uint CodePage,
			uint dwFlags,
			[MarshalAs(UnmanagedType.LPWStr)] string lpWideCharStr, 
			int cchWideChar, 
			[MarshalAs(UnmanagedType.LPArray)] byte[] lpMultiByteStr, 
			int cbMultiByte,
			IntPtr lpDefaultChar,
			out bool lpUsedDefaultChar
		);

		#endregion Native Methods Wrappers
		#region Public Members
		/// <summary>
		/// Returns the 8.3 short form of path, or path unchanged when the call fails, as it does
		/// for a file that does not exist; the buffer holds 260 characters.
		/// </summary>
		public static string ToShortPathName(string path)
		{
			StringBuilder shortPathBuffer = new StringBuilder(260);
			if (GetShortPathNameW(path, shortPathBuffer, shortPathBuffer.Capacity) > 0)
			{
				path = shortPathBuffer.ToString();
			}
			return path;
		}

		/// <summary>
		/// IMApp.exe cannot handle paths with non ANSI characters so transform to DOS names.
		/// </summary>
		public static string ToShortPathNameIfNotANSIcompatible(string path)
		{
			const uint CP_ACP = 0;
			const uint WC_NO_BEST_FIT_CHARS = (1024);
			byte[] dummy = new byte[1];
			bool defChar = false;
			// Asks WideCharToMultiByte, with a zero-length output buffer, for the size of path in
			// the ANSI code page with best-fit mapping off. Only a non-zero answer together with
			// defChar set, meaning some character has no ANSI form, switches to the short name.
			if ((WideCharToMultiByte(CP_ACP, WC_NO_BEST_FIT_CHARS, path, path.Length, dummy, 0, IntPtr.Zero, out defChar) != 0) & defChar)
			{
				path = ToShortPathName(path);
			}
			return path;
		}

		/// <summary>
		/// Generates an ICA file for use where the client is remote (IMApp or CCM).
		/// </summary>
		/// <param name="content">ICA File content.</param>
		/// <param name="cmdline">Application launch command line.</param>
		/// <param name="storeURL">Client Store URL.</param>
		/// <param name="storeSR">Localhost storeservice path.</param>
		/// <param name="quotedIcaFilePath">Write full file path to this parameter.</param>
		/// <returns>The application command line, with a local drive path redirected
		/// to the client drive.</returns>		
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public static string GenerateLaunchFile(string content, string cmdline, string storeURL, string storeSR, out string quotedIcaFilePath)
		{
			// The directory comes from the per-user Resource Cache value. If that value is missing
			// or the directory cannot be created, Config.TempDirectory is used instead and written
			// back as Resource Cache for later calls.
			string dir = null;
			using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Obrotro\Program Neighborhood Agent"))
			{
				if (key != null)
				{
					dir = (string)key.GetValue("Resource Cache");
					if (dir != null)
					{
						try
						{
							System.IO.Directory.CreateDirectory(dir);
						}
						catch (Exception ex)
						{
							Tracer.Launch.Error(ex, "Failed to create temp directory at {0}", dir);
							dir = null;
						}
					}
				}
			}
			if (dir == null)
			{
				dir = Config.TempDirectory;
				using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\Program Neighborhood Agent"))
				{
					if (key != null)
					{
						Tracer.Launch.Trace("Creating PNA\\Resource Cache registry value = {0}", dir);
						key.SetValue("Resource Cache", dir);
					}
				}
			}
			// A new GUID names each file, so every launch writes its own file.
			string filePath = Path.Combine(dir, Guid.NewGuid() + ".ica");
			// ugly but it works...:
			if (File.Exists(filePath))
			{
				File.Delete(filePath);
			}
			Tracer.Launch.Trace("Generate ICA file. Temp ica file:{0}", filePath);
			// Lines added below use the content's own line ending: CRLF if the content has any,
			// otherwise LF.
			string delim = "\r\n";
			if (content.IndexOf(delim) == -1)
			{
				delim = "\n";
			}
			if (cmdline != null)
			{
				// Redirects a local drive path by inserting \\Client\ before the drive letter
				// found in front of the first ":\". Example: "C:\docs\a.txt" has ":\" at index 1,
				// the cut moves back to 0, and the result is "\\Client\C:\docs\a.txt". A ":\" at
				// index 0 has no letter before it and is left alone.
				int i = cmdline.IndexOf(":\\");
				if (i > 0)
				{
					--i;
					cmdline = cmdline.Substring(0, i) + "\\\\Client\\" + cmdline.Substring(i);
				}
			}
			if (Config.ICALaunchMethod == ICALaunchMethod.IMApp)
			{
				// For the IMApp method the command line goes into the file itself. It is spliced
				// in at the position IndexOfEnd gives for LongCommandLine=, else for CommandLine=;
				// when neither key exists, a new LongCommandLine line is put in front of the
				// Address= line.
				int i = content.IndexOfEnd("LongCommandLine=");
				if (i == -1)
				{
					i = content.IndexOfEnd("CommandLine=");
				}
				if (i == -1)
				{
					i = content.IndexOf("Address=");
					content = content.Substring(0, i) + "LongCommandLine=" + cmdline + delim + content.Substring(i);
				}
				else
				{
					content = content.Substring(0, i) + cmdline + content.Substring(i);
				}
			}
			//START for Obrotro Analytics service
			if(Config.ObrotroReceiverAnalytics)
			{
				// With analytics enabled, StoreURL and StoreServiceRecordId are filled in the same
				// way as the command line, each only when its argument is not null.
				Tracer.Launch.Trace("Appending store info to ICA file. Store : {0} StoreServiceRecordId : {1}", storeURL, storeSR);
				if (storeURL != null) 
				{
					int i = content.IndexOfEnd("StoreURL=");
					if (i == -1)
					{
						i = content.IndexOf("Address=");
						content = content.Substring(0, i) + "StoreURL=" + storeURL + delim + content.Substring(i);
					}
					else
					{
						content = content.Substring(0, i) + storeURL + content.Substring(i);
					}
				}
				if (storeSR != null)
				{
					int i = content.IndexOfEnd("StoreServiceRecordId=");
					if (i == -1)
					{
						i = content.IndexOf("Address=");
						content = content.Substring(0, i) + "StoreServiceRecordId=" + storeSR + delim + content.Substring(i);
					}
					else
					{
						content = content.Substring(0, i) + storeSR + content.Substring(i);
					}
				}
			}
			else
			{
				Tracer.Launch.Trace("Obrotro Analytics service has been disabled.");
			}
			//END for Obrotro Analytics service
			if (content.StartsWith("[Encoding]"))
			{
				// An existing [Encoding] section is dropped up to and including the first blank
				// line. A UTF-8 header is added again further down, after the hot key changes, so
				// it ends up first in the file.
				string securityLine = delim + delim;
				int end = content.IndexOf(securityLine) + securityLine.Length;
				content = content.Substring(end);
			}
			// blank out hot keys for full screen mode:
			if (Config.LiveInDesktopMode && Config.RewriteICAForLiveInDesktopMode)
			{
				// sequester hot keys to "(none)" in live-in-desktop mode.
				string[] hotKeys = { "Hotkey1Char", "Hotkey1Shift", "Hotkey2Char", "Hotkey2Shift", "Hotkey3Char", "Hotkey3Shift", "Hotkey5Char", "Hotkey5Shift", "Hotkey6Char", "Hotkey6Shift", "Hotkey7Char", "Hotkey7Shift", "Hotkey8Char", "Hotkey8Shift", "Hotkey9Char", "HotKey9Shift", "Hotkey10Char", "HotKey10Shift", "Hotkey11Char", "Hotkey11Shift", "Hotkey12Char", "Hotkey12Shift", "Hotkey13Char", "Hotkey13Shift" };

				// Each name is searched anywhere in the content, ignoring case, not just inside
				// [WFClient]. A found line keeps its name and gets "=(none)" in place of the rest
				// of the line; a missing one is added right after the [WFClient] header line. With
				// no [WFClient] section, the first name creates one at the top, and the following
				// names go under it.
				for (int i = 0; i < hotKeys.Length; i++)
				{
					int wfcIx = content.IndexOf("[WFClient]");
					if (wfcIx != -1)
					{
						// replace hotkey settings if present:
						int hkIx = content.IndexOf(hotKeys[i], StringComparison.CurrentCultureIgnoreCase);
						if (hkIx != -1)
						{
							int eolIx = content.IndexOf(delim, hkIx);
							content = content.Substring(0, hkIx + hotKeys[i].Length)
								+ "=(none)" + content.Substring(eolIx);
						}
						else
						{
							int eolIx = content.IndexOf(delim, wfcIx);
							content = content.Substring(0, eolIx + delim.Length)
								+ hotKeys[i] + "=(none)" + delim + content.Substring(eolIx + delim.Length);
						}
					}
					else
					{
						content = "[WFClient]" + delim
							+ hotKeys[i] + "=(none)" + delim + delim + content;
					}
				}
			}
			// The file is written as UTF-8 below, which this header declares.
			content = "[Encoding]" + delim + "InputEncoding=UTF8" + delim + delim + content;
			if (Config.DisableSessionSharing)
			{
				// Disable session sharing by renaming the key:
				int i = content.IndexOf("SessionsharingKey=");
				// Only the first occurrence of SessionsharingKey= is renamed.
				if (i != -1)
				{
					content = content.Substring(0, i) + "Disabled_" + content.Substring(i);
				}
			}
			// Add "Launcher=SSP" if not already there:
			if (content.IndexOf("Launcher=") == -1)
			{
				// insert it before the LaunchReference line:
				int i = content.IndexOf("LaunchReference=");
				// Launcher=SSP is inserted with a bare LF, whatever delim is, and only when a
				// LaunchReference line exists.
				if (i != -1)
				{
					content = content.Substring(0, i) + "Launcher=SSP\n" + content.Substring(i);
				}
			}
			File.WriteAllText(filePath, content, Encoding.UTF8);
			Tracer.Launch.Trace("Wrote file");
			using (Tracer.Launch.Block(TraceKind.Extra, "ICA File contents"))
			{
				Tracer.Launch.Trace(TraceKind.Extra, content);
			}
			// Only the returned path is shortened, after the file has been written, since
			// GetShortPathName needs an existing file; the path is then wrapped in double quotes
			// for the launch command line.
			filePath = ToShortPathNameIfNotANSIcompatible(filePath);
			quotedIcaFilePath = "\"" + filePath + "\"";
			// The caller gets the client-drive form of the command line; the file path goes out
			// through quotedIcaFilePath.
			return cmdline;
		}

		/// <summary>
		/// Shared by every LaunchViaFile call in the process: the lock serializes launches, and
		/// LastLaunchCompleteTime, written while the lock is held, spaces them apart.
		/// </summary>
		static readonly object ICALaunchMutex = new object();
		static DateTime LastLaunchCompleteTime = DateTime.MinValue;

		public static void LaunchViaFile(string quotedIcaFilePath, string cmdline, string url)
		{

			// Throttling is on only when DelayBetweenICALaunchs is non-zero; TryEnter first lets a
			// waiting launch be traced before blocking on Enter. Example: with a 2 s delay and the
			// last launch finished 0.5 s ago, this call sleeps 1.5 s. The lock is held through the
			// launch and released in finally.
			if (Config.DelayBetweenICALaunchs.Ticks != 0)
			{
				if (!Monitor.TryEnter(ICALaunchMutex))
				{
					Tracer.Launch.Trace(TraceKind.Debug, "Wait until in progress launch completes...");
					Monitor.Enter(ICALaunchMutex);
				}
				TimeSpan delayNeeded = LastLaunchCompleteTime + Config.DelayBetweenICALaunchs - DateTime.Now;
				if (delayNeeded.Ticks > 0)
				{
					Tracer.Launch.Trace(TraceKind.Debug, "Sleep for {0}ms", delayNeeded.TotalMilliseconds);
					Thread.Sleep(delayNeeded);
				}
			}
			try
			{
				switch (Config.ICALaunchMethod)
				{
					// CCMLin passes the url, and a null or empty command line becomes a pair of
					// double quotes. A non-zero code from CCM.Launch is traced and thrown to the
					// caller as an exception.
					case ICALaunchMethod.CCMLin:
						if (cmdline == null)
						{
							cmdline = "\"\"";
						}
						if (cmdline.Length == 0)
						{
							cmdline = "\"\"";
						}
						Tracer.Launch.Trace(TraceKind.Debug, "Launching CCM ICA client dllpath={0}, icafilepath={1}, cmdline={2}, url={3}", Config.ObrotroICAPath, quotedIcaFilePath, cmdline, url);
						int err = CCM.Launch(Config.ObrotroICAPath, quotedIcaFilePath, cmdline, url);
						if (err == 0)
						{
							Tracer.Launch.Trace(TraceKind.Debug, "Launching complete");
							break;
						}
						Tracer.Launch.Trace(TraceKind.Error, "Launch error code: {0}", err);
						throw new Exception("Unable to launch using CCM (url)");
					// CCM replaces only a null command line, passes no url, and throws on failure
					// in the same way.
					case ICALaunchMethod.CCM:
						if (cmdline == null)
						{
							cmdline = "\"\"";
						}
						Tracer.Launch.Trace(TraceKind.Debug, "Launching CCM ICA client dllpath={0}, icafilepath={1}, cmdline={2}", Config.ObrotroICAPath, quotedIcaFilePath, cmdline);
						int ccmErr = CCM.Launch(Config.ObrotroICAPath, quotedIcaFilePath, cmdline, null);
						if (ccmErr == 0)
						{
							Tracer.Launch.Trace(TraceKind.Debug, "Launching complete");
							break;
						}
						Tracer.Launch.Trace(TraceKind.Error, "Launch error code: {0}", ccmErr);
						throw new Exception("Unable to launch using CCM (nourl)");
					// The client program receives the quoted file path, followed by /param: and
					// the command line when there is one.
					case ICALaunchMethod.WFCRun:
						// launch using wfcrun path /param:cmdline
						string wfcWargs = quotedIcaFilePath;
						if (cmdline != null)
						{
							wfcWargs += " /param:" + cmdline;
						}
						Tracer.Launch.Trace(TraceKind.Debug, "Launching wfcrun client path={0} arg={1}", Config.ObrotroICAPath, wfcWargs);
						Process.Start(Config.ObrotroICAPath, wfcWargs);
						break;
					// The file path is the only argument; for IMApp the command line was already
					// written into the file.
					case ICALaunchMethod.IMApp:
						Tracer.Launch.Trace(TraceKind.Debug, "Launching wfica client path={0} arg={1}", Config.ObrotroICAPath, quotedIcaFilePath);
						Process.Start(Config.ObrotroICAPath, quotedIcaFilePath);
						break;
					// Any other method is only traced; nothing is launched and the caller gets no
					// error.
					default:
						Tracer.Launch.Trace(TraceKind.Error, "Attempted launch with unsupported ICALaunchMethod: {0}", Config.ICALaunchMethod);
						break;
				}
			}
			finally
			{
				// The completion time is taken after the launch call returns, so the delay counts
				// from the end of this launch.
				if (Config.DelayBetweenICALaunchs.Ticks != 0)
				{
					LastLaunchCompleteTime = DateTime.Now;
					Monitor.Exit(ICALaunchMutex);
				}
			}
		}

		/// <summary>
		/// Extracts the internal app name from the InitialProgram field.
		/// </summary>
		/// <param name="icacontent">Content of an ICA file as a System.String.</param>
		/// <returns>The internal app name of the application if the file is for an
		/// app, null if not.</returns>
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
		public static string GetInternalNameFromICAFileContent(string icacontent)
		{
			// Returns null only when InitialProgram= is missing; the search ignores case and
			// covers the whole content. The value runs to the next CR or LF or to the end, is
			// trimmed, and loses one leading '#'. Example: "InitialProgram=#Notepad" followed by
			// CRLF gives "Notepad"; an empty value gives an empty string.
			int i = icacontent.IndexOf("InitialProgram=", StringComparison.OrdinalIgnoreCase);
			if (i == -1)
				return null;
			i += "InitialProgram=".Length;
			int j = icacontent.IndexOfAny(new[] { '\n', '\r' }, i);
			if (j == -1)
				j = icacontent.Length;
			string internalName = icacontent.Substring(i, j - i);
			internalName = internalName.Trim();
			// remove any leading '#':
			if (internalName.Length > 0 && internalName[0] == '#')
			{
				internalName = internalName.Substring(1).TrimStart();
			}
			return internalName;
		}

        #endregion Public Members
    }
}
