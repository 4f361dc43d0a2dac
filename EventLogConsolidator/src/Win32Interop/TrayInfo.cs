/*
 * Asks the taskbar which screen edge it occupies and reads the work area, then returns a corner
 * point beside the tray.
 */
using System.Drawing;

namespace EventLogConsolidator.Win32Interop
{
    public static class TrayInfo
    {
        /// <summary>
        /// Gets the position of the application tray.
        /// </summary>
        /// <returns>A Point representing top left location for the rectangle</returns>
        public static Point GetTrayLocation()
        {
            AppBarInfo abd = new AppBarInfo();
            abd.GetSystemTaskBarPosition();

            Rectangle working = abd.WorkArea;
            // If the edge is none of the four handled values, the point stays at (0,0).
            int x = 0, y = 0;

            if (abd.Edge == AppBarInfo.ScreenEdge.Left)
            {
                // For a left taskbar the point is the work area's bottom-left corner moved 2
                // pixels right. For example, a bottom taskbar with a 1920x1040 work area at the
                // origin gives (1920,1040).
                x = working.Left + 2;
                y = working.Bottom;
            }
            else if (abd.Edge == AppBarInfo.ScreenEdge.Bottom)
            {
                x = working.Right;
                y = working.Bottom;
            }
            else if (abd.Edge == AppBarInfo.ScreenEdge.Top)
            {
                x = working.Right;
                y = working.Top;
            }
            else if (abd.Edge == AppBarInfo.ScreenEdge.Right)
            {
                x = working.Right;
                y = working.Bottom;
            }

            return new Point { X = x, Y = y };
        }
    }
}
