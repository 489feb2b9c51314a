// Stand-in for WPF's System.Windows.MessageBox (Mono has no PresentationFramework): writes the caption
// and text to standard error and answers OK.
using System;

namespace System.Windows
{
    public enum MessageBoxButton { OK = 0 }
    public enum MessageBoxImage { Error = 16 }
    public enum MessageBoxResult { OK = 1 }

    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Console.Error.WriteLine(caption + ": " + messageBoxText);
            return MessageBoxResult.OK;
        }
    }
}
