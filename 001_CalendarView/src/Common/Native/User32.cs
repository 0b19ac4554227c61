/*
 * Declares the Win32 SetForegroundWindow import from user32.dll, marshalling its BOOL result as
 * bool.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.Native
{
    internal static class User32
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);
    }
}
