/*
 * Deletes spool files. When a file can't be removed right away, it falls back to a delete
 * scheduled for the next reboot.
 */
using System;
using System.IO;

using System.Runtime.InteropServices;
using System.Security;
using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;

namespace xpsprinthelper.Helper
{
    class FileHelper
    {
        #region Dll Imports
        [return: MarshalAs(UnmanagedType.Bool)]
        [DllImport("Kernel32", CharSet = CharSet.Unicode, SetLastError = true)]

        static extern bool MoveFileEx(string lpExistingFileName, IntPtr lpNewFileName, uint dwFlags);
        #endregion DllImports

        /// <summary>
        /// The null target makes MoveFileEx schedule a deletion rather than a move; it returns
        /// false if that request fails.
        /// </summary>
        public static bool DeleteFileAfterReboot(string lpExistingFileName)
        {
            //The file is to be deleted when the system is rebooted
            return MoveFileEx(lpExistingFileName, IntPtr.Zero, 4);
        }

        /// <summary>
        /// Only an IOException, such as the file still being open, triggers the reboot fallback;
        /// other errors, like access denied, propagate to the caller.
        /// </summary>
        public static void SafeDelete(string lpExistingFileName, uint DebugFlags)
        {
            try
            {
                File.Delete(lpExistingFileName);
            }
            catch (IOException e)
            {
                if (DeleteFileAfterReboot(lpExistingFileName))
                    if (DebugFlags >= 1)
                    { System.Diagnostics.Trace.Write("Deleted File on reboot is set", lpExistingFileName); }

                if (DebugFlags >= 1)
                { System.Diagnostics.Trace.Write(e.Message, "file Io Exception"); }

            }
        }
    }
}
