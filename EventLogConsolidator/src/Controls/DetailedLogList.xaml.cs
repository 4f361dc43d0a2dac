/*
 * Shows log entries in a list view. When one is selected, its details are built on a background
 * thread and shown in a details container under a loading-spinner adorner. The bound collection
 * can be swapped, and a Reset of that collection scrolls back to the top. Clicks on row images
 * raise DataClicked with the requested action and the single entry; the subscriber decides what
 * changes. Column widths are split evenly on each arrange pass.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using static DataLayer.Logging;

namespace EventLogConsolidator.Controls
{
    /// <summary>
    /// Interaction logic for DetailedLogList.xaml
    /// </summary>
    public partial class DetailedLogList
    {
        private LoadingAdorner _loadingAdorner;
        private LoadingAdorner _detailsLoadingAdorner;

        /// <summary>
        /// Passes the sender, the requested action and the entries it applies to; every raise in
        /// this control passes one entry.
        /// </summary>
        public event Action<object, DataClickedTypes, List<IEventLog>> DataClicked;

        private ObservableCollection<LogEntryWrapper> _items = new ObservableCollection<LogEntryWrapper>();

        public DetailedLogList()
        {
            InitializeComponent();
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                // NaN width and height let the control size to its container at run time, while
                // designer sizes stay in effect only at design time.
                this.Width = double.NaN;
                this.Height = double.NaN;
            }
        }

        public ObservableCollection<LogEntryWrapper> Items
        {
            get { return _items; }
            set
            {
                // A null value is ignored and the previous collection stays bound. The handler
                // moves from the old collection to the new one, so only the bound collection
                // triggers scroll resets.
                if (value != null)
                {
                    _items.CollectionChanged -= _items_CollectionChanged;
                    _items = value;
                    _items.CollectionChanged += _items_CollectionChanged;
                    lstLogEntries.ItemsSource = _items;
                }
            }
        }

        void _items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only Reset scrolls; adds and removes keep the current scroll position.
            if (e.Action == NotifyCollectionChangedAction.Reset)
            {
                try
                {
                    // Expects the list's first visual child to be a Decorator wrapping the
                    // ScrollViewer; if it is not, the null dereference lands in the catch and is
                    // logged.
                    var decorator = VisualTreeHelper.GetChild(lstLogEntries, 0) as Decorator;
                    var scrollViewer = decorator.Child as ScrollViewer;
                    if(scrollViewer != null)
                    {
                        scrollViewer.ScrollToTop();
                    }
                }
                catch (Exception ex)
                {
                    Log.Debug("Can not reset list scrolling", ex);
                }
            }
        }

        public void SetDataState(DataState dataState)
        {
        }

        /// <summary>
        /// Setting each width to its actual width and then to NaN makes the column recompute its
        /// automatic width from the current content; setting NaN on a column already at NaN would
        /// not remeasure it.
        /// </summary>
        public static void AutoFit(ListView list)
        {
            GridView view = list.View as GridView;
            if (view != null)
            {
                foreach (GridViewColumn column in view.Columns)
                {
                    column.Width = column.ActualWidth;
                }
                foreach (GridViewColumn column in view.Columns)
                {
                    column.Width = Double.NaN;
                }
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Binds again after the template is applied, so the list shows _items even when Items
            // was never assigned.
            lstLogEntries.ItemsSource = _items;
            lstLogEntries.IsEnabled = true;
        }

        /// <summary>
        /// Creates the list-wide loading adorner once, hidden. It needs an adorner layer above this
        /// control, because Add is called on the layer that is found.
        /// </summary>
        private void CreateAdorner()
        {
            if(_loadingAdorner == null)
            {
                var progress = new TaskProgressControl
                {
                    Status = TaskProcessStatus.Running,
                    TaskDescription = "Loading...",
                    FontSize = 14
                };
                _loadingAdorner = new LoadingAdorner(this, progress);
                _loadingAdorner.Visibility = Visibility.Collapsed;
                var layer = AdornerLayer.GetAdornerLayer(this);
                layer.Add(_loadingAdorner);
            }
        }

        private void LstLogEntriesSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection or a non-wrapper item collapses the details pane instead of
            // loading details.
            if (lstLogEntries.SelectedIndex >= 0 && lstLogEntries.SelectedItem is LogEntryWrapper)
            {
                // The details adorner is created on the first selection and reused after that.
                if (_detailsLoadingAdorner == null)
                {
                    var progress = new TaskProgressControl
                    {
                        Status = TaskProcessStatus.Running,
                        TaskDescription = "Loading...",
                        FontSize = 14
                    };
                    _detailsLoadingAdorner = new LoadingAdorner(ctrlDetailContainer, progress);
                    var layer = AdornerLayer.GetAdornerLayer(ctrlDetailContainer);
                    layer.Add(_detailsLoadingAdorner);
                    _detailsLoadingAdorner.Visibility = Visibility.Collapsed;
                }
                
                var item = (LogEntryWrapper)lstLogEntries.SelectedItem;
                // The selected item is captured before the thread starts, so later selection
                // changes do not change what this thread builds. IsBackground lets the process
                // exit while the thread is still running.
                var thread = new Thread(() => GetDetailedItem(_detailsLoadingAdorner, ctrlDetailContainer, item))
                {IsBackground = true};
                // The spinner and pane become visible before the thread starts, and the spinner
                // stays until the thread's finally block hides it.
                _detailsLoadingAdorner.Visibility = Visibility.Visible;
                ctrlDetailContainer.Visibility = Visibility.Visible;
                thread.Start();
            }
            else
                ctrlDetailContainer.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Runs off the UI thread, so the result reaches the container and the adorner only through
        /// Dispatcher.BeginInvoke.
        /// </summary>
        private void GetDetailedItem(LoadingAdorner adorner, DetailsContainer container, LogEntryWrapper logitem)
        {
            try
            {
                if (logitem != null)
                {
                    var details = new DetailsItem
                                      {
                                          Message = logitem.Description,
                                          Category = logitem.Category,
                                          EventID = logitem.EventID,
                                          LogType = logitem.LogType,
                                          LoggedTime = logitem.LoggedTime,
                                          MachineName = logitem.MachineName,
                                          Source = logitem.Source,
                                          User = logitem.Username,
                                          Level = logitem.Level
                                      };

                    // Threads can finish out of order: only the selected item's details are shown.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (lstLogEntries.SelectedItem == logitem) container.ReviewItem = details;
                    }));
                }
            }
            catch (Exception e)
            {
                Log.Debug("Can not get details", e);
            }
            finally
            {
                // This runs in finally so the spinner is hidden even when logitem is null or
                // building the details fails; not while another selected item still loads.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // The spinner is also hidden when no wrapper item is selected, since no other
                    // load would hide it then.
                    if (lstLogEntries.SelectedItem == logitem || !(lstLogEntries.SelectedItem is LogEntryWrapper))
                        adorner.Visibility = Visibility.Collapsed;
                }));
            }
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // Walks up from the clicked image to its row; the row's content is the log entry.
            var item = CustomVisualHelper.GetVisualParent<ListViewItem>(e.OriginalSource);
            var logEntry = item.Content as LogEntryWrapper;
            if(logEntry != null && Items != null)
            {
                // The action is the opposite of the entry's current Alert flag, so an alerted
                // entry produces UnAlert.
                var value = !logEntry.Alert;
                OnDataClicked(value ? DataClickedTypes.Alert : DataClickedTypes.UnAlert, new List<IEventLog> {logEntry});                
            }
        }

        private void SilenceImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var item = CustomVisualHelper.GetVisualParent<ListViewItem>(e.OriginalSource);
            var logEntry = item.Content as LogEntryWrapper;
            if (logEntry != null)
            {
                var window = CustomVisualHelper.GetVisualParent<Window>(this);

                var messageWindow = new DismissMessageWindow(window, logEntry.EventID, logEntry.Source);
                // Only an accepted dialog raises the silence toggle; cancelling leaves the entry
                // as it is.
                bool dismiss = (bool) messageWindow.ShowDialog();
                if (dismiss)
                {
                    var value = !logEntry.Silenced;
                    OnDataClicked(value ? DataClickedTypes.Silent : DataClickedTypes.UnSilent,
                                  new List<IEventLog> { logEntry });
                }
            }
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            var view = lstLogEntries.View as GridView;
            if (view != null)
            {
                // Subtracts one unit per column and the scrollbar width, truncates to int, then
                // splits evenly. Example: 1000 wide, 5 columns, scroll width 17 gives (1000 - 5 -
                // 17) = 978, and 978 / 5 = 195 per column.
                var columnWidth = (int)(arrangeBounds.Width - view.Columns.Count - SystemParameters.ScrollWidth) / view.Columns.Count;
                foreach (var column in view.Columns)
                {
                    column.Width = columnWidth;
                }
            }
            return base.ArrangeOverride(arrangeBounds);
        }

        private void DismissImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var item = CustomVisualHelper.GetVisualParent<ListViewItem>(e.OriginalSource);
            var logEntry = item.Content as LogEntryWrapper;
            if (logEntry != null)
            {
                // Dismiss is not a toggle, so the entry's current state is not read.
                OnDataClicked(DataClickedTypes.Dissmiss, new List<IEventLog> { logEntry });                
            }
        }

        private void OnDataClicked(DataClickedTypes type, List<IEventLog> list)
        {
            // Raised only when there is a subscriber.
            if(DataClicked != null)
                DataClicked(this, type, list);
        }
    }
}
