/*
 * Stand-in for WPF's PresentationFramework, which Mono does not have. It holds only the types that
 * code running here names without showing a window (CONVENTIONS.md): Window, the owner window that a
 * host hands to a part's Init, and the message box (MessageBox.cs). Builds compile against the real reference assembly; projects copy this
 * one beside their output so that Mono can load it at run time.
 */
using System.Reflection;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Windows
{
    /// <summary>A top-level window; nothing here opens one.</summary>
    public class Window
    {
    }
}
