/*
 * Declares a flag-only descriptor for tab items and helpers that raise, add and remove routed
 * events on any DependencyObject. UIElement and ContentElement each define these methods
 * separately, with no shared base that declares them. Each helper therefore tries UIElement first,
 * then ContentElement, and does nothing for any other object.
 */
using System;
using System.Windows;

namespace EventLogConsolidator
{
    public class TabItemDescriptor
    {
        public bool IsDynamic { get; set; }
    }

    internal static class RoutedEventHelper
    {
        /// <summary>
        /// A target that is neither kind, such as a plain DependencyObject, is skipped silently, so
        /// raising the event on it has no effect.
        /// </summary>
        internal static void RaiseEvent(DependencyObject target, RoutedEventArgs args)
        {
            System.Windows.UIElement uiElement = target as System.Windows.UIElement;
            if (uiElement != null)
            {
                uiElement.RaiseEvent(args);
            }
            else
            {
                System.Windows.ContentElement contentElement = target as System.Windows.ContentElement;
                if (contentElement != null)
                {
                    contentElement.RaiseEvent(args);
                }
            }
        }

        /// <summary>
        /// The handler must match the routed event's delegate type. RemoveHandler must receive the
        /// same delegate instance that was added, or nothing is detached.
        /// </summary>
        internal static void AddHandler(DependencyObject element, RoutedEvent routedEvent, Delegate handler)
        {
            System.Windows.UIElement uiElement = element as System.Windows.UIElement;
            if (uiElement != null)
            {
                uiElement.AddHandler(routedEvent, handler);
            }
            else
            {
                System.Windows.ContentElement contentElement = element as System.Windows.ContentElement;
                if (contentElement != null)
                {
                    contentElement.AddHandler(routedEvent, handler);
                }
            }
        }

        internal static void RemoveHandler(DependencyObject element, RoutedEvent routedEvent, Delegate handler)
        {
            System.Windows.UIElement uiElement = element as System.Windows.UIElement;
            if (uiElement != null)
            {
                uiElement.RemoveHandler(routedEvent, handler);
            }
            else
            {
                System.Windows.ContentElement contentElement = element as System.Windows.ContentElement;
                if (contentElement != null)
                {
                    contentElement.RemoveHandler(routedEvent, handler);
                }
            }
        }
    }
}
