/*
 * Splits a command line into arguments the way Windows does. It calls the shell parser, copies
 * each returned wide string into a managed array, and then frees the native block.
 */
using System;

using System.Runtime.InteropServices;

using WPFToolKitExtended.Windows;
using System.Windows.Interop;

namespace Microsoft.Shell
{
    [System.Security.SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        /// <summary>Delegate for WindowProcedure</summary>
        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);

        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        private static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr _LocalFree(IntPtr hMem); 
        
        /// <summary>
        /// Throws Win32Exception when the native call returns no array; otherwise it returns one
        /// managed string per parsed argument.
        /// </summary>
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            IntPtr argv = IntPtr.Zero;
            try
            {
                int numArgs = 0;
                argv = _CommandLineToArgvW(cmdLine, out numArgs);
                if (argv == IntPtr.Zero)
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                var result = new string[numArgs];
                for (int i = 0; i < numArgs; i++)
                {
                    // argv points to numArgs consecutive pointers, so element i sits i
                    // pointer-sizes in: 8 bytes per step in a 64-bit process, 4 in a 32-bit one.
                    IntPtr currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    result[i] = Marshal.PtrToStringUni(currArg);
                }
                return result;
            }
            finally
            {
                // The pointer array and its strings come back as one caller-owned block. It is
                // released here whether copying succeeds or throws, and the copied managed strings
                // stay valid after the free.
                _LocalFree(argv);
            }
        }
    }
}
