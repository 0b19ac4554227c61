/*
 * Declares kernel32 P/Invoke entries that end a process, allocate and lock global memory, get a
 * module handle, and read or write INI-style profile strings.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Common.Native
{
    internal static class Kernel32
    {
        /// <summary>
        /// With SetLastError set, the failure code can be read with Marshal.GetLastWin32Error after
        /// a false or zero result.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "TerminateProcess", SetLastError = true)]
        public static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        [DllImport("kernel32.dll", EntryPoint = "GlobalAlloc", SetLastError = true)]
        public static extern IntPtr GlobalAlloc(uint uFlags, nuint dwBytes);

        /// <summary>
        /// GlobalAlloc returns a handle, and GlobalLock turns it into a usable pointer; each lock
        /// is paired with a GlobalUnlock.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GlobalLock", SetLastError = true)]
        public static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll", EntryPoint = "GlobalUnlock", SetLastError = true)]
        public static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// Fills retVal with at most size characters, including the terminator, so retVal's
        /// capacity must be at least size.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(
              string section, string key, string defaultValue, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        public static extern long WritePrivateProfileString(
            string section, string key, string value, string filePath);
    }
}
