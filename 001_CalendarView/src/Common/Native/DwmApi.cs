/*
 * Declares the Desktop Window Manager call for setting a window attribute, plus two attribute ids
 * that concern peek.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.Native
{
    internal static class DwmApi
    {
        /// <summary>
        /// The value is passed by reference, and cbAttribute gives its size in bytes.
        /// </summary>
        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        public static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

        public const int DWMWA_DISALLOW_PEEK = 11;
        public const int DWMWA_EXCLUDED_FROM_PEEK = 12;
    }
}
