/*
 * Splits a command-line string into separate arguments with the Windows shell parser, copies each
 * one into a managed string, and frees the native array. It also declares a delegate that a
 * message handler returns a pointer result through and reports whether it handled the message.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Shell
{
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        private static extern IntPtr _CommandLineToArgvW(
            [MarshalAs(UnmanagedType.LPWStr)] string cmdLine,
            out int numArgs);


        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr _LocalFree(IntPtr hMem);

        /// <summary>
        /// Converts the pointer array from the shell into a string array. The finally block frees
        /// the native block even when copying throws.
        /// </summary>
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            var argv = IntPtr.Zero;
            try
            {
                var numArgs = 0;

                argv = _CommandLineToArgvW(cmdLine, out numArgs);

                // A zero pointer means the shell call failed. It is reported as a Win32Exception.
                if (argv == IntPtr.Zero)
                    throw new Win32Exception();
                var result = new string[numArgs];

                for (var i = 0; i < numArgs; i++)
                {
                    // Argument i's pointer sits at byte offset i times the pointer size. For
                    // example, on a 64-bit process argument 2 is read from byte 16.
                    var currArg = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    result[i] = Marshal.PtrToStringUni(currArg);
                }

                return result;
            }
            finally
            {
                _LocalFree(argv);
            }
        }

        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
    }
}
