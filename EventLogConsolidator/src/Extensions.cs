using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace EventLogConsolidator
{
    public static class WindowExtensions
    {
        /// <summary>
        /// The cursor's screen position in the window's device-independent units.
        /// </summary>
        public static Point GetMousePosition(this Window window)
        {
            var position = System.Windows.Forms.Cursor.Position;
            var source = PresentationSource.FromVisual(window);
            var point = new Point(position.X, position.Y);
            return source == null ? point : source.CompositionTarget.TransformFromDevice.Transform(point);
        }

        /// <summary>
        /// Moves a window position that lies within distance of a work area edge onto that edge.
        /// </summary>
        public static Point SnapToScreenEdge(this Window window, int distance, Point position)
        {
            Rect area = SystemParameters.WorkArea;
            if (Math.Abs(position.X - area.Left) <= distance)
            {
                position.X = area.Left;
            }
            else if (Math.Abs(position.X + window.ActualWidth - area.Right) <= distance)
            {
                position.X = area.Right - window.ActualWidth;
            }
            if (Math.Abs(position.Y - area.Top) <= distance)
            {
                position.Y = area.Top;
            }
            else if (Math.Abs(position.Y + window.ActualHeight - area.Bottom) <= distance)
            {
                position.Y = area.Bottom - window.ActualHeight;
            }
            return position;
        }

        public static double GetAvailableScreenHeight(this Window window)
        {
            return SystemParameters.WorkArea.Height;
        }

        public static DispatcherOperation BeginInvoke(this DispatcherObject target, Action action)
        {
            return target.Dispatcher.BeginInvoke(action);
        }
    }

    public static class CustomVisualHelper
    {
        /// <summary>
        /// The element itself or its nearest ancestor of type T, or null.
        /// </summary>
        public static T GetVisualParent<T>(this object child) where T : DependencyObject
        {
            var current = child as DependencyObject;
            while (current != null && !(current is T))
            {
                current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
            }
            return current as T;
        }
    }

    public static class ListExtensions
    {
        /// <summary>
        /// The items of type T keyed by their index in the list.
        /// </summary>
        public static Dictionary<int, T> ToIndexedDictionary<T>(this IList list)
        {
            var result = new Dictionary<int, T>();
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] is T)
                {
                    result.Add(i, (T)list[i]);
                }
            }
            return result;
        }
    }
}
