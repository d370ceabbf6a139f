using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace OpenVRHelper
{
    /// <summary>
    /// A message box that closes by itself when the timeout runs out, or earlier when the user
    /// closes it. Show returns once the box is gone.
    /// </summary>
    public static class AutoClosingMessageBox
    {
        // Win32 window class of a message box.
        private const string messageBoxClassName = "#32770";
        private const uint WM_CLOSE = 0x0010;

        [DllImport("user32.dll")]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        public static void Show(string text, int timeout)
        {
            Show(text, null, timeout);
        }

        public static void Show(string text, string caption, int timeout)
        {
            // Disposing the timer once the box is gone keeps a late tick from closing another box.
            using (new Timer(_ => Close(caption), null, timeout, Timeout.Infinite))
            {
                MessageBox.Show(text, caption);
            }
        }

        private static void Close(string caption)
        {
            IntPtr messageBox = FindWindow(messageBoxClassName, caption);
            if (messageBox != IntPtr.Zero)
            {
                SendMessage(messageBox, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
            }
        }
    }
}
