using System;

namespace WindowManagement
{
    public static class WindowManager
    {
        /// <summary>
        /// Setting it brings the window with that handle to the front and gives it the input.
        /// </summary>
        public static IntPtr CurrentWindow
        {
            set { WindowAPI.SetForegroundWindow(value); }
        }

        public static void SetWindowState(IntPtr handle, WindowAPI.WindowShowStyle style)
        {
            WindowAPI.ShowWindow(handle, style);
        }
    }
}
