using System.Windows;

namespace Dazzle.CustomMessageBox
{
    /// <summary>The program's message boxes, all with the product's caption.</summary>
    public static class MessageBoxProvider
    {
        public static MessageBoxResult Show(string messageBoxText, MessageBoxButton button, MessageBoxImage icon)
        {
            return MessageBox.Show(messageBoxText, CommonResource.MessageBoxProvider_Show_Obrotro_Receiver, button, icon);
        }

        /// <summary>A box above every other window; the console start has no window of its own, so it is a plain box.</summary>
        public static MessageBoxResult ShowTopMost(string messageBoxText, MessageBoxButton button, MessageBoxImage icon)
        {
            return Show(messageBoxText, button, icon);
        }

        /// <summary>A box above every other window with a headline over its text.</summary>
        public static MessageBoxResult ShowTopMost(string headline, string messageBoxText, MessageBoxButton button, MessageBoxImage icon)
        {
            return Show(headline + "\n\n" + messageBoxText, button, icon);
        }
    }
}
