using System;
using System.Runtime.InteropServices;

namespace PowerPhone.Helper
{
    /// <summary>
    /// Window messages between running copies of PowerPhone.
    /// </summary>
    public static class Interop
    {
        /// <summary>
        /// Asks the first copy to show its main window. Registered by name, so every copy gets the
        /// same message number.
        /// </summary>
        public static readonly int WM_SHOWPOWERPHONE = RegisterWindowMessage("WM_SHOWPOWERPHONE");

        [DllImport("user32.dll")]
        public static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegisterWindowMessage(string message);
    }
}
