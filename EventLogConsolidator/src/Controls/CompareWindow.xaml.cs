/*
 * Shows two servers' event log entries side by side for a chosen time range and marks the entries
 * that have a counterpart on the other server. The caller supplies servers, filters and a request
 * callback through ShowDialog. On Loaded the window fills its pickers and combo boxes and calls
 * RequestEvents, whose background thread runs OnUpdateRequest to pass the range and a fresh Guid
 * to that callback. Answers come back through UpdateEvents, which drops any batch whose Guid is
 * not the current one; CompareData then starts a thread running DisplayComparingItems, which
 * builds two row-aligned lists that DisplayItemsOnUI loads on the UI thread. _cancelLock guards
 * the cancel flag, the in-progress flag, the request Guid and the received flag that these threads
 * share.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using DataLayer.Data;
using DataLayer.Helpers;
using static DataLayer.Logging;
using WinForms= System.Windows.Forms;
using System.Globalization;

namespace EventLogConsolidator.Controls
{
    /// <summary>
    /// Interaction logic for CompareWindow.xaml
    /// </summary>
    public partial class CompareWindow : Window 
    {
        #region Private members

        /// <summary>
        /// Filled by ShowDialog. Loaded builds the ID-to-name combo items from it, and
        /// GetDetailedItem looks up credentials in it.
        /// </summary>
        private readonly List<ServerInfromationWrapper> _servers = new List<ServerInfromationWrapper>();
        /// <summary>
        /// Filled by ShowDialog and bound to cbCompareFilters in Loaded; the first entry becomes
        /// the initial _selectedFilter.
        /// </summary>
        private readonly List<CustomFilter> _filters = new List<CustomFilter>();
        /// <summary>
        /// Latest batch accepted by UpdateEvents. It is cleared and refilled for each batch, and
        /// this same list object is handed to CompareData and then to the worker thread.
        /// </summary>
        private readonly List<ILogEntryDescriptor> _nativeEvents = new List<ILogEntryDescriptor>();
        /// <summary>
        /// True from a left press captured on the title until mouse-up; WindowHeaderMouseMove does
        /// nothing while it is false.
        /// </summary>
        private bool _movingWindow;
        /// <summary>
        /// Cursor position inside the window at press time, subtracted from later cursor positions
        /// so the window keeps the point where it was grabbed.
        /// </summary>
        private Point _movingOffset;
        /// <summary>
        /// Callback from ShowDialog that OnUpdateRequest calls with the range and the request Guid;
        /// while it is null no request is sent.
        /// </summary>
        private Action<DateTime, DateTime, Guid> _updateRequest;
        /// <summary>
        /// Range last accepted by CheckTimeAndRequestEvents. The pickers revert to these values on
        /// a rejected choice, and Refresh requests this range.
        /// </summary>
        private DateTime _startDate;
        private DateTime _endDate;
        /// <summary>
        /// Bound as lstLeftEntries.ItemsSource in Loaded. DisplayItemsOnUI replaces its contents,
        /// never the collection itself, so the binding stays valid.
        /// </summary>
        private readonly ObservableCollection<object> _leftEventsSource = new ObservableCollection<object>();
        private readonly ObservableCollection<object> _rightEventsSource = new ObservableCollection<object>();
        /// <summary>
        /// Keys of the servers picked in the combo boxes, set in Loaded and ServerSelectionChanged
        /// and captured by CompareData when a comparison starts.
        /// </summary>
        private string _leftServerId = string.Empty;
        private string _rightServerId = string.Empty;
        /// <summary>
        /// Overlay on mainControlContainer, shown while a request or comparison runs.
        /// </summary>
        private LoadingAdorner _loadingAdorner;
        private CustomFilter _selectedFilter;
        /// <summary>
        /// Guards _canceled, _comparingInProgress, _currentRequestIdentifier and _eventsReceived,
        /// which the UI thread and worker threads read and write.
        /// </summary>
        private readonly object _cancelLock = new object();
        private bool _canceled;
        /// <summary>
        /// Guid of the request whose answer UpdateEvents will accept. It stays Guid.Empty until the
        /// first request, so no batch is accepted before then.
        /// </summary>
        private Guid _currentRequestIdentifier= Guid.Empty;
        private bool _comparingInProgress;
        private LoadingAdorner _leftLoadingAdorner;
        private LoadingAdorner _rightLoadingAdorner;
        /// <summary>
        /// Set while a picker's drop-down calendar is open; TimeTextChanged checks it on OS major
        /// versions below 6.
        /// </summary>
        private bool _isCalendarOpen;
        /// <summary>
        /// Whether UpdateEvents accepted a batch for the current request; BtnCloseClick uses it to
        /// decide whether it must restore the controls itself.
        /// </summary>
        private bool _eventsReceived;
        
        #endregion

        #region Public properties

        /// <summary>
        /// Defaults to true. When set, AreItemsEqual requires equal EntryType and GroupEvents adds
        /// EntryType as a sort key; CompareData reads it on the UI thread.
        /// </summary>
        public static readonly DependencyProperty CheckLevelProperty = DependencyProperty.Register("CheckLevel", typeof(bool), typeof(CompareWindow), new UIPropertyMetadata(true));

        /// <summary>
        /// Lower bound that the changed picker's value may take in CheckTimeAndRequestEvents.
        /// </summary>
        public DateTime MinAvailableDate
        {
            get; set;
        }

        /// <summary>
        /// Upper bound for picker values and the end of the initial range; Loaded replaces
        /// DateTime.MaxValue with the current time.
        /// </summary>
        public DateTime MaxPolledDate
        {
            get; set;
        }
        /// <summary>
        /// Returns flag indicates whether the current request was canceled or not
        /// </summary>
        public bool Cancel
        {
            get 
            {
                // Read under the lock because worker threads poll this flag while the UI thread
                // sets it.
                bool result;
                lock (this._cancelLock)
                {
                    result = this._canceled;
                }
                return result;
            }
            set
            {
                lock (this._cancelLock)
                { 
                    this._canceled = value;
                    if (this._canceled)
                    {
                        // A new Guid on cancel makes UpdateEvents discard the answer to the
                        // request that was running, because that answer's identifier no longer
                        // matches.
                        this._currentRequestIdentifier = Guid.NewGuid();
                    }
                }
                Log.Debug("Comparing window request canceled");
            }
        }

        public bool ComparingInProgress
        {
            get
            {
                // True from UpdateUiBeforeLoad or OnUpdateRequest until DisplayNoData or
                // UpdateUiAfterLoad; BtnCloseClick uses it to choose between cancel and close.
                bool result;
                lock (this._cancelLock)
                {
                    result = this._comparingInProgress;
                }
                return result;
            }
            set
            {
                lock (this._cancelLock)
                {
                    this._comparingInProgress = value;
                }
            }
        }

        /// <summary>
        /// Gets or sets if type check should be performs
        /// </summary>
        public bool CheckLevel
        {
            get { return (bool)GetValue(CheckLevelProperty); }
            set { SetValue(CheckLevelProperty, value); }
        }

        /// <summary>
        /// Defaults to true. When set, AreItemsEqual requires equal EventLogName ignoring case and
        /// GroupEvents adds it as a sort key.
        /// </summary>
        public static readonly DependencyProperty CheckLogTypeProperty = DependencyProperty.Register("CheckLogType", typeof(bool), typeof(CompareWindow), new UIPropertyMetadata(true));
        /// <summary>
        /// Gets or sets if log type check should be performs
        /// </summary>
        public bool CheckLogType
        {
            get { return (bool)GetValue(CheckLogTypeProperty); }
            set { SetValue(CheckLogTypeProperty, value); }
        }

        /// <summary>
        /// Defaults to true. When set, AreItemsEqual requires equal InstanceId and GroupEvents adds
        /// it as a sort key.
        /// </summary>
        public static readonly DependencyProperty CheckIdProperty = DependencyProperty.Register("CheckId", typeof(bool), typeof(CompareWindow), new UIPropertyMetadata(true));
        /// <summary>
        /// Gets or sets if id check should be performs
        /// </summary>
        public bool CheckId
        {
            get { return (bool)GetValue(CheckIdProperty); }
            set { SetValue(CheckIdProperty, value); }
        }

        /// <summary>
        /// Defaults to true. When set, AreItemsEqual requires equal Source ignoring case and
        /// GroupEvents adds it as a sort key.
        /// </summary>
        public static readonly DependencyProperty CheckSourceProperty = DependencyProperty.Register("CheckSource", typeof(bool), typeof(CompareWindow), new UIPropertyMetadata(true));
        /// <summary>
        /// Gets or sets if events source check should be performs
        /// </summary>
        public bool CheckSource
        {
            get { return (bool)GetValue(CheckSourceProperty); }
            set { SetValue(CheckSourceProperty, value); }
        }
        #endregion

        public CompareWindow()
        {
            InitializeComponent();
        }

        #region Private methods

        #region Window

        private void WindowHeaderMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A drag starts only for the left button and only if capture succeeds, so move events
            // keep arriving after the cursor leaves the title.
            if(e.ChangedButton!= MouseButton.Left)
            {
                return;
            }
            if (!this.tbWindowTitle.CaptureMouse())
            {
                return;
            }

            _movingWindow = true;
            _movingOffset = e.GetPosition(this);
        }

        private void WindowHeaderMouseMove(object sender, MouseEventArgs e)
        {
            if (!_movingWindow)
            {
                return;
            }

            // Cursor position minus the grab offset gives the wanted top-left corner; e.g. a grab
            // at (30, 10) and a cursor at (500, 300) give (470, 290), which goes to
            // SnapToScreenEdge with 20 before it is applied.
            Point p = this.GetMousePosition();
            p.X -= _movingOffset.X;
            p.Y -= _movingOffset.Y;

            Point snapTo = this.SnapToScreenEdge(20, p);

            // Left and Top are written only when the result differs, so an unchanged position does
            // not move the window.
            if (snapTo.X != this.Left || snapTo.Y != this.Top)
            {
                this.Left = snapTo.X;
                this.Top = snapTo.Y;
            }
        }


        private void WindowHeaderMouseUp(object sender, MouseButtonEventArgs e)
        {
            _movingWindow = false;
            tbWindowTitle.ReleaseMouseCapture();
        }

        private void MainWindowControlsCloseClicked(object sender, RoutedEventArgs e)
        {
            // Detaches the six picker handlers that Loaded attached, then closes the window.
            dtpStartTime.TextChanged -= TimeTextChanged;
            dtpEndTime.TextChanged -= TimeTextChanged;
            dtpStartTime.DropDown -= dtpTime_DropDown;
            dtpEndTime.DropDown -= dtpTime_DropDown;
            dtpStartTime.CloseUp -= dtpTime_CloseUp;
            dtpEndTime.CloseUp -= dtpTime_CloseUp;
            this.Close();
        }

        #endregion
        /// <summary>
        /// Initialize ui
        /// </summary>
        private void CompareWindowLoaded(object sender, RoutedEventArgs e)
        {
            Log.Debug("Initializing compare window");
            // _selectedFilter is only set when at least one filter exists; while it is null,
            // DisplayComparingItems applies no filter.
            this.cbCompareFilters.ItemsSource = _filters;
            this.cbCompareFilters.SelectedIndex = 0;
            this.cbCompareFilters.DisplayMemberPath = "Name";
            if(_filters.Count>0)
            {
                _selectedFilter = _filters[0];
            }
            // Keyed by ServerUniqueID with the name as value, so duplicate IDs make ToDictionary
            // throw. The combo items are KeyValuePair<string, string>, which
            // ServerSelectionChanged casts back.
            var servers = _servers.ToDictionary(s => s.ServerUniqueID, s => s.ServerName);
            this.cbLeftServer.ItemsSource = servers;
            this.cbLeftServer.SelectedIndex = 0;
            this.cbLeftServer.DisplayMemberPath = "Value";
            if (servers.Count > 0)
            {
                _leftServerId = servers.Keys.ElementAt(0);   
            }
            this.cbRightServer.ItemsSource = servers;
            // With two or more servers the right side defaults to the second one; with one server
            // both sides point to it and DisplayComparingItems takes its same-server path.
            this.cbRightServer.SelectedIndex = servers.Count > 1 ? 1 : 0;
            cbRightServer.DisplayMemberPath = "Value";
            if (servers.Count > 0 && cbRightServer.SelectedIndex > -1)
            {
                _rightServerId = servers.Keys.ElementAt(cbRightServer.SelectedIndex);
            }
            dtpStartTime.Format = WinForms.DateTimePickerFormat.Custom;
            dtpStartTime.CustomFormat = string.Format("{0} {1}", CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern,CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);

            if (this.MaxPolledDate == DateTime.MaxValue)
            {
                this.MaxPolledDate = DateTime.Now;
            }

            // The initial range is the hour ending at MaxPolledDate; e.g. 14:30 gives 13:30 to
            // 14:30. Values are set before TextChanged is attached, so filling them does not run
            // the range checks.
            dtpStartTime.Value = _startDate = this.MaxPolledDate.AddHours(-1);
            this.dtpStartTime.TextChanged += TimeTextChanged;
            dtpStartTime.CloseUp += dtpTime_CloseUp;
            dtpStartTime.DropDown += dtpTime_DropDown;
            dtpEndTime.Format = WinForms.DateTimePickerFormat.Custom;
            dtpEndTime.CustomFormat = string.Format("{0} {1}", CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern);
            dtpEndTime.Value = _endDate = this.MaxPolledDate;
            this.dtpEndTime.TextChanged += TimeTextChanged;
            this.dtpEndTime.CloseUp += dtpTime_CloseUp;
            dtpEndTime.DropDown += dtpTime_DropDown;
            this.lstLeftEntries.ItemsSource = _leftEventsSource;
            this.lstRightEntries.ItemsSource = _rightEventsSource;
            this.NormalizeList(this.lstLeftEntries);
            this.NormalizeList(this.lstRightEntries);
            // Each adorner is created only when missing, so running Loaded again does not stack
            // extra overlays.
            if(_loadingAdorner == null)
            {
                var progressControl = new TaskProgressControl
                                          {
                                              Status = TaskProcessStatus.Running,
                                              TaskDescription = "Loading...",
                                              FontSize = 14
                                          };
                this._loadingAdorner = new LoadingAdorner(this.mainControlContainer,progressControl)
                {
                    Visibility= Visibility.Collapsed
                };
                var layer = AdornerLayer.GetAdornerLayer(this.mainControlContainer);
                layer.Add(this._loadingAdorner);
                this._loadingAdorner.Visibility = Visibility.Collapsed;
            }

            // The left and right adorners cover only their detail panes, so loading details does
            // not block the lists.
            if (this._leftLoadingAdorner == null)
            {
                var progressControl = new TaskProgressControl
                                          {
                                              Status = TaskProcessStatus.Running,
                                              TaskDescription = "Loading...",
                                              FontSize = 14
                                          };
                this._leftLoadingAdorner = new LoadingAdorner(this.ctrlLeftDetailContainer, progressControl);
                this._leftLoadingAdorner.Visibility = Visibility.Collapsed;
                var layer = AdornerLayer.GetAdornerLayer(this.ctrlLeftDetailContainer);
                layer.Add(this._leftLoadingAdorner);
            }

            if (this._rightLoadingAdorner == null)
            {
                var progressControl = new TaskProgressControl
                                          {
                                              Status = TaskProcessStatus.Running,
                                              TaskDescription = "Loading...",
                                              FontSize = 14
                                          };
                this._rightLoadingAdorner = new LoadingAdorner(this.ctrlRightDetailsContainer, progressControl);
                this._rightLoadingAdorner.Visibility = Visibility.Collapsed;
                var layer = AdornerLayer.GetAdornerLayer(this.ctrlRightDetailsContainer);
                layer.Add(this._rightLoadingAdorner);
            }
            Log.Debug("Compare window initialized. Startting event request");
            // The first request covers the initial hour set above.
            this.RequestEvents(_startDate, _endDate);
        }

        private void dtpTime_DropDown(object sender, EventArgs e)
        {
            // Marks the calendar as open so that, below OS major version 6, TimeTextChanged leaves
            // the check until CloseUp.
            this._isCalendarOpen = true;
        }

        private void dtpTime_CloseUp(object sender, EventArgs e)
        {
            this._isCalendarOpen = false;
            // From major version 6 on, TextChanged already runs the check, so CloseUp only clears
            // the flag; below 6 the check runs here once the calendar closes.
            if (Environment.OSVersion.Version.Major >= 6)// Windows Vista or later
            {
                return; // Fix changed event not rising on closeup 
            }
            var picker=(WinForms.DateTimePicker) sender;
            this.CheckTimeAndRequestEvents(picker);
        }
        /// <summary>
        /// Request unfiltered events list 
        /// </summary>
        /// <param name="startTime">Events specified time period start</param>
        /// <param name="endTime">Events specified time period end</param>
        private void RequestEvents(DateTime startTime, DateTime endTime)
        {
            // Starting new thread to avoid blocking the main thread
            var thread =
                new Thread(() => OnUpdateRequest(startTime, endTime)) { IsBackground = true };
            // The controls are disabled and ComparingInProgress is set before the thread starts,
            // so a Close click during the request acts as cancel. A cancel of an earlier request
            // is cleared, so this one's results are shown.
            this.Cancel = false;
            this.UpdateUiBeforeLoad();
            // The thread only sends the request; the answer arrives later through UpdateEvents.
            thread.Start();
        }

        private void CompareData(IEnumerable<ILogEntryDescriptor> events)
        {
            // Runs on the UI thread, queued by UpdateEvents. A null or empty batch ends the
            // request here with the no-data panel and restored controls.
            if (null == events || events.Count() == 0)
            {
                // No events available in this time period
                this.DisplayNoData();
                this.UpdateUiAfterLoad();
                return;
            }
            // The flags are read here because dependency property values can only be read on the
            // thread that owns the window. The worker gets them in the order level, ID, log type,
            // source, and DisplayComparingItems unpacks them by index.
            var checkProps = new[] { CheckLevel, CheckId, CheckLogType, CheckSource };
            // Starting new thread to avoid blocking the main thread
            var thread =
                new Thread(() => this.DisplayComparingItems(checkProps, events, _leftServerId,_rightServerId)) { IsBackground=true };

            this.UpdateUiBeforeLoad();
            thread.Start();
        }

        private void DisplayNoData()
        {
            // Also clears ComparingInProgress, so the Close button closes again even though the
            // controls are not re-enabled here.
            lstLeftEntries.Visibility = Visibility.Collapsed;
            lstRightEntries.Visibility = Visibility.Collapsed;
            mainSplitter.Visibility = Visibility.Collapsed;
            panelNoData.Visibility = Visibility.Visible;
            this.ComparingInProgress = false;
        }
        /// <summary>
        /// Setup ui for event loading 
        /// </summary>
        private void UpdateUiBeforeLoad()
        {
            // The Close button becomes Cancel; BtnCloseClick tells the two roles apart through
            // ComparingInProgress.
            this.ComparingInProgress = true;
            this.lstLeftEntries.Visibility = Visibility.Visible;
            this.lstRightEntries.Visibility = Visibility.Visible;
            this.mainSplitter.Visibility = Visibility.Visible;
            this.panelNoData.Visibility = Visibility.Collapsed;

            this.cbCompareFilters.IsEnabled = false;
            this.dtpStartTime.Enabled = false;
            this.dtpEndTime.Enabled = false;
            this.btnRefresh.IsEnabled = false;
            this.btnClose.Content = "Cancel";
            this._loadingAdorner.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Setup ui for events displaying
        /// </summary>
        private void UpdateUiAfterLoad()
        {
            this.cbCompareFilters.IsEnabled = true;
            this.dtpStartTime.Enabled = true;
            this.dtpEndTime.Enabled = true;
            this.btnRefresh.IsEnabled = true;
            this._loadingAdorner.Visibility = Visibility.Collapsed;
            this.ComparingInProgress = false;
            // Cancel is reset to false here, so any code that wants Cancel to stay set must set it
            // after calling this method.
            this.Cancel = false;
            this.btnClose.Content = "Close";
        }
        /// <summary>
        /// Prepares event for displaying
        /// </summary>
        /// <param name="checkProps">Compare events by type, ID, log type and source</param>
        /// <param name="events">Events</param>
        /// <param name="leftServerId">Server shown in the left list</param>
        /// <param name="rightServerId">Server shown in the right list</param>
        private void DisplayComparingItems(bool[] checkProps, IEnumerable<ILogEntryDescriptor> events, string leftServerId, string rightServerId)
        {
            // Runs on a worker thread. A cancel that arrives before any work starts only restores
            // the controls on the UI thread.
            if (this.Cancel)
            {
                // Hide what was loaded
                this.Dispatcher.BeginInvoke(new Action(() => this.UpdateUiAfterLoad()));
                return;
            }
            var leftItemsSource = new List<object>();
            var rightItemsSource = new List<object>();
            try
            {
                // Same server on both sides: its events are listed once, newest first, and the
                // same ComparingItem objects go into both lists, all marked matched. The filter
                // and the check flags are not used on this path.
                if (leftServerId.Equals(rightServerId, StringComparison.InvariantCultureIgnoreCase))
                {
                    Log.Debug("Compare window: Left and right servers are the same");
                    var leftItems=events.Where(ev=> ev.ServerId.Equals(leftServerId,StringComparison.InvariantCultureIgnoreCase)).OrderByDescending(ev => ev.TimeWritten).Select(ev => new ComparingItem(ev) {IsMatched = true}).ToList();
                    leftItems.ForEach(e=>leftItemsSource.Add(e));
                    leftItems.ForEach(e => rightItemsSource.Add(e));
                    this.DisplayItemsOnUI(leftItemsSource, rightItemsSource);
                    return;
                }
                bool checkLevel = checkProps[0];
                bool checkId = checkProps[1];
                bool checkLogType = checkProps[2];
                bool checkSource = checkProps[3];
                var localEvents = events;
                if(_selectedFilter != null)
                {
                    // Get events only satisfying current filter
                    localEvents = events.Where(e => _selectedFilter.AcceptCondition(e)).ToList();
                }
                // Events are split by server with ordinal ==, and each side keeps its full list so
                // the other side can search it for counterparts.
                var leftServerMessages = localEvents.Where(ne => ne.ServerId == leftServerId).ToList();
                var rightServerMessages = localEvents.Where(ne => ne.ServerId == rightServerId).ToList();

                // all items together
                var allItems = new List<ILogEntryDescriptor>();
                allItems.AddRange(leftServerMessages);
                allItems.AddRange(rightServerMessages);
                // Both sides are merged newest first; GroupEvents then uses the enabled keys as
                // tie-breakers, so events written at the same instant sit next to each other.
                allItems = allItems.OrderByDescending(a => a.TimeWritten).ToList();
                // group events
                allItems = this.GroupEvents(checkLevel, checkId, checkLogType, checkSource, allItems);


                //If item occurred less than delta from another group's item, treat as equal
                int emptyLeftItemsCount = 0;
                int emptyRightItemsCount = 0;
                // Every event adds or fills exactly one row, keeping both lists the same length.
                // emptyLeftItemsCount counts trailing left placeholders still waiting for a
                // matched left event; emptyRightItemsCount does the same for the right.
                foreach(var msg in allItems)
                {
                    if (this.Cancel)
                    {
                        break; // Cancel window was pressed
                    }
                    if (msg.ServerId == leftServerId)
                    {
                        if (this.ItemHasEqual(checkLevel, checkId, checkLogType, checkSource, msg, rightServerMessages))
                        {
                            // A matched left event fills the oldest still-open left placeholder;
                            // e.g. matched R1 and R2 first give rows [_|R1], [_|R2] with the count
                            // at 2, then L1 goes to index 2-2=0 and L2 to index 2-1=1.
                            if (leftItemsSource.Count > 0 && emptyLeftItemsCount > 0)
                            {
                                leftItemsSource[leftItemsSource.Count - emptyLeftItemsCount] = new ComparingItem(msg)
                                {
                                    IsMatched = true
                                };
                                emptyLeftItemsCount--;
                            }
                            else
                            {
                                // With no open placeholder, the event opens a new row whose empty
                                // right cell a later matched right event can fill.
                                leftItemsSource.Add(new ComparingItem(msg) { IsMatched = true });
                                rightItemsSource.Add(new ComparingItem());
                                emptyRightItemsCount++;
                            }
                        }
                        else
                        {
                            leftItemsSource.Add(new ComparingItem(msg));
                            rightItemsSource.Add(new ComparingItem());
                            // An unmatched left event gets its own row. Resetting the right
                            // counter closes earlier open right placeholders, so matches are never
                            // paired across an unmatched row.
                            emptyRightItemsCount = 0;
                        }
                        continue;
                    }
                    if (msg.ServerId == rightServerId)
                    {
                        if (this.ItemHasEqual(checkLevel, checkId, checkLogType, checkSource, msg, leftServerMessages))
                        {
                            // Mirror of the left branch: a matched right event fills the oldest
                            // still-open right placeholder, otherwise it opens a row with an empty
                            // left cell.
                            if (rightItemsSource.Count > 0 && emptyRightItemsCount > 0)
                            {
                                rightItemsSource[rightItemsSource.Count - emptyRightItemsCount] = new ComparingItem(msg)
                                {
                                    IsMatched = true
                                };
                                emptyRightItemsCount--;
                            }
                            else
                            {
                                rightItemsSource.Add(new ComparingItem(msg) { IsMatched = true });
                                leftItemsSource.Add(new ComparingItem());
                                emptyLeftItemsCount++;
                            }
                        }
                        else
                        {
                            rightItemsSource.Add(new ComparingItem(msg));
                            leftItemsSource.Add(new ComparingItem());
                            // An unmatched right event gets its own row and closes any open left
                            // placeholders.
                            emptyLeftItemsCount = 0;
                        }
                    }
                }

            }
            catch(Exception ex)
            {
                // On failure the rows built so far are still passed on for display.
                Log.Error("Compare Window: Preparing comraring data failed.", ex);
            }
            this.DisplayItemsOnUI(leftItemsSource, rightItemsSource);
        }

        private static IOrderedQueryable<T> ApplyOrder<T>(IQueryable<T> source, string property, string methodName)
        {
            // Builds x => x.A.B for a dotted property path as an expression tree and calls the
            // named Queryable method through reflection; e.g. "TimeWritten" with
            // "OrderByDescending" gives source.OrderByDescending(x => x.TimeWritten).
            string[] props = property.Split('.');
            Type type = typeof(T);
            var arg = System.Linq.Expressions.Expression.Parameter(type, "x");
            System.Linq.Expressions.Expression expr = arg;
            foreach (string prop in props)
            {
                // use reflection (not ComponentModel) to mirror LINQ
                PropertyInfo pi = type.GetProperty(prop);
                expr = System.Linq.Expressions.Expression.Property(expr, pi);
                type = pi.PropertyType;
            }
            var delegateType = typeof (Func<,>).MakeGenericType(typeof (T), type);
            var lambda = System.Linq.Expressions.Expression.Lambda(delegateType, expr, arg);

            // The filter picks the overload that takes only the source and the key selector,
            // leaving out the one with a comparer; Single throws if no method or more than one
            // matches.
            var result = typeof (Queryable).GetMethods().Single(
                    method => method.Name == methodName
                            && method.IsGenericMethodDefinition
                            && method.GetGenericArguments().Length == 2
                            && method.GetParameters().Length == 2)
                    .MakeGenericMethod(typeof (T), type)
                    .Invoke(null, new object[] {source, lambda});
            return (IOrderedQueryable<T>) result;
        }

        private List<ILogEntryDescriptor> GroupEvents(bool checkLevel, bool checkId, bool checkLogType, bool checkSource, List<ILogEntryDescriptor> allItems)
        {
            // TimeWritten is the primary key, so the other keys, each added only when its check is
            // on, only order events with identical timestamps: EntryType, InstanceId,
            // EventLogName, then Source, all ascending.
            var query = ApplyOrder(allItems.AsQueryable(), "TimeWritten", "OrderByDescending");
            if(checkLevel)
            {
                query = ApplyOrder(query, "EntryType", "ThenBy");
            }
            if (checkId)
            {
                query = ApplyOrder(query, "InstanceId", "ThenBy");
            }

            if (checkLogType)
            {
                query = ApplyOrder(query, "EventLogName", "ThenBy");
            }
            if (checkSource)
            {
                query = ApplyOrder(query, "Source", "ThenBy");
            }
            return query.ToList();

        }
        /// <param name="leftItemsSource">List of items for the left list. </param>
        /// <param name="rightItemsSource">List of items for the right list.</param>
        private void DisplayItemsOnUI(List<object> leftItemsSource, List<object> rightItemsSource)
        {
            // left list
            this.Dispatcher.BeginInvoke(new Action(() =>
                                                       {

                                                           // Two queued UI-thread actions, one per list. Each
                                                           // skips the update when canceled, shows the no-data
                                                           // panel if both lists are empty, and then restores
                                                           // the controls.
                                                           if (Cancel == false)
                                                           {
                                                               if (leftItemsSource.Count == 0 && rightItemsSource.Count == 0)
                                                               {
                                                                   // No events available in this time period
                                                                   this.DisplayNoData();
                                                               }
                                                               else if (!this.Cancel)
                                                               {
                                                                   // Contents are replaced in place, so the ItemsSource
                                                                   // binding set in Loaded keeps working.
                                                                   _leftEventsSource.Clear();
                                                                   leftItemsSource.ForEach(i => this._leftEventsSource.Add(i));
                                                                   // Fit col width.
                                                                   AutoFit(lstLeftEntries);
                                                               }
                                                           }
                                                           this.UpdateUiAfterLoad();
                                                       }));
            // right list
            this.Dispatcher.BeginInvoke(new Action(() =>
                                                       {
                                                           if (Cancel == false)
                                                           {
                                                               if (leftItemsSource.Count == 0 && rightItemsSource.Count == 0)
                                                               {
                                                                   // No events available in this time period
                                                                   this.DisplayNoData();
                                                               }
                                                               else
                                                               {
                                                                   _rightEventsSource.Clear();
                                                                   rightItemsSource.ForEach(i => this._rightEventsSource.Add(i));
                                                                   // Fit col width.
                                                                   AutoFit(lstRightEntries);
                                                               }
                                                           }
                                                           this.UpdateUiAfterLoad();
                                                       }));
        }

        public static void AutoFit(ListView list)
        {
            // Pinning each column to its current width and then setting it to NaN makes the
            // GridView register a change and size the columns to their content again; hidden lists
            // are skipped.
            if(list.Visibility == Visibility.Visible)
            {
                var gridView = list.View as GridView;
                if(gridView != null)
                {
                    foreach(GridViewColumn column in gridView.Columns)
                    {
                        column.Width = column.ActualWidth;
                    }
                    foreach(GridViewColumn column in gridView.Columns)
                    {
                        column.Width = Double.NaN;
                    }
                }
            }
        }

        private bool AreItemsEqual(bool checkLevel, bool checkId, bool checkLogType, bool checkSource, ILogEntryDescriptor first, ILogEntryDescriptor second)
        {
            
            // The absolute time difference in minutes must be within
            // TimePeriodComparer.EqualityRangeMinutes, bound included. Then each enabled check
            // must pass: EntryType and InstanceId by value, log name and source ignoring case.
            // With all checks off, any two events inside the time window count as equal.
            if(Math.Abs((first.TimeWritten - second.TimeWritten).TotalMinutes)<= TimePeriodComparer.EqualityRangeMinutes)
            {
                if (checkLevel && first.EntryType != second.EntryType)
                {
                    return false;
                }
                if (checkId && first.InstanceId != second.InstanceId)
                {
                    return false;
                }
                if (checkLogType && first.EventLogName.Equals(second.EventLogName, StringComparison.InvariantCultureIgnoreCase) == false)
                {
                    return false;
                }
                if (checkSource && first.Source.Equals(second.Source, StringComparison.InvariantCultureIgnoreCase) == false)
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        private bool ItemHasEqual(bool checkLevel, bool checkId, bool checkLogType, bool checkSource, ILogEntryDescriptor item, IEnumerable<ILogEntryDescriptor> items )
        {
            // Scans the other server's whole list for each event, so one comparison makes about
            // left-count times right-count calls.
            return items.Any(i => AreItemsEqual(checkLevel, checkId, checkLogType, checkSource, i, item));
        }

        private void TimeTextChanged(object sender, EventArgs e)
        {
            // Below OS major version 6, text changes while the calendar is open are ignored and
            // the check runs at CloseUp instead.
            if (Environment.OSVersion.Version.Major < 6 && this._isCalendarOpen)
            {
                return; // Fix changed event not rising on closeup
            }
            var picker = (WinForms.DateTimePicker)sender;
            this.CheckTimeAndRequestEvents(picker);
        }

        private void CheckTimeAndRequestEvents(WinForms.DateTimePicker picker)
        {
            // Checks the pickers, then either puts both back to the stored range or stores the new
            // one; no request is sent here, Refresh does that. Unchanged values return at once, so
            // a write-back of the stored values stops here once both match.
            if (dtpStartTime.Value == this._startDate && dtpEndTime.Value == this._endDate)
            {
                return;
            }
            // The now, available-range and one-month checks look only at the picker that changed;
            // the order and 24-hour checks use both pickers.
            if (picker.Value > DateTime.Now)
            {
                MessageBox.Show(this, "You cannot select date greater than now.", "Time range is not valid", MessageBoxButton.OK, MessageBoxImage.Hand);
                dtpStartTime.Value = this._startDate;
                dtpEndTime.Value = this._endDate;
                return;
            }

            // Equal or reversed times are rejected; e.g. start 10:00 with end 09:00 fails here.
            if (dtpStartTime.Value >= this.dtpEndTime.Value)
            {
                MessageBox.Show(this, "The start time should be less than end time.", "Time range is not valid", MessageBoxButton.OK, MessageBoxImage.Hand);
                dtpStartTime.Value = this._startDate;
                dtpEndTime.Value = this._endDate;
                return;
            }
            if(picker.Value < this.MinAvailableDate || picker.Value > this.MaxPolledDate)
            {
               MessageBox.Show(this, "The data for this time range is still being loading.", "Time range is not valid", MessageBoxButton.OK, MessageBoxImage.Hand);
                dtpStartTime.Value = this._startDate;
                dtpEndTime.Value = this._endDate;
                return;
            }
            // AddMonths(-1) keeps the day of the month, moved to the last day when the earlier
            // month is shorter.
            if (picker.Value < DateTime.Now.AddMonths(-1))
            {
                MessageBox.Show(this, "You cannot select events older than one month.", "Time range is not valid", MessageBoxButton.OK, MessageBoxImage.Hand);
                dtpStartTime.Value = this._startDate;
                dtpEndTime.Value = this._endDate;
                return;
            }
            // Spans over 24 hours need a confirmation; e.g. 25 hours asks, exactly 24 does not.
            if (dtpEndTime.Value - dtpStartTime.Value > TimeSpan.FromHours(24))
            {
                if (MessageBox.Show(this, "Are you sure you want to compare events for this range?\n The number of events may be huge.", "Time range confirmation", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    dtpStartTime.Value = this._startDate;
                    dtpEndTime.Value = this._endDate;
                    return;
                }
            }
            // Only here does the new range become the one Refresh requests.
            this._startDate = dtpStartTime.Value;
            this._endDate = dtpEndTime.Value;
        }
        #endregion

        public void NormalizeList(ListView listView)
        {
            // Splits the list width evenly after taking one unit per column off and truncating;
            // e.g. width 605.7 with 5 columns gives (int)600.7 = 600, then 600 / 5 = 120 per
            // column. Hidden lists and views that are not a GridView are left alone.
            if(listView.Visibility == Visibility.Visible)
            {
                var gridView = listView.View as GridView;
                if(gridView != null)
                {
                    int columnWidth = (int)(listView.ActualWidth - gridView.Columns.Count) / gridView.Columns.Count;
                    foreach(GridViewColumn column in gridView.Columns)
                    {
                        column.Width = columnWidth;
                    }
                }
            }
        }

        public bool? ShowDialog(Window owner, Action<DateTime, DateTime, Guid> updateRequest, List<ServerInfromationWrapper> servers, IEnumerable<CustomFilter> filters)
        {
            // Appends servers and filters before the modal loop starts, so Loaded sees them, and
            // returns the result of the base ShowDialog.
            this.Owner = owner;
            this._updateRequest = updateRequest;
            
            if(null != servers && servers.Count() > 0)
            {
                this._servers.AddRange(servers);
            }
            if(filters != null && filters.Count() > 0)
            {
                this._filters.AddRange(filters);
            }
            return this.ShowDialog();
        }

        public void OnUpdateRequest(DateTime startDate, DateTime endDate)
        {
            // Runs on the worker thread started by RequestEvents. The new Guid and the cleared
            // received flag are set together under the lock, and the callback gets that Guid so
            // UpdateEvents can match its answer. Without a callback only ComparingInProgress is
            // set.
            this.ComparingInProgress = true;
            if(this._updateRequest != null)
            {
                lock(this._cancelLock)
                {
                    this._currentRequestIdentifier = Guid.NewGuid();
                    this._eventsReceived = false;
                }
                Log.Debug("Compare window: New items requested");
                this._updateRequest(startDate, endDate, this._currentRequestIdentifier);
            }
        }


        private void BtnRefreshButtonClick(object sender, RoutedEventArgs e)
        {
            this.RequestEvents(_startDate, _endDate);
        }

        public void UpdateEvents(List<ILogEntryDescriptor> events, Guid identifier)
        {
            // Accepts a batch only for the current non-empty Guid and only when not canceled. It
            // records receipt for BtnCloseClick, copies the events into _nativeEvents and queues
            // CompareData on the UI thread.
            if(identifier == Guid.Empty || identifier != this._currentRequestIdentifier)
            {
                return;
            }
            if(this.Cancel == false)
            {
                Log.Debug(string.Format("Compare window-{0}: New items received", this._currentRequestIdentifier));
                lock(this._cancelLock)
                {
                    _eventsReceived = true;
                }
                this._nativeEvents.Clear();
                if(null != events && events.Count() > 0)
                {
                    this._nativeEvents.AddRange(events);
                }
                this.Dispatcher.BeginInvoke(new Action(()=> this.CompareData(this._nativeEvents)));
            }
        }

        /// <summary>
        /// Auto scrolling the left and the right list.
        /// </summary>
        private void ScrollViewerScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Takes the ScrollViewer inside each ListView's first visual child, a Decorator, and
            // copies both offsets to the other list, so aligned rows stay side by side.
            var listView = sender as ListView;
            var childBorder = VisualTreeHelper.GetChild(listView, 0) as Decorator;
            if (childBorder != null)
            {
                var scrollViewer = childBorder.Child as ScrollViewer;
                if(sender == this.lstLeftEntries)
                {
                    var rightViewer = ((Decorator)VisualTreeHelper.GetChild(this.lstRightEntries, 0)).Child as ScrollViewer;
                    if(scrollViewer != null)
                    {
                        Scroll(rightViewer, scrollViewer.VerticalOffset, scrollViewer.HorizontalOffset);
                    }
                }
                else
                {
                    var leftViewer = ((Decorator)VisualTreeHelper.GetChild(this.lstLeftEntries, 0)).Child as ScrollViewer;
                    if(scrollViewer != null)
                    {
                        Scroll(leftViewer, scrollViewer.VerticalOffset, scrollViewer.HorizontalOffset);
                    }
                }
            }
        }

        private static void Scroll(ScrollViewer scrollViewer, double verticalOffset, double horizontalOffset)
        {
            scrollViewer.ScrollToVerticalOffset(verticalOffset);
            scrollViewer.ScrollToHorizontalOffset(horizontalOffset);
        }
        /// <summary>
        /// Refreshes data after left or right server was changed.
        /// </summary>
        private void ServerSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The stored IDs change only once both combos have a selection; the next comparison
            // uses them, and nothing is requested here.
            if(cbRightServer.SelectedValue != null && cbLeftServer.SelectedValue != null)
            {
                _leftServerId = ((KeyValuePair<string, string>)cbLeftServer.SelectedValue).Key;
                _rightServerId = ((KeyValuePair<string, string>)cbRightServer.SelectedValue).Key;
            }
        }

        private void CbCompareFiltersSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The new filter takes effect at the next comparison.
            if(this.cbCompareFilters.SelectedValue != null)
            {
                _selectedFilter = this.cbCompareFilters.SelectedValue as CustomFilter;
            }
        }

        private void BtnCloseClick(object sender, RoutedEventArgs e)
        {
            // While work runs the button acts as Cancel. If no batch has arrived, no comparison
            // will restore the controls, so this does it; Cancel is set afterwards because
            // UpdateUiAfterLoad resets it, and setting it replaces the request Guid so a late
            // answer is dropped.
            if(this.ComparingInProgress)
            {
                lock(this._cancelLock)
                {
                    if(_eventsReceived == false)
                    {
                        // No catch for returned events, just chnge UI
                        this.UpdateUiAfterLoad();
                    }
                }
                // Pressed during loading
                this.Cancel = true;
                return;
            }
            this.Close();
        }

        private void LstLeftEntriesSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A background thread builds the details while the adorner covers the pane.
            // Placeholder rows are ComparingItem too and pass their Entry along.
            if(lstLeftEntries.SelectedIndex>=0 && lstLeftEntries.SelectedItem is ComparingItem)
            {
                ILogEntryDescriptor logitem =((ComparingItem)lstLeftEntries.SelectedItem).Entry;
                var thread = new Thread(() => GetDetailedItem(this._leftLoadingAdorner, this.ctrlLeftDetailContainer, logitem)) { IsBackground = true };
                this._leftLoadingAdorner.Visibility = Visibility.Visible;
                this.ctrlLeftDetailContainer.Visibility = Visibility.Visible;
                thread.Start();
            }
            else
            {
                this.ctrlLeftDetailContainer.Visibility = Visibility.Collapsed;
            }
        }

        private void LstRightEntriesSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (lstRightEntries.SelectedIndex >= 0 && lstRightEntries.SelectedItem is ComparingItem)
            {
                ILogEntryDescriptor logitem = ((ComparingItem)lstRightEntries.SelectedItem).Entry;
                var thread = new Thread(() => GetDetailedItem(this._rightLoadingAdorner, this.ctrlRightDetailsContainer, logitem)) { IsBackground = true };
                this._rightLoadingAdorner.Visibility = Visibility.Visible;
                this.ctrlRightDetailsContainer.Visibility = Visibility.Visible;
                thread.Start();
            }
            else
            {
                this.ctrlRightDetailsContainer.Visibility = Visibility.Collapsed;
            }
        }

        private void GetDetailedItem(LoadingAdorner adorner, DetailsContainer container, object item)
        {
            // Runs on a worker thread. It finds the entry's server by ID, ignoring case, to get
            // credentials, builds the DetailsItem inside the AdImpersonator scope and hands it to
            // the container on the UI thread. An item that is not an ILogEntryDescriptor only
            // hides the adorner.
            var logitem = item as ILogEntryDescriptor;
            try
            {
                if(null != logitem)
                {
                    DetailsItem details = null;
                    // Extract adinfo from server list
                    string domain = string.Empty;
                    string name = string.Empty;
                    string password = string.Empty;
                    // First throws when no server has this ID; the catch below logs that at debug
                    // level.
                    ServerInfromationWrapper server = _servers.Where(s => s.ServerUniqueID.Equals(logitem.ServerId, StringComparison.InvariantCultureIgnoreCase)).First();
                    if(null != server)
                    {
                        domain = server.Server.Credentials.Domain;
                        name = server.Server.Credentials.Name;
                        password = server.Server.Credentials.Password;
                    }
                    using(var imp = new AdImpersonator(domain, name, password))
                    {
                        details = new DetailsItem()
                                      {
                                          Message = logitem.Message,
                                          Category = logitem.Category,
                                          EventID = logitem.InstanceId,
                                          LogType = logitem.EventLogName,
                                          LoggedTime = logitem.TimeWritten,
                                          MachineName = logitem.MachineName,
                                          Source = logitem.Source,
                                          User = logitem.UserName,
                                          Level = LogEntryWrapper.GetLevel(logitem)
                                      };
                     }
                     Dispatcher.BeginInvoke(new Action(() =>
                                                                    {
                                                                        container.ReviewItem = details;
                                                                    }
                                                                ));
                }
            } catch (Exception ex)
            {
                Log.Debug("Compare Window: Can not get details", ex);
            } finally
            {
                // Queued in finally, so the adorner is hidden whether or not the details were
                // built.
                Dispatcher.BeginInvoke(new Action(() => adorner.Visibility = Visibility.Collapsed));
            }
        }
    }
}
