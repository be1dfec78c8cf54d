/*
 * Declares user32's ShowWindow and SetForegroundWindow for P/Invoke, with Restore (9) as the only
 * show command defined.
 */
using System;
using System.Runtime.InteropServices;

namespace WindowManagement
{
    public static class WindowAPI
    {
        /// <summary>
        /// The show commands of user32's ShowWindow.
        /// </summary>
        public enum WindowShowStyle
        {
            Restore = 9
        }

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(IntPtr hWnd, WindowShowStyle nCmdShow);

        [DllImport("user32.dll")]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
