/*
 * A WPF list control that shows one of three lists (servers, filters or alerts), picked by
 * ListType when the template is applied, and binds the shared _items collection to it. User
 * actions become ControlRequest callbacks raised through ActionRequest. Filters are added and
 * edited through a modal CustomFilterWindow, and the control changes Items itself before raising
 * the request. Server and alert actions only pass on the selected item or items. CanAddItems
 * follows MaxCollectionCount as the collection changes. DefaultToBackgroundConverter maps a bool
 * to a row background brush.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using static DataLayer.Logging;
using Brushes = System.Windows.Media.Brushes;

namespace EventLogConsolidator.Controls
{
    public partial class EditableListBox
    {
        #region	Data

        private static readonly string _logContext = "EditableListBox";

        /// <summary>
        /// Grows on each add-filter click: with _maxCount 0 and 3 items it becomes 4, and with 3
        /// items still present the next click makes it 5.
        /// </summary>
        private int _maxCount;

        /// <summary>
        /// The visible list chosen in OnApplyTemplate; it is null until then, and several handlers
        /// below dereference it without a null check.
        /// </summary>
        private SortableListView _listBox;

        /// <summary>
        /// Assigned just before a filter dialog opens and reset to null after it closes.
        /// </summary>
        private CustomFilterWindow _filterDialog;

        /// <summary>
        /// The default instance has no CollectionChanged handler attached, so CanAddItems updates
        /// begin only after a collection is assigned through the Items setter.
        /// </summary>
        private ObservableCollection<object> _items = new ObservableCollection<object>();

        public static readonly DependencyProperty CanAddItemsProperty = DependencyProperty.Register("CanAddItems", typeof(bool), typeof(EditableListBox), new UIPropertyMetadata(true));

        private const string LearnMore = "learn_more"; 


        #endregion

        #region	Properties

        /// <summary>
        /// Assigning null is ignored and the previous collection stays. A new collection gets the
        /// count handler, but ItemsSource is rebound only in OnApplyTemplate.
        /// </summary>
        public ObservableCollection<Object> Items
        {
            get { return _items; }
            set
            {
                if (value != null)
                {
                    _items = value;
                    _items.CollectionChanged += ItemsCollectionChanged;
                }
            }

        }

        /// <summary>
        /// Backed by CanAddItemsProperty so XAML can bind to it; its default is true until
        /// ItemsCollectionChanged sets it.
        /// </summary>
        public bool CanAddItems
        {
            get { return (bool)GetValue(CanAddItemsProperty); }
            set { SetValue(CanAddItemsProperty, value); }
        }

        /// <summary>
        /// Returns null when the learn_more entry has an empty or null URL, so the link text is
        /// only offered when there is somewhere to go.
        /// </summary>
        public string LearnMoreText
        {
            get
            {
                if (string.IsNullOrEmpty(WebBug.ActionItems[LearnMore].Url))
                {
                    return null;
                }

                return WebBug.ActionItems[LearnMore].Title;
            }
        }

        /// <summary>
        /// Receives the request kind and its payload: a server item, a CustomFilter, a
        /// List&lt;IEventLog&gt;, or null for AddServer.
        /// </summary>
        public Action<ControlRequest,object> ActionRequest { get; set; }

        /// <summary>
        /// Zero or a negative value turns the count limit off.
        /// </summary>
        public int MaxCollectionCount { get; set; }

        private EtitableListboxType _listType;
        /// <summary>
        /// Read only in OnApplyTemplate, so a change after the template is applied does not switch
        /// the visible list.
        /// </summary>
        public EtitableListboxType ListType 
        {
            get
            {
                return _listType;
            }
            set
            {
                _listType = value;
            }
            
        }

        #endregion

        #region	Constructor

        public EditableListBox()
        {
            InitializeComponent();
        }

        #endregion

        #region	Methods

        /// <summary>
        /// Does nothing unless a filter dialog is currently open.
        /// </summary>
        public void SetSourcesAndTypes(List<string> logtypes, List<string> sources)
        {
            if (_filterDialog!=null)
            {
                _filterDialog.SetLogTypesAndSources(logtypes, sources);
            }
        }

        /// <summary>
        /// Exactly one header and list pair is made visible and becomes _listBox. Double-click
        /// opens the editor in the filter and server modes; the alert mode has no double-click
        /// action. Any ListType other than Alert or Filter falls to the server layout.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            switch (ListType)
            {
                case EtitableListboxType.Alert:
                    ServersHeaders.Visibility = Visibility.Hidden;
                    lstServersList.Visibility = Visibility.Hidden;
                    FilterHeaders.Visibility = Visibility.Hidden;
                    lstFiltersList.Visibility = Visibility.Hidden;
                    AlertHeaders.Visibility = Visibility.Visible;
                    lstAlertsList.Visibility = Visibility.Visible;
                    _listBox = lstAlertsList;
                    break;
                case EtitableListboxType.Filter:
                    ServersHeaders.Visibility = Visibility.Hidden;
                    lstServersList.Visibility = Visibility.Hidden;
                    AlertHeaders.Visibility = Visibility.Hidden;
                    lstAlertsList.Visibility = Visibility.Hidden;
                    FilterHeaders.Visibility = Visibility.Visible;
                    lstFiltersList.Visibility = Visibility.Visible;
                    _listBox = lstFiltersList;
                    _listBox.MouseDoubleClick += BtnEditFilterClick;

                    break;
                default:
                    AlertHeaders.Visibility = Visibility.Hidden;
                    lstAlertsList.Visibility = Visibility.Hidden;
                    FilterHeaders.Visibility = Visibility.Hidden;
                    lstFiltersList.Visibility = Visibility.Hidden;
                    ServersHeaders.Visibility = Visibility.Visible;
                    lstServersList.Visibility = Visibility.Visible;
                    _listBox = lstServersList;
                    _listBox.MouseDoubleClick += BtnEditServerClick;
                    break;
            }
            _listBox.ItemsSource = _items;
        }

        protected override Size ArrangeOverride(Size arrangeBounds)
        {
            var gridView = _listBox.View as GridView;
            if (gridView != null)
            {
                // The cast applies to the whole difference, then integer division follows: width
                // 600, 3 columns and scroll width 17 give (int)580 / 3 = 193. Subtracting the
                // column count leaves one pixel per column.
                int width = (int)(arrangeBounds.Width - gridView.Columns.Count - SystemParameters.ScrollWidth) / gridView.Columns.Count;
                foreach (var c in gridView.Columns)
                {
                    c.Width = width;
                }
            }
            return base.ArrangeOverride(arrangeBounds);
        }

        private void ItemsCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // With a limit of 5, reaching 5 items sets CanAddItems to false, and removing one sets
            // it back to true.
            if (MaxCollectionCount > 0)
            {
                CanAddItems = _items.Count < MaxCollectionCount;
            }
        }

        #region	Details

        private void MenuAddServerClick(object sender, RoutedEventArgs e)
        {
            OnActionRequest(ControlRequest.AddServer, null);
        }

        private void BtnEditServerClick(object sender, RoutedEventArgs e)
        {
            // The selection must also still be in _items, so a stale selection raises no request.
            if (_listBox.SelectedItem != null && _items.Contains(_listBox.SelectedItem))
            {
                OnActionRequest(ControlRequest.EditServer, _listBox.SelectedItem);
            }
        }

        private void BtnRemoveServerClick(object sender, RoutedEventArgs e)
        {
            if (_listBox.SelectedItem != null && _items.Contains(_listBox.SelectedItem))
            {
                // Only ServerInfromationWrapper items get the confirmation; any other selected
                // object is ignored.
                var serv = _listBox.SelectedItem as ServerInfromationWrapper;
                if (serv != null)
                {
                    // The containing window owns the message box, so it stays modal to that
                    // window.
                    var window = this.GetVisualParent<Window>();
                    if (MessageBox.Show(window,
                                        string.Format("Are you sure you want to delete {0} server?", serv.ServerName),
                                        "Delete confirmation",
                                        MessageBoxButton.YesNo,
                                        MessageBoxImage.Question
                                        ) == MessageBoxResult.Yes)
                    {
                        OnActionRequest(ControlRequest.DeleteServer, _listBox.SelectedItem);
                    }
                }
            }
        }

        private void BtnAddServerClick(object sender, RoutedEventArgs e)
        {
            // The three menu buttons open their context menu from resources, placed directly below
            // the button; a missing resource key leaves the click without effect.
            var contextMenu = FindResource("mnAddServerKey") as ContextMenu;
            if (contextMenu != null)
            {
                contextMenu.PlacementTarget = btnAddServer;
                contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                contextMenu.IsOpen = true;
            }
        }

        private void BtnAlertingClick(object sender, RoutedEventArgs e)
        {
            var contextMenu = FindResource("mnAlertingKey") as ContextMenu;
            if (contextMenu != null)
            {
                contextMenu.PlacementTarget = btnAlerting;
                contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                contextMenu.IsOpen = true;
            }
        }

        private void BtnSilencingClick(object sender, RoutedEventArgs e)
        {
            var contextMenu = FindResource("mnSilencingKey") as ContextMenu;
            if (contextMenu != null)
            {
                contextMenu.PlacementTarget = btnSilencing;
                contextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                contextMenu.IsOpen = true;
            }
        }

        private void ImageMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from being processed by handlers further up the
            // visual tree.
            e.Handled = true;
            var item = e.OriginalSource.GetVisualParent<ListViewItem>();
            var logDescr = item.Content as AlertDescriptor;
            if (logDescr != null)
            {
                // Toggles the current state: an alerting descriptor asks for AlertOff, any other
                // asks for AlertOn, wrapped in a one-item list.
                OnActionRequest(logDescr.Alert ? ControlRequest.AlertOff : ControlRequest.AlertOn, new List<IEventLog> { logDescr });
            }
        }

        private void SilenceImageMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            var item = e.OriginalSource.GetVisualParent<ListViewItem>();
            var logDescr = item.Content as AlertDescriptor;
            if (logDescr != null)
            {
                // Same toggle as the alert image, driven by Silenced instead of Alert.
                OnActionRequest(logDescr.Silenced ? ControlRequest.SilenceOff : ControlRequest.SilenceOn, new List<IEventLog> { logDescr });
            }
        }

        private void AlertOnMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (_listBox != null && _listBox.SelectedIndex>-1)
            {
                // Only selected descriptors whose Alert is false are sent, so the list holds just
                // the ones that would change; it can be empty and is still sent.
                var alerts = lstAlertsList.SelectedItems.ToIndexedDictionary<AlertDescriptor>().Values.Where(w => !w.Alert).Select(el=> el as IEventLog).ToList();

                OnActionRequest(ControlRequest.AlertOn, alerts);
            }
        }

        

        private void AlertOffMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (_listBox != null && _listBox.SelectedIndex > -1)
            {
                // The reverse of AlertOn: only selected descriptors that are alerting go into the
                // request.
                var alerts = _listBox.SelectedItems.ToIndexedDictionary<AlertDescriptor>().Values.Where(w => w.Alert).Select(el => el as IEventLog).ToList();
                OnActionRequest(ControlRequest.AlertOff, alerts);
            }
        }

        private void SilenceOffMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (_listBox != null && _listBox.SelectedIndex > -1)
            {
                // Only selected descriptors that are currently silenced are passed on.
                var alerts = lstAlertsList.SelectedItems.ToIndexedDictionary<AlertDescriptor>().Values.Where(w => w.Silenced).Select(el => el as IEventLog).ToList();
                OnActionRequest(ControlRequest.SilenceOff, alerts);
            }
        }

        private void SilenceOnMenuItemClick(object sender, RoutedEventArgs e)
        {
            if (_listBox != null && _listBox.SelectedIndex > -1)
            {
                // Only selected descriptors that are not yet silenced are passed on.
                var alerts = _listBox.SelectedItems.ToIndexedDictionary<AlertDescriptor>().Values.Where(w => !w.Silenced).Select(el => el as IEventLog).ToList();
                OnActionRequest(ControlRequest.SilenceOn, alerts);
            }
        }

        private void BtnAddFilterClick(object sender, RoutedEventArgs e)
        {
           _maxCount = Math.Max(_maxCount, Items.Count) + 1;
           var pw = this.GetVisualParent<Window>();
            // Passes existing filter names, null as the filter to edit (meaning a new one), and
            // the distinct log types and sources from the controller.
            _filterDialog = new CustomFilterWindow(pw, Items.Select(item => (item as CustomFilter).Name).ToList(), null,ConsolidationProcessController.Instance.GetDifferentLogTypes(), ConsolidationProcessController.Instance.GetDifferentSources());
            bool? ok = _filterDialog.ShowDialog();
            // ShowDialog returns a nullable bool; only true counts, and a cancelled or closed
            // dialog adds nothing.
            if (ok.HasValue && ok.Value)
            {
                var filter = _filterDialog.Filter;
                // The filter is added locally before the request is raised, so listeners already
                // see it in Items, and the add also refreshes CanAddItems.
                this.Items.Add(filter);

                OnActionRequest(ControlRequest.AddFilter, _filterDialog.Filter);
            }
            // SetSourcesAndTypes forwards data only while a dialog is referenced here, meaning
            // between its creation and the close of ShowDialog.
            _filterDialog = null;
        }

        private void BtnRemoveFilterClick(object sender, RoutedEventArgs e)
        {
            // Removal asks for confirmation, then removes the filter from Items before raising
            // DeleteFilter with it.
            if (_listBox.SelectedIndex > -1)
            {
                var filter = _listBox.SelectedItem as CustomFilter;
                if (filter != null)
                {
                    var window = this.GetVisualParent<Window>();
                    if (MessageBox.Show(window,
                                        string.Format("Are you sure you want to delete {0} filter?",filter.Name),
                                        "Delete confirmation",
                                        MessageBoxButton.YesNo,
                                        MessageBoxImage.Question
                                        ) == MessageBoxResult.Yes)
                    {
                        this.Items.Remove(filter);
                        OnActionRequest(ControlRequest.DeleteFilter, filter);
                    }
                    
                }
            }
        }

        private void BtnEditFilterClick(object sender, RoutedEventArgs e)
        {
            // In filter mode _listBox is lstFiltersList, so the index check and SelectedItem refer
            // to the same list.
            if (lstFiltersList.SelectedIndex > -1)
            {
                var filter = _listBox.SelectedItem as CustomFilter;
                if (filter != null)
                {
                    var pw = this.GetVisualParent<Window>();
                    // Unlike adding, the filter being edited is passed in so the dialog starts
                    // from its values.
                    _filterDialog = new CustomFilterWindow(pw, Items.Select(item => (item as CustomFilter).Name).ToList(), filter, 
                        ConsolidationProcessController.Instance.GetDifferentLogTypes(), ConsolidationProcessController.Instance.GetDifferentSources());
                    bool? ok = _filterDialog.ShowDialog();
                    if (ok.HasValue && ok.Value)
                    {
                        // Replacing at the same index keeps the filter's position, and reselecting
                        // it keeps the edited row highlighted. If the original is no longer in
                        // Items, the collection is left unchanged.
                        int index = this.Items.IndexOf(filter);
                        if (index > -1)
                        {
                            this.Items.RemoveAt(index);
                            this.Items.Insert(index, _filterDialog.Filter);
                            lstFiltersList.SelectedIndex = index;
                        }
                        // Raised only for an accepted edit. Its payload is the edited filter.
                        OnActionRequest(ControlRequest.EditFilter, _filterDialog.Filter);
                    }
                    _filterDialog = null;
                }
            }
        }

        #endregion

        #endregion

        /// <summary>
        /// With no subscriber every request is silently dropped.
        /// </summary>
        private void OnActionRequest(ControlRequest controlRequest, Object data)
        {
            if (ActionRequest != null)
            {
                ActionRequest.Invoke(controlRequest, data);
            }
        }

        private void MenuItemLearnMoreClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Opens the learn_more URL with the shell's default handler; any exception is
                // logged and swallowed, so the menu click never fails outward.
                System.Diagnostics.Process.Start(WebBug.ActionItems[LearnMore].Url);
            }
            catch (Exception exc)
            {
                Log.Error(exc.Message, exc);
            }
        }
    }

    /// <summary>
    /// Converts a bool to a row background: false gives white, true a translucent tint with alpha
    /// 50 of 255.
    /// </summary>
    public class DefaultToBackgroundConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-bool value throws InvalidCastException and a null throws
            // NullReferenceException when unboxed.
            bool def = (bool)value;
            
            if (!def)
            {
                return Brushes.White;
            }

            return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(50, 255, 221, 0));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Returns false for any input, so a two-way binding always writes false back.
            return false;
        }
    }
}
