/*
 * Provides the window-control buttons for the main window. Clicks on close, minimize and help are
 * raised again as bubbling routed events from this control, so an ancestor window can handle them
 * with ordinary handlers in XAML or code. A ConfigClicked event is also declared with the same
 * pattern. HelpMinButtonVisibility is a dependency property that holds a Visibility value and
 * defaults to Visible.
 */
using System.Windows;
using System.Windows.Controls;

namespace EventLogConsolidator
{
    /// <summary>
    /// Interaction logic for MainWindowControls.xaml
    /// </summary>
    public partial class MainWindowControls : System.Windows.Controls.UserControl
    {
        #region Routed events

        /// <summary>
        /// Bubble routing means the event travels from this control up through its ancestors until
        /// a handler marks it handled.
        /// </summary>
        public static readonly RoutedEvent CloseClickedEvent = EventManager.RegisterRoutedEvent("CloseClicked",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindowControls));

        /// <summary>
        /// CLR wrapper that lets handlers subscribe with += or in XAML. It adds and removes them on
        /// the routed event itself.
        /// </summary>
        public event RoutedEventHandler CloseClicked
        {
            add { AddHandler(CloseClickedEvent, value); }
            remove { RemoveHandler(CloseClickedEvent, value); }
        }

        public static readonly RoutedEvent HelpClickedEvent = EventManager.RegisterRoutedEvent("HelpClicked",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindowControls));

        public event RoutedEventHandler HelpClicked
        {
            add { AddHandler(HelpClickedEvent, value); }
            remove { RemoveHandler(HelpClickedEvent, value); }
        }

        public static readonly RoutedEvent MinimizeClickedEvent = EventManager.RegisterRoutedEvent("MinimizeClicked",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindowControls));

        public event RoutedEventHandler MinimizeClicked
        {
            add { AddHandler(MinimizeClickedEvent, value); }
            remove { RemoveHandler(MinimizeClickedEvent, value); }
        }

        public static readonly RoutedEvent ConfigClickedEvent = EventManager.RegisterRoutedEvent("ConfigClicked",
            RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(MainWindowControls));

        public event RoutedEventHandler ConfigClicked
        {
            add { AddHandler(ConfigClickedEvent, value); }
            remove { RemoveHandler(ConfigClickedEvent, value); }
        }
        #endregion
        public MainWindowControls()
        {
            InitializeComponent();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // The button is passed as the source, so handlers see it in e.Source.
            RaiseEvent(new RoutedEventArgs(CloseClickedEvent, btnClose));
        }

        private void btnMinimize_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(MinimizeClickedEvent, btnMinimize));
        }

        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(HelpClickedEvent, btnHelp));
        }

        public Visibility HelpMinButtonVisibility
        {
            get { return (Visibility)GetValue(HelpMinButtonVisibilityProperty); }
            set { SetValue(HelpMinButtonVisibilityProperty, value); }
        }

        /// <summary>
        /// Defaults to Visible when never set.
        /// </summary>
        public static readonly DependencyProperty HelpMinButtonVisibilityProperty =
            DependencyProperty.Register("HelpMinButtonVisibility",
            typeof(Visibility), typeof(MainWindowControls),
            new UIPropertyMetadata(Visibility.Visible));
    }
}
