/*
 * Asks the shell which screen edge the taskbar is on, and reports the primary screen's working
 * area. GetSystemTaskBarPosition must run before Edge means anything; until then Edge holds the
 * enum's default value 0, which is Left.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace EventLogConsolidator.Win32Interop
{
    /// <summary>
    /// The taskbar's screen edge and the work area beside it.
    /// </summary>
    public class AppBarInfo
    {
        private const int ABM_GETTASKBARPOS = 5;

        public enum ScreenEdge
        {
            Undefined = -1,
            Left = 0,
            Top = 1,
            Right = 2,
            Bottom = 3
        }

        public ScreenEdge Edge { get; private set; }

        public Rectangle WorkArea
        {
            get { return System.Windows.Forms.Screen.PrimaryScreen.WorkingArea; }
        }

        public void GetSystemTaskBarPosition()
        {
            var data = new APPBARDATA();
            // SHAppBarMessage requires cbSize to be set to the marshalled size of the structure.
            data.cbSize = Marshal.SizeOf(data);
            // A zero return means the call failed, so Edge becomes Undefined; otherwise uEdge
            // values 0 to 3 map directly onto the enum.
            Edge = SHAppBarMessage(ABM_GETTASKBARPOS, ref data) == IntPtr.Zero ? ScreenEdge.Undefined : (ScreenEdge)data.uEdge;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct APPBARDATA
        {
            public int cbSize;
            public IntPtr hWnd;
            public int uCallbackMessage;
            public int uEdge;
            public RECT rc;
            public IntPtr lParam;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int left, top, right, bottom;
        }

        [DllImport("shell32.dll")]
        private static extern IntPtr SHAppBarMessage(int dwMessage, ref APPBARDATA pData);
    }
}
