using System;
using System.Runtime.InteropServices;

namespace EventLogConsolidator
{
    internal static class NativeMethods
    {
        /// <summary>
        /// Window styles fit in 32 bits, so the 32-bit entry points serve both platforms.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowLong", SetLastError = true)]
        internal static extern int GetWindowLongPtr(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        internal static extern int SetWindowLongPtr(IntPtr hWnd, int nIndex, int dwNewLong);
    }
}
