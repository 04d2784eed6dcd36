/*
 * Stand-in for WPF's message box (part of the PresentationFramework stand-in, see Window.cs): it shows
 * nothing, writes the text asked for to the trace, and answers the box's default button. The values
 * of the enums are WPF's, which the callers were compiled against.
 */
namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
        YesNo = 4
    }

    public enum MessageBoxImage
    {
        Hand = 16,
        Error = 16,
        Warning = 48,
        Asterisk = 64,
        Information = 64
    }

    public enum MessageBoxResult
    {
        OK = 1,
        Yes = 6
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            MessageBoxResult result = button == MessageBoxButton.OK || button == MessageBoxButton.OKCancel ? MessageBoxResult.OK : MessageBoxResult.Yes;
            Diagnostics.Trace.WriteLine(string.Format("Message box ({0}, {1}) {2}: {3} -> {4}", button, icon, caption, messageBoxText, result));
            return result;
        }
    }
}
