using System;
using System.Windows.Media.Imaging;
using H.NotifyIcon.Core;

namespace EventLogConsolidator
{
    /// <summary>
    /// The tray icon that MainWindow places; it comes from the H.NotifyIcon.Wpf package.
    /// </summary>
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
    }

    /// <summary>
    /// Switches the tray icon between its normal and alert images and shows its balloons.
    /// </summary>
    public static class AlertNotificationHelper
    {
        private const string NormalIcon = "pack://application:,,,/EventLogConsolidator;component/Images/tray_normal.ico";
        private const string AlertIcon = "pack://application:,,,/EventLogConsolidator;component/Images/tray_alert.ico";

        private static TaskbarIcon _icon;

        /// <summary>
        /// True from an alert balloon until the icon is restored.
        /// </summary>
        public static bool AlertBalloonShown { get; private set; }

        public static void SetIcon(TaskbarIcon icon)
        {
            _icon = icon;
            _icon.Visibility = System.Windows.Visibility.Visible;
            RestoreDefaultIcon();
            if (!_icon.IsCreated)
            {
                _icon.ForceCreate(false);
            }
        }

        public static void AlertNotifyIcon()
        {
            SetImage(AlertIcon);
        }

        public static void RestoreDefaultIcon()
        {
            AlertBalloonShown = false;
            SetImage(NormalIcon);
        }

        public static void ShowAlertBalloon(string title, string message)
        {
            if (_icon != null)
            {
                AlertBalloonShown = true;
                _icon.ShowNotification(title, message, NotificationIcon.Warning);
            }
        }

        public static void ShowStandardBalloon(string title, string message, BalloonIcon icon)
        {
            if (_icon != null)
            {
                AlertBalloonShown = false;
                _icon.ShowNotification(title, message, (NotificationIcon)Enum.Parse(typeof(NotificationIcon), icon.ToString()));
            }
        }

        private static void SetImage(string uri)
        {
            if (_icon != null)
            {
                _icon.IconSource = new BitmapImage(new Uri(uri));
            }
        }
    }
}
