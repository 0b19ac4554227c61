/*
 * Declares the Shcore call that reads a monitor's DPI, and the enum that picks which DPI measure
 * it returns.
 */
using System.Runtime.InteropServices;

namespace Common.Native
{
    internal static class Shcore
    {
        public enum MonitorDpiType
        {
            EffectiveDpi = 0,
            AngularDpi = 1,
            RawDpi = 2,
            Default = EffectiveDpi
        }

        /// <summary>
        /// A zero HRESULT means dpiX and dpiY were filled.
        /// </summary>
        [DllImport("Shcore.dll")]
        public static extern int GetDpiForMonitor(nint hMonitor, MonitorDpiType dpiType, out uint dpiX, out uint dpiY);
    }
}
