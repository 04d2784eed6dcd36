/*
 * Declares the Win32 calls this program uses from shell32 and user32: setting the process's
 * explicit AppUserModelID, registering a window message by name, walking top-level windows with a
 * callback, finding the process that owns a window, and posting a message to a window.
 */
using System;
using System.Runtime.InteropServices;

namespace Cleanup {
    internal static class NativeMethods {
        internal delegate bool EnumWindowsProc(IntPtr hwnd, int lParam);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        internal static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        internal static extern uint RegisterWindowMessage(string message);

        [DllImport("user32.dll")]
        internal static extern bool EnumWindows(EnumWindowsProc callback, int lParam);

        [DllImport("user32.dll")]
        internal static extern uint GetWindowThreadProcessId(IntPtr hwnd, out int processId);

        [DllImport("user32.dll")]
        internal static extern bool PostMessage(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);
    }
}
