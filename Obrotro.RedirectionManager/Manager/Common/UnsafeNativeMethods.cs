/*
 * P/Invoke declarations for Win32 calls on the desktop window, named pipes and process tokens. The
 * pipe and token handles come back as SafeFileHandle, so they are closed when that handle is
 * disposed or finalised.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Obrotro.RedirectionManager.Manager.Common
{
    /// <summary>
    /// Win32 declarations used by the controller and the channel pipe
    /// </summary>
    internal static class UnsafeNativeMethods
    {
        /// <summary>
        /// Sequential layout lets the class marshal as the Win32 SECURITY_ATTRIBUTES structure; as
        /// a class it is passed by pointer, so null gives the pipe default security.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class SECURITY_ATTRIBUTES
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }

        [DllImport("user32.dll")]
        internal static extern IntPtr GetDesktopWindow();

        /// <summary>
        /// Binds the wide-character entry point with Unicode strings; an invalid handle signals
        /// failure, and SetLastError lets Marshal.GetLastWin32Error read the reason.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateNamedPipeW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern SafeFileHandle CreateNamedPipe(string lpName, uint dwOpenMode, uint dwPipeMode, uint nMaxInstances,
                                                              uint nOutBufferSize, uint nInBufferSize, uint nDefaultTimeOut,
                                                              SECURITY_ATTRIBUTES lpSecurityAttributes);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FlushFileBuffers(SafeFileHandle hFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool DisconnectNamedPipe(SafeFileHandle hNamedPipe);

        /// <summary>
        /// Declared as returning uint rather than bool: nonzero means success, zero failure.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern uint OpenProcessToken(IntPtr ProcessHandle, uint DesiredAccess, out SafeFileHandle TokenHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern uint GetTokenInformation(SafeFileHandle TokenHandle, uint TokenInformationClass, IntPtr TokenInformation,
                                                        uint TokenInformationLength, out uint ReturnLength);
    }
}
