/*
 * Connects a WPF event-log monitoring UI to a Consolidator back end. It keeps observable
 * collections for servers, alerts, filters, displayed events and chart buckets, binds them to
 * controls in InitializeControls, and changes them when the UI reports user actions. A background
 * poller repeatedly asks the consolidator for events over a time window and appends them to a raw
 * buffer. It then builds display wrappers and per-interval chart counts off the UI thread and
 * posts the collection changes through the Dispatcher. Alert and silence state is kept in
 * AlertDescriptor entries, matched to events by event ID and source, where "Any" matches every
 * source. InitializeControls must run before servers can be added, and pollers are told apart by
 * thread name so that a superseded poller stops itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Collections.ObjectModel;
using System.Collections;
using System.Windows;
using System.Windows.Controls;

using DataLayer.Data;
using static DataLayer.Logging;
using DataLayer.Polling;
using DataLayer.BinaryLogic;

using EventLogEntryType = System.Diagnostics.EventLogEntryType;


namespace EventLogConsolidator
{
    /// <summary>
    /// Derives from DependencyObject so that Dispatcher is available for posting collection changes
    /// back to the thread that created the controller.
    /// </summary>
    public class ConsolidationProcessController : DependencyObject, IDisposable
    {
        /// <summary>
        /// Set only by InitializeInstance; an instance built through the public constructor is not
        /// stored here.
        /// </summary>
        public static ConsolidationProcessController Instance { get; private set; }
        private Consolidator _consolidator;
        /// <summary>
        /// Elements are ServerInfromationWrapper objects typed as object, and every reader casts
        /// them back to that type.
        /// </summary>
        private ObservableCollection<object> _servers;
        /// <summary>
        /// Holds AlertDescriptor objects typed as object. It is created by InitializeControls or
        /// AddAlert, and the alert methods skip their alert work while it is null.
        /// </summary>
        private ObservableCollection<object> _alerts;
        /// <summary>
        /// Starts with the "All Logs" filter from InitializeControls; AddAlertInternal appends one
        /// generated filter per new alert.
        /// </summary>
        private ObservableCollection<CustomFilter> _filters;
        /// <summary>
        /// Wrappers shown in the events list. Batches are added through the Dispatcher, and
        /// Dismiss, RemoveServer and UpdateEventsWithAlert also change it directly.
        /// </summary>
        private ObservableCollection<LogEntryWrapper> _events;
        /// <summary>
        /// One entry per chart bucket, keyed by the formatted bucket time, holding one
        /// ChartServerInfo per server index.
        /// </summary>
        private ObservableCollection<KeyValuePair<string, List<ChartServerInfo>>> _chartValues;
        /// <summary>
        /// Free display indexes from 1 to MaxServersCount; GetNextAvailableIndex hands out the
        /// smallest.
        /// </summary>
        private List<int> _availableServerIndexes;
        /// <summary>
        /// Servers that are known but not polled. GetServersList reports them, and AddServer drops
        /// the entry whose host matches the added server.
        /// </summary>
        private List<ServerInformation> _notActiveServers = new List<ServerInformation>();
        /// <summary>
        /// Window read by a new poller and interval used for chart buckets.
        /// </summary>
        private TimePeriod _currentPeriod = HistoricalPeriods.LastHour;
        private ServerInformationComparer _serverComparer = new ServerInformationComparer();
        /// <summary>
        /// Distinct event sources seen so far, filled by the poller and by AddSource.
        /// </summary>
        private List<string> _diffSources = new List<string>();
        /// <summary>
        /// Distinct event log names seen so far, filled by the poller and by AddLogType.
        /// </summary>
        private List<string> _diffLogTypes = new List<string>();
        /// <summary>
        /// When true, the next Dispatcher update clears _events and _chartValues before adding its
        /// batch, so the display is rebuilt instead of appended to.
        /// </summary>
        private bool _needItemsClear;

        /// <summary>
        /// Guards _nativeEvents against the poller appending, StopPolling clearing and ApplyFilters
        /// enumerating it at the same time.
        /// </summary>
        private object _itemsGetLock = new object();
        private object _pollingThreadLock = new object();

        /// <summary>
        /// Latest poller; its Name is the token IsThreadValid compares against.
        /// </summary>
        private Thread _pollingThread;
        /// <summary>
        /// Every raw event fetched since the last StopPolling; UpdateUIItems re-filters this whole
        /// buffer when the filter or silence changes.
        /// </summary>
        private List<ILogEntryDescriptor> _nativeEvents = new List<ILogEntryDescriptor>();
        /// <summary>
        /// End time of the last completed poll. It starts at MaxValue so the first poller's window
        /// ends at the period's EndTime.
        /// </summary>
        private DateTime _uiPollTime = DateTime.MaxValue;
        private ResponseAction _uiResponse;
        /// <summary>
        /// Its AcceptCondition decides which buffered events reach the display.
        /// </summary>
        private CustomFilter _selectedFilter;


        /// <summary>
        /// Later calls return the existing instance and ignore their uiResponse argument.
        /// </summary>
        public static ConsolidationProcessController InitializeInstance(ResponseAction uiResponse)
        {
            if (Instance == null)
            {
                Instance = new ConsolidationProcessController(uiResponse);
            }

            return Instance;
        }

        /// <summary>
        /// Stores the filter and rebuilds the display from the buffered events; nothing is rebuilt
        /// while the buffer is empty.
        /// </summary>
        public void ApplyFilter(CustomFilter customFilter)
        {
            _selectedFilter = customFilter;

            UpdateUIItems();
        }


        /// <summary>
        /// Only the consolidator, the index pool and the chart collection are created here; the
        /// other bound collections wait for InitializeControls. With MaxServersCount 4 the pool
        /// becomes [1,2,3,4].
        /// </summary>
        public ConsolidationProcessController(ResponseAction uiResponse)
        {
            _uiResponse = uiResponse;
            _consolidator = new Consolidator(Settings.IsCachingEnabled, Settings.IsHistoryEnabled);
            _availableServerIndexes = new List<int>();
            _chartValues = new ObservableCollection<KeyValuePair<string, List<ChartServerInfo>>>();

            for (int i = 1; i <= Settings.MaxServersCount; i++)
            {
                _availableServerIndexes.Add(i);
            }

            Log.Debug("Process controller created");  
        }

        /// <summary>
        /// Posts to the Dispatcher so the UI callback runs on the controller's thread. The inner
        /// post is queued behind whatever was already waiting when the outer one ran. The UI then
        /// receives the new status and the oldest loaded date.
        /// </summary>
        public void _consolidator_HistoricalDataLoaded(object sender, HistoricalDataLoadedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() => {

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    Log.Debug(string.Format("Historical period loaded: {0}", e.NewStatus));

                    if (_uiResponse != null)
                    {
                        _uiResponse(ControllerResponse.EnableTimeFilter, e.NewStatus, e.OldestDate);
                    }
                }));            
            }));
        }

        /// <summary>
        /// When set, the next AddServer edits this wrapper instead of adding a server, and
        /// AddServer then resets it to null.
        /// </summary>
        public ServerInfromationWrapper ServerToEdit { get; set; }

        /// <summary>
        /// Lists the active servers, taken from their wrappers, followed by the not-active ones.
        /// Before InitializeControls only the not-active ones are returned.
        /// </summary>
        public List<ServerInformation> GetServersList()
        {
            var serversInfo = _servers == null ? new List<ServerInformation>() : _servers.Select<object, ServerInformation>(s => (s as ServerInfromationWrapper).Server).ToList();
            serversInfo.AddRange(_notActiveServers);

            return serversInfo;
        }

        /// <summary>
        /// Host names are compared ignoring case, so the first entry for a host is kept and later
        /// ones are ignored.
        /// </summary>
        public void AddNotActiveServer(ServerInformation server)
        {
            if (_notActiveServers != null)
            {
                bool exists = _notActiveServers.Exists(s => s.Host.Equals(server.Host, StringComparison.InvariantCultureIgnoreCase));
                if (!exists)
                {
                    _notActiveServers.Add(server);
                }
            }
        }

        public List<ServerInfromationWrapper> GetServersWrappersList()
        {            
            return _servers == null ? new List<ServerInfromationWrapper>() : _servers.Select<object, ServerInfromationWrapper>(s => s as ServerInfromationWrapper).ToList();
        }

        public List<AlertDescriptor> GetAlertsList()
        {
            return _alerts == null ? new List<AlertDescriptor>() : _alerts.Select<object, AlertDescriptor>(a => a as AlertDescriptor).ToList();
        }

        /// <summary>
        /// Returns only filters whose IsCustom is true; the list is empty before
        /// InitializeControls.
        /// </summary>
        public List<CustomFilter> GetCustomFilterList()
        {
            return _filters == null ? new List<CustomFilter>() : _filters.Where(cf => cf.IsCustom).ToList();
        }

        /// <summary>
        /// Returns a copy of every filter and needs _filters to exist, that is, InitializeControls
        /// must have run.
        /// </summary>
        public List<CustomFilter> GetFilters()
        {
            return _filters.ToList();
        }      

        /// <summary>
        /// Queries the consolidator directly for any range, bypassing the buffer and the selected
        /// filter, but still honours DoNotShowMyEvents.
        /// </summary>
        public List<ILogEntryDescriptor> GetComparingEvents(DateTime startDate, DateTime endDate)
        {
            return FilterMyEvents(Settings.DoNotShowMyEvents , _consolidator.GetConsolidatedEvents(startDate, endDate));
        }

        /// <summary>
        /// Returns the live list itself, which the poller keeps appending to.
        /// </summary>
        public List<string> GetDifferentSources()
        {
            return _diffSources;
        }

        public void AddSource(string source)
        {
            if (_diffSources != null && !_diffSources.Contains(source))
            {
                _diffSources.Add(source);
            }
        }

        public List<string> GetDifferentLogTypes()
        {
            return _diffLogTypes;
        }

        public void AddLogType(string log)
        {
            if (_diffLogTypes != null && !_diffLogTypes.Contains(log))
            {
                _diffLogTypes.Add(log);
            }
        }

        /// <summary>
        /// Only stores the period. Chart bucket width follows the new Interval from the next batch
        /// on, but a running poller keeps the window it read at start until StartPolling runs
        /// again, for example through ResetPolling.
        /// </summary>
        public void SetTimePeriod(TimePeriod period)
        {
            Log.Debug(string.Format("Time perion changed: {0}", period));

            if (_currentPeriod == period)
            {
                return;
            }

            _currentPeriod = period;
        }

        /// <summary>
        /// Returns the smallest free index, for example 2 from a pool of [2,5], or -1 once every
        /// index up to MaxServersCount is taken.
        /// </summary>
        public int GetNextAvailableIndex()
        {
            if (_availableServerIndexes == null || _availableServerIndexes.Count == 0)
            {
                return -1;
            }

            return _availableServerIndexes.Min();
        }

        private int MatchedAlertsCount(IEventLog logEntryWrapper, List<AlertDescriptor> alerts)
        {
            return MatchedAlerts(logEntryWrapper, alerts).Count();
        }

        /// <summary>
        /// An alert matches when the IDs are equal and the alert's source is "Any" or equals the
        /// item's source ignoring case. Alert 100/Any matches event 100 from any source, while
        /// alert 100/"X" matches only source "X".
        /// </summary>
        private IEnumerable<AlertDescriptor> MatchedAlerts(IEventLog logEntryWrapper, List<AlertDescriptor> alerts)
        {
            return alerts
                        .Where(w => w.EventID == logEntryWrapper.EventID && (w.Source.Equals("Any", StringComparison.InvariantCultureIgnoreCase)
                        || (w.Source.Equals(logEntryWrapper.Source, StringComparison.InvariantCultureIgnoreCase)))).ToList();
        }

        /// <summary>
        /// Here "Any" is tested on the given item rather than on each event, so an alert whose
        /// source is Any flags every displayed event with that ID.
        /// </summary>
        private IEnumerable<LogEntryWrapper> MatchedEvents(IEventLog logEntryWrapper, IEnumerable<LogEntryWrapper> events)
        {
            return events
                        .Where(w => w.EventID == logEntryWrapper.EventID && (logEntryWrapper.Source.Equals("Any", StringComparison.InvariantCultureIgnoreCase)
                        || (w.Source.Equals(logEntryWrapper.Source, StringComparison.InvariantCultureIgnoreCase)))).ToList();
        }

        /// <summary>
        /// A descriptor passed in is updated itself; for any other item only the first matching
        /// alert entry is changed.
        /// </summary>
        private void UpdateAlertsWithAlert(IEventLog logEntryWrapper, List<AlertDescriptor> alerts, bool onOff)
        {
            if (logEntryWrapper is AlertDescriptor)
            {
                (logEntryWrapper as AlertDescriptor).Alert = onOff;
                return;
            }

            var foundAlerts = MatchedAlerts(logEntryWrapper, alerts).ToList();
            if (foundAlerts.Count > 0)
            {
                var alertFound = foundAlerts.First();
                if (alertFound != null)
                {
                    alertFound.Alert = onOff;
                }
            }
        }

        /// <summary>
        /// Sets the flag on every displayed event the item matches, not just the first.
        /// </summary>
        private void UpdateEventsWithAlert(IEventLog logEntryWrapper, bool onOff)
        {
            if (_events != null)
            {
                var foundEvents = MatchedEvents(logEntryWrapper, _events);
                foreach (LogEntryWrapper foundEvent in foundEvents)
                {
                    foundEvent.Alert = onOff;
                }
            }
        }

        /// <summary>
        /// A LogEntryWrapper is copied into a new descriptor and a descriptor is added as is. Any
        /// other IEventLog adds no alert but still gets a filter. The filter is added only when
        /// _filters exists.
        /// </summary>
        private void AddAlertInternal(IEventLog logEntryWrapper)
        {
            LogEntryWrapper le = logEntryWrapper as LogEntryWrapper;
            if (le != null)
            {
                _alerts.Add(new AlertDescriptor()
                {
                    EventID = le.EventID,
                    Alert = le.Alert,
                    Silenced = le.Silenced,
                    Level = le.Level,
                    LogType = le.LogType,
                    Source = le.Source,
                    Description = le.Description                    
                });
            }
            else if (logEntryWrapper is AlertDescriptor)
            {
                _alerts.Add(logEntryWrapper as AlertDescriptor);                
            }

            // For ID 4625 with source Any the name is "Alert [ID:4625 Source:Any]" and the filter
            // holds only the EventId condition. RemoveAlertInternal later finds such filters by
            // these conditions.
            CustomFilter cf = new CustomFilter() { Name = string.Format("Alert [ID:{0} Source:{1}]", logEntryWrapper.EventID, logEntryWrapper.Source) };
            cf.Conditions.Add(new CustomCondition(FilterColums.EventId, Operand.Is, logEntryWrapper.EventID));

            if (!logEntryWrapper.Source.Equals("Any", StringComparison.InvariantCultureIgnoreCase))
            {
                cf.Conditions.Add(new CustomCondition(FilterColums.Source, Operand.Is, logEntryWrapper.Source));                
            }

            // For IDs 7, 9 and 11 two Level conditions are added; how several conditions combine
            // is decided by CustomFilter.
            if (IsSpecialID(logEntryWrapper.EventID))
            {
                cf.Conditions.Add(new CustomCondition(FilterColums.Level, Operand.Is, EventLogEntryType.Error));
                cf.Conditions.Add(new CustomCondition(FilterColums.Level, Operand.Is, EventLogEntryType.Warning));
            }

            AddFilter(cf);
        }

        private bool IsSpecialID(long id)
        {
            return id == 7 || id == 9 || id ==11;
        }

        /// <summary>
        /// Alerts with IsDefault set are never removed, and neither are their filters.
        /// </summary>
        private void RemoveAlertInternal(AlertDescriptor alert)
        {
            if (alert == null)
            {
                return;
            }
            
            if (_alerts != null && !alert.IsDefault)
            {
                _alerts.Remove(alert);
            }

            if (_filters != null && !alert.IsDefault)
            {
                // ToList takes a snapshot so _filters can be changed in the loop below. With
                // source Any every non-custom filter holding this EventId is removed, whatever its
                // source condition.
                var customFilters = _filters.Where(f => !f.IsCustom && f.ContainsCondition(FilterColums.EventId, alert.EventID)).ToList();
                if (!alert.Source.Equals("Any", StringComparison.InvariantCultureIgnoreCase))
                {
                    customFilters = customFilters.Where(f => f.ContainsCondition(FilterColums.Source, alert.Source)).ToList();
                }

                if (customFilters.Count() > 0)
                {
                    foreach (var cf in customFilters)
                    {
                        _filters.Remove(cf);
                    }
                }
            }
        }

        /// <summary>
        /// For each item it sets the item's flag, marks the matching displayed events, and turns on
        /// the first matching alert entry. If no entry matches, it creates one together with its
        /// filter. No entry is created while _alerts is null.
        /// </summary>
        public void AlertOn(List<IEventLog> wrappers)
        {
            foreach (var logEntryWrapper in wrappers)
            {
                Log.Debug(string.Format("Alert On - ID:{0} Source:{1}", logEntryWrapper.EventID, logEntryWrapper.Source));

                logEntryWrapper.Alert = true;

                if (_events != null)
                {
                    UpdateEventsWithAlert(logEntryWrapper, true);
                }

                if (_alerts != null)
                {

                    // Rebuilt for each item, so an alert created for an earlier item in the same
                    // call is seen by the later ones.
                    var alerts = _alerts.Select<object, AlertDescriptor>(o => o as AlertDescriptor).ToList();
                    UpdateAlertsWithAlert(logEntryWrapper, alerts, true);

                    // UpdateAlertsWithAlert changes flags but not membership, so a count of zero
                    // means no entry exists yet for this ID and source.
                    if (MatchedAlertsCount(logEntryWrapper, alerts) == 0)
                    {
                        AddAlertInternal(logEntryWrapper);
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of AlertOn: clears the flags, then removes the matched alert entry and its
        /// generated filter. A descriptor passed in removes itself, unless it is a default one.
        /// </summary>
        public void AlertOff(List<IEventLog> wrappers)
        {
            foreach (var logEntryWrapper in wrappers)
            {
                Log.Debug(string.Format("Alert Off - ID:{0} Source:{1}", logEntryWrapper.EventID, logEntryWrapper.Source));

                logEntryWrapper.Alert = false;

                // Displayed events are cleared only when _alerts exists; UpdateEventsWithAlert
                // makes its own check of _events.
                if (_alerts != null)
                {
                    UpdateEventsWithAlert(logEntryWrapper, false);
                }

                if (_alerts != null)
                {
                    var alerts = _alerts.Select<object, AlertDescriptor>(o => o as AlertDescriptor).ToList();

                    UpdateAlertsWithAlert(logEntryWrapper, alerts, false);

                    if (MatchedAlertsCount(logEntryWrapper, alerts) > 0)
                    {
                        var clearAlert = logEntryWrapper as AlertDescriptor;
                        if (clearAlert != null)
                        {
                            RemoveAlertInternal(clearAlert);
                        }
                        else
                        {
                            // The count check above guarantees at least one match, so First does
                            // not throw.
                            var foundAlert = MatchedAlerts(logEntryWrapper, alerts).First();
                            if (foundAlert != null)
                            {
                                RemoveAlertInternal(foundAlert);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes only LogEntryWrapper items from the display. The raw buffer keeps the events, so
        /// a later rebuild after a filter or silence change shows them again.
        /// </summary>
        public void Dismiss(List<IEventLog> wrappers)
        {
            if (_events != null)
            {
                foreach (var logEntryWrapper in wrappers)
                {
                    Log.Debug(string.Format("Dismiss - ID:{0} Source:{1}", logEntryWrapper.EventID, logEntryWrapper.Source));

                    var le = logEntryWrapper as LogEntryWrapper;
                    if (le != null && _events.Contains(le))
                    {
                        _events.Remove(le);
                    }
                }
            }
        }

        public void SilenceOff(List<IEventLog> wrappers)
        {
            ApplySilence(wrappers, false);
        }

        public void SilenceOn(List<IEventLog> wrappers)
        {
            ApplySilence(wrappers, true);
        }

        /// <summary>
        /// Flags every item and updates its alert entry, then rebuilds the display once for the
        /// whole batch; during that rebuild FilterAlertAndSilence drops the silenced events.
        /// </summary>
        private void ApplySilence(List<IEventLog> wrappers, bool onOff)
        {
            foreach (var logEntryWrapper in wrappers)
            {
                Log.Debug(string.Format("Silence set to {0} - ID:{1} Source:{2}", onOff, logEntryWrapper.EventID, logEntryWrapper.Source));

                logEntryWrapper.Silenced = onOff;

                if (_alerts != null)
                {
                    UpdateAlertsWithSilence(logEntryWrapper, onOff);
                }
            }

            UpdateEventsWithSilence();
        }

        /// <summary>
        /// Rebuilds the display from the buffered events on a worker thread.
        /// </summary>
        public void UpdateEventsWithSilence()
        {           
            UpdateUIItems();
        }

        /// <summary>
        /// Turning silence on makes sure an alert entry exists, because only entries are consulted
        /// when events are filtered. A LogEntryWrapper's Silenced was already set by ApplySilence,
        /// so the copied entry starts silenced. Turning it off removes a passed descriptor that is
        /// not alerting.
        /// </summary>
        private void UpdateAlertsWithSilence(IEventLog logEntryWrapper, bool onOff)
        {
            if (onOff)
            {
                int alertCount = MatchedAlertsCount(logEntryWrapper, _alerts.Select<object, AlertDescriptor>(o => o as AlertDescriptor).ToList());
                if (alertCount == 0)
                {
                    AddAlertInternal(logEntryWrapper);
                }
            }
            else if (logEntryWrapper is AlertDescriptor)
            {
                var lew = logEntryWrapper as AlertDescriptor;
                if (!lew.Alert)
                {
                    RemoveAlertInternal(lew);
                }
            }

            // A passed descriptor gets the flag even if it was just removed above.
            if (logEntryWrapper is AlertDescriptor)
            {
                (logEntryWrapper as AlertDescriptor).Silenced = onOff;
                return;
            }

            var alerts = _alerts.Select<object, AlertDescriptor>(o => o as AlertDescriptor).ToList();
            // FirstOrDefault so an item without any matching entry is left alone.
            var alert = MatchedAlerts(logEntryWrapper, alerts).FirstOrDefault();
            if (alert != null)
            {
                alert.Silenced = onOff;
            }
        }

        /// <summary>
        /// Does nothing until InitializeControls has created _servers. With ServerToEdit null the
        /// server is added; otherwise ServerToEdit is replaced by it and the next call adds again.
        /// </summary>
        public void AddServer(ServerInformation server)
        {
            if (_servers != null)
            {
                if (ServerToEdit == null)
                {
                    // Read before the add so the branch below can tell whether this is the first
                    // server.
                    bool hasServers = _servers.Count > 0;
                    // A new server's history depth follows the length of the current period.
                    server.MaxHistory = _currentPeriod.Period;
                    // With the pool empty this is -1, Remove(-1) changes nothing, and the wrapper
                    // gets index -1.
                    int nextIndex = GetNextAvailableIndex();
                    _availableServerIndexes.Remove(nextIndex);

                    // The returned ID is what events carry as ServerId and what RemoveServer
                    // passes back to the consolidator.
                    string uniqueId = _consolidator.AddServer(server);
                    _servers.Add(new ServerInfromationWrapper(nextIndex, server, uniqueId, ServerChanged));
                    _needItemsClear = true;

                    // The first server starts the poller and subscribes to historical loads, once
                    // however often all servers were removed. Later additions restart polling so
                    // the new server's events are fetched.
                    if (!hasServers)
                    {
                        StartPolling();
                        _consolidator.HistoricalDataLoaded -= _consolidator_HistoricalDataLoaded;
                        _consolidator.HistoricalDataLoaded += _consolidator_HistoricalDataLoaded;
                    }
                    else
                    {
                        ResetPolling();
                    }

                    Log.Debug(string.Format("Server added:{0}", server.Host));
                }
                else
                {

                    // UpdateServer needs ServerToEdit to be set. ResetPolling then restarts the
                    // poller with a cleared display so the edited server's events are fetched
                    // again.
                    UpdateServer(server);                    
                    ResetPolling();
                    ServerToEdit = null;

                    Log.Debug(string.Format("Server updated:{0}", server.Host));
                }

                if (_notActiveServers != null)
                {
                    // AddNotActiveServer keeps hosts unique, so at most the first match needs
                    // removing.
                    var findServer = _notActiveServers.Where(s => s.Host.Equals(server.Host, StringComparison.InvariantCultureIgnoreCase));
                    if (findServer != null && findServer.Count() > 0)
                    {
                        _notActiveServers.Remove(findServer.First());
                    }
                }
            }
        }


        /// <summary>
        /// The wrapper's index goes back to the pool before its membership is checked, and
        /// hasServers stays true unless the last server is removed.
        /// </summary>
        public void RemoveServer(ServerInfromationWrapper wrapper, out bool hasServers)
        {
            hasServers = true;
            _availableServerIndexes.Add(wrapper.ServerIndex);

            if (_servers.Contains(wrapper))
            {
                _servers.Remove(wrapper);
                _consolidator.RemoveServer(wrapper.ServerUniqueID);

                // After the last server is removed, the display and charts are emptied, the UI is
                // told there is nothing to show, the buffer is dropped and the pool is reset.
                if (_servers.Count == 0)
                {
                    if (_events != null)
                    {
                        _events.Clear();
                    }

                    if (_chartValues != null)
                    {
                        _chartValues.Clear();
                    }

                    if (_uiResponse != null)
                    {
                        _uiResponse(ControllerResponse.NoEventsToDisplay);
                    }

                    // StopPolling logs the request and empties the raw event buffer.
                    StopPolling();
                    _availableServerIndexes.Clear();
                    for (int i = 1; i <= Settings.MaxServersCount; i++)
                    {
                        _availableServerIndexes.Add(i);
                    }

                    hasServers = false;
                }
                else
                {
                    // The remaining servers are renumbered in list order. With indexes 1, 2 and 3,
                    // removing 2 gives the others 1 and 2 and leaves the pool at 3 to
                    // MaxServersCount.
                    _availableServerIndexes.Clear();
                    for (int i = 1; i <= Settings.MaxServersCount; i++)
                    {
                        _availableServerIndexes.Add(i);
                    }

                    foreach (var server in _servers)
                    {
                        var nextIndex = GetNextAvailableIndex();
                        _availableServerIndexes.Remove(nextIndex);
                        (server as ServerInfromationWrapper).ServerIndex = nextIndex;
                    }

                    ResetPolling();
                }
            }

            Log.Debug(string.Format("Server removed:{0}", wrapper.ServerName));
        }

        /// <summary>
        /// Needs ServerToEdit to be set. The consolidator registration is replaced with a fresh
        /// unique ID, and the wrapper is updated in place so it keeps its index and its list
        /// position.
        /// </summary>
        public void UpdateServer(ServerInformation serverInfo)
        {
            _needItemsClear = true;
            _consolidator.RemoveServer(ServerToEdit.ServerUniqueID);
            
            string newUniqueId = _consolidator.AddServer(serverInfo);
            ServerToEdit.UpdateServer(serverInfo, newUniqueId);
        }

        /// <summary>
        /// Creates _alerts if needed so alerts can be added before InitializeControls; the matching
        /// filter is still skipped while _filters is null.
        /// </summary>
        public void AddAlert(AlertDescriptor alert)
        {
            if (alert != null)
            {
                if (_alerts == null)
                {
                    _alerts = new ObservableCollection<object>();
                }
                
                AddAlertInternal(alert);
            }
        }

        public void AddFilter(CustomFilter filter)
        {
            if (_filters != null)
            {
                _filters.Add(filter);
            }
        }

        /// <summary>
        /// The filter object was already changed by the caller, so only a refresh is needed, and
        /// only when it is the selected one.
        /// </summary>
        internal void EditFilter(CustomFilter filter)
        {
            if (filter != null && _filters != null)
            {
                if (_selectedFilter == filter)
                {
                    ApplyFilter(filter);
                }
            }
        }

        public void RemoveFilter(CustomFilter filter)
        {
            if (_filters != null)
            {
                if (_filters.Contains(filter))
                {
                    _filters.Remove(filter);
                }
            }
        }
               
        /// <summary>
        /// Passed to every ServerInfromationWrapper as its change callback; rebuilds the display.
        /// </summary>
        public void ServerChanged()
        {
            UpdateUIItems();
        }

        /// <summary>
        /// Shows Loading, then rebuilds the display from the whole buffer on a background thread.
        /// It does nothing while the buffer is empty.
        /// </summary>
        private void UpdateUIItems()
        {
            if (_nativeEvents != null && _nativeEvents.Count > 0)
            {
                if (_uiResponse != null)
                {
                    _uiResponse(ControllerResponse.Loading);
                }

                // The worker takes the poller's name so IsThreadValid accepts it. If a new poller
                // starts meanwhile, the name no longer matches and the rebuild is discarded.
                Thread th = new Thread(new ThreadStart(() => 
                {                   
                    _needItemsClear = true;
                    // Passes the whole buffer with ignoreAlertPopup set, so showing old events
                    // again raises no alert balloon.
                    CreateUIRepresentationItems(_nativeEvents, true);
                }));
                
                th.IsBackground = true;
                if (_pollingThread != null)
                {
                    th.Name = _pollingThread.Name;
                }
                
                th.Start();
                
            }
        }

        public bool ServerExists(ServerInformation server)
        {
            // Equality is decided by ServerInformationComparer, not by reference.
            return _servers.Select<object, ServerInformation>(s => (s as ServerInfromationWrapper).Server).Contains(server, _serverComparer);
        }

        /// <summary>
        /// Builds a throwaway ServerInformation that is never added. It succeeds only when the
        /// consolidator reports an empty message, and any exception counts as a failure.
        /// </summary>
        public bool TestConnection(string host, string domain, string username, string password)
        {
            string message;
            try
            {
                _consolidator.TryConnectToEventLogServer(new DataLayer.Data.ServerInformation() { Host = host, Credentials = new UserCredentials() { Domain = domain, Name = username, Password = password } }, out message);

                return string.IsNullOrEmpty(message);
            }
            catch (Exception e)
            {
                message = e.Message;
            }

            return string.IsNullOrEmpty(message); 
        }

        public void InitializeControls(EventLogConsolidator.Controls.EditableListBox serversList, Action<Controls.ControlRequest, object> actionRequest, EventLogConsolidator.Controls.DetailedLogList eventsList, EventLogConsolidator.Controls.ChartContainerControl chartContainer, ListBox lstServerSimpleList, 
            EventLogConsolidator.Controls.EditableListBox alertsList, EventLogConsolidator.Controls.EditableListBox filtersList, ComboBox cbFilters)
        {
            // Binding happens only when serversList is given; the other controls are then used
            // without null checks.
            if (serversList != null)
            {
                if (_servers == null)
                {
                    _servers = new ObservableCollection<object>();
                }

                if (_events == null)
                {
                    _events = new ObservableCollection<LogEntryWrapper>();
                }

                if (_alerts == null)
                {
                    _alerts = new ObservableCollection<object>();
                }

                // A fresh "All Logs" filter becomes the selection on every call, while _filters is
                // created, seeded with it, only on the first call.
                _selectedFilter = new CustomFilter() { Name = "All Logs"};

                if (_filters == null)
                {
                    _filters = new ObservableCollection<CustomFilter>() { _selectedFilter };                    
                }
                                
                eventsList.Items = _events;
                serversList.Items = _servers;
                lstServerSimpleList.ItemsSource = _servers;
                chartContainer.ChartValues = _chartValues;
                alertsList.Items = _alerts;

                // All three editable lists report user actions through the same callback.
                serversList.ActionRequest = actionRequest;
                alertsList.ActionRequest = actionRequest;
                filtersList.ActionRequest = actionRequest;

                cbFilters.ItemsSource = _filters;
                cbFilters.DisplayMemberPath = "Name";
            }
        }
              
        /// <summary>
        /// Flags a full rebuild and restarts the poller only while servers exist; needs _servers to
        /// exist.
        /// </summary>
        public void ResetPolling()
        {
            _needItemsClear = true;
            
            if (_servers.Count > 0)
            {
                StartPolling();
            }
        }

        /// <summary>
        /// A foreground thread, such as the UI thread, always passes. A background thread passes
        /// only while its name equals the current poller's. After a restart, "UIPoller[a]" sees
        /// "UIPoller[b]" and returns.
        /// </summary>
        private bool IsThreadValid()
        {
            var currentThread = Thread.CurrentThread;
            return currentThread.ThreadState != ThreadState.Background || _pollingThread.Name.Equals(currentThread.Name);
        }

        /// <summary>
        /// StopPolling first empties the buffer. The new thread gets a new GUID name, which makes
        /// every check in the previous poller and its workers fail. DoNotShowMyEvents is read once
        /// per poller.
        /// </summary>
        private void StartPolling()
        {
            try
            {                
                StopPolling();

                var doNotGetMyEvents = Settings.DoNotShowMyEvents;

                _pollingThread = new Thread(new ThreadStart(delegate
                {
                    try
                    {
                        if (!IsThreadValid()) return;

                        DateTime lastPollTime = _currentPeriod.StartTime;
                        DateTime pollTime = _currentPeriod.EndTime;

                        // A poller started after an earlier poll ends its first window at the
                        // earlier of the period end and that poll's end. With _uiPollTime still at
                        // MaxValue, the period end is used.
                        pollTime = pollTime < _uiPollTime ? pollTime : _uiPollTime;
                        _uiPollTime = pollTime;

                        while (true)
                        {
                            if (!IsThreadValid()) return;

                            GetConsolidatedData(lastPollTime, pollTime, doNotGetMyEvents);
                            if (!IsThreadValid()) return;

                            _uiPollTime = pollTime;

                            // Subtracts only the Milliseconds part (0–999) of the time since the
                            // window start. With an interval of 5000 and 2.3 s elapsed, it sleeps
                            // 5000 − 300 = 4700 ms.
                            int sleepTime = Settings.UIPollingInterval - (DateTime.Now - lastPollTime).Milliseconds;
                            Thread.Sleep(sleepTime > 0 ? sleepTime : 0);
                            if (!IsThreadValid()) return;

                            // Each later window starts at the previous window's end and ends at
                            // the current time.
                            lastPollTime = pollTime;

                            pollTime = DateTime.Now;
                        }
                    }
                    catch(Exception e)
                    {
                        // Any exception ends this poller; nothing here starts another.
                        Log.Error("Poller crashed", e);
                    }
                }));

                _pollingThread.IsBackground = true;
                _pollingThread.Name = string.Format("UIPoller[{0}]", Guid.NewGuid());
                _pollingThread.Start();

                Log.Debug(string.Format("UI pollert {0} started", _pollingThread.Name));

                // Loading is posted through the Dispatcher, the same path that posts the results.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_uiResponse != null)
                    {
                        _uiResponse(ControllerResponse.Loading);
                    }
                }));
            }
            catch (Exception e)
            {
                Log.Error("Poller crashed", e);
            }

           
        }

        /// <summary>
        /// Waits in 500 ms steps, with no timeout, until the consolidator is ready. It then fetches
        /// the window, removes the user's own events and appends the rest to the buffer under the
        /// lock. After recording new sources and log names, it builds the display items for this
        /// batch only.
        /// </summary>
        private void GetConsolidatedData(DateTime lastPollTime, DateTime currentPollTime, bool doNotGetMyEvents)
        {
            while (!_consolidator.IsReady())
            {
                Thread.Sleep(500);
            }

            if (!IsThreadValid()) return;

            List<ILogEntryDescriptor> consolidatedEvents = null;
            if (_consolidator.IsReady())
            {                
                consolidatedEvents = _consolidator.GetConsolidatedEvents(lastPollTime, currentPollTime).ToList();
                consolidatedEvents = FilterMyEvents(doNotGetMyEvents, consolidatedEvents);

                if (!IsThreadValid()) return;

                lock (_itemsGetLock)
                {
                    _nativeEvents.AddRange(consolidatedEvents);
                }

                if (!IsThreadValid()) return;

                // Distinct values are checked against the list before the append, so each new
                // source is added once.
                _diffSources.AddRange(consolidatedEvents.Select<ILogEntryDescriptor, string>(ne => ne.Source).Distinct().Where(ds => !_diffSources.Contains(ds)).ToList());

                _diffLogTypes.AddRange(consolidatedEvents.Select<ILogEntryDescriptor, string>(ne => ne.EventLogName).Distinct().Where(ds => !_diffLogTypes.Contains(ds)).ToList());
            }

            if (!IsThreadValid()) return;

            CreateUIRepresentationItems(consolidatedEvents, false);
        }

        /// <summary>
        /// When enabled, keeps only events from known servers whose UserName does not contain that
        /// server's credential user name, ignoring case. With the credential "admin", an event by
        /// "DOMAIN\Admin" is dropped.
        /// </summary>
        private List<ILogEntryDescriptor> FilterMyEvents(bool doNotGetMyEvents, List<ILogEntryDescriptor> events)
        {
            if (doNotGetMyEvents && events != null && events.Count > 0)
            {
                var servers = _servers.Select<object, ServerInfromationWrapper>(s => s as ServerInfromationWrapper).ToDictionary(sw => sw.ServerUniqueID, sw => sw.Server.Credentials.Name);
                events = events.Where(e => servers.ContainsKey(e.ServerId) && !e.UserName.ToLowerInvariant().Contains(servers[e.ServerId].ToLowerInvariant())).ToList();
            }

            return events;
        }

        private List<ILogEntryDescriptor> ApplyFilters(List<ILogEntryDescriptor> nativeEvents)
        {
            List<ILogEntryDescriptor> filteredEvents = new List<ILogEntryDescriptor>();
            // The lock keeps the poller from appending while the buffer itself is being
            // enumerated.
            lock (_itemsGetLock)
            {
                filteredEvents = nativeEvents.Where(e => _selectedFilter.AcceptCondition(e)).ToList();
            }

            return filteredEvents;
        }
       
        /// <summary>
        /// Filtering, alert handling and wrapper and chart building run on the calling worker
        /// thread, and only the collection changes go to the Dispatcher. isvalid is taken before
        /// posting, so a batch from a replaced poller is dropped on arrival.
        /// </summary>
        private void CreateUIRepresentationItems(List<ILogEntryDescriptor> nativeEvents, bool ignoreAlertPopup)
        {
            if (!IsThreadValid()) return;

            var filteredEvents = ApplyFilters(nativeEvents);

            Dictionary<string, List<ChartServerInfo>> chartValues;
            string alertMessage = null;
            // Removes silenced events from filteredEvents in place, before the wrappers and charts
            // are built, so silenced events are neither shown nor counted.
            FilterAlertAndSilence(filteredEvents, out alertMessage);

            if (!IsThreadValid()) return;

            var events = GetWrappersList(filteredEvents, out chartValues);

            bool isvalid = IsThreadValid();
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!isvalid) return;                

                if (_needItemsClear)
                {
                    if (_chartValues != null && _chartValues.Count > 0)
                    {
                        _chartValues.Clear();
                    }

                    if (_events != null && _events.Count > 0)
                    {
                        _events.Clear();
                    }

                    _needItemsClear = false;
                }

                // Stays at MaxValue when the batch is empty; it is passed to the UI below.
                DateTime firstEntryTime = DateTime.MaxValue;
                if (events != null && events.Count > 0)
                {
                    firstEntryTime = events.Min(e => e.LoggedTime);
                }

                if (!isvalid) return;

                if (_events != null)
                {
                    foreach (LogEntryWrapper logEntry in events)
                    {
                        _events.Add(logEntry);
                    }
                }

                if (!isvalid) return;

                if (chartValues != null)
                {
                    // Pads each new bucket with zero-count entries for the monitored servers
                    // missing from it. With servers 1 and 2 monitored and a bucket holding only
                    // index 1, an entry for index 2 is added.
                    var servers = _servers.Select<object, ServerInfromationWrapper>(o => (ServerInfromationWrapper)o).Where(s => s.IsMonitored).ToList<ServerInfromationWrapper>();
                    foreach (var kvp in chartValues)
                    {
                        if (kvp.Value.Count < servers.Count)
                        {
                            foreach (var server in servers)
                            {

                                if (kvp.Value.Count(s => s.ServerIndex == server.ServerIndex) == 0)
                                {
                                    ChartServerInfo csi = new ChartServerInfo()
                                    {
                                        ServerDescription = server.Server.Host,
                                        ServerIndex = server.ServerIndex,
                                        ChartTimeKey = kvp.Key
                                    };
                                    kvp.Value.Add(csi);
                                }
                            }
                        }

                        // Keys are compared ignoring case. For an existing bucket the old counts
                        // are merged into the new entries, and the pair is replaced because a
                        // KeyValuePair cannot be changed in place.
                        var key = kvp.Key;
                        var foundSeries = _chartValues.Where(cv => cv.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase));
                        if (foundSeries.Count() > 0)
                        {
                            var indexToUpdate = _chartValues.IndexOf(foundSeries.First());
                            var keyValuePair = _chartValues[indexToUpdate];
                            foreach (var item in keyValuePair.Value)
                            {
                                // Old entries for server indexes absent from the new bucket are
                                // not carried over.
                                var serCharts = kvp.Value.Where(sv => sv.ServerIndex == item.ServerIndex);
                                if (serCharts.Count() > 0)
                                {
                                    serCharts.First().AddEvents(item);
                                }
                            }

                            _chartValues[indexToUpdate] = kvp;
                        }
                        else
                        {
                            _chartValues.Add(kvp);
                        }                        
                    }
                }                

                // The balloon appears only for new poll batches in which an alerting entry
                // matched.
                if (isvalid && !ignoreAlertPopup && !string.IsNullOrEmpty(alertMessage))
                {
                    AlertNotificationHelper.AlertNotifyIcon();
                    AlertNotificationHelper.ShowAlertBalloon("New events received", alertMessage);
                }

                if (isvalid && _uiResponse != null)
                {                    
                    // Reports the total displayed count, the last poll end, this batch's earliest
                    // time, and whether the chart is empty.
                    _uiResponse(ControllerResponse.ResultsReady, _events.Count(), _uiPollTime, firstEntryTime, _chartValues == null || _chartValues.Count <= 0);
                }
            }));              
        }

        /// <summary>
        /// Only entries with Alert or Silenced set are used, and events are matched by InstanceId
        /// and source. Silenced wins over Alert. With two alerting matches, 100 and 200, the
        /// message is "Events 100,200 received".
        /// </summary>
        private void FilterAlertAndSilence(List<ILogEntryDescriptor> filteredEvents, out string alertMessage)
        {
            alertMessage = string.Empty;

            List<string> matchedEvents = new List<string>();

            var alerts = _alerts.Select<object, AlertDescriptor>(a => a as AlertDescriptor).ToList();

            foreach (var alert in alerts)
            {
                if (alert.Alert || alert.Silenced)
                {
                    var foundEvents = filteredEvents.Where(e => e.InstanceId == alert.EventID && (alert.Source.Equals("Any", StringComparison.InvariantCultureIgnoreCase)
                        || (alert.Source.Equals(e.Source, StringComparison.InvariantCultureIgnoreCase)))).ToList();

                    if (foundEvents.Count > 0)
                    {
                        if (alert.Silenced)
                        {
                            // Removes from the caller's list, which CreateUIRepresentationItems
                            // then turns into wrappers.
                            foundEvents.ForEach(item => filteredEvents.Remove(item));
                        }
                        else if (alert.Alert)
                        {
                            matchedEvents.Add(alert.EventID.ToString());
                        }
                    }
                }
            }

            if (matchedEvents.Count == 1)
            {
                alertMessage = string.Format("Event {0} received", matchedEvents[0]);
            }
            else if (matchedEvents.Count > 1)
            {
                alertMessage = string.Format("Events {0} received", string.Join(",", matchedEvents.ToArray()));
            }
        }

        /// <summary>
        /// Skips events from unknown or unmonitored servers. Each remaining event gets a wrapper
        /// with its alert flag, and its counts go to the bucket that holds its TimeWritten. Buckets
        /// are grouped by time key, then by server index.
        /// </summary>
        private List<LogEntryWrapper> GetWrappersList(List<ILogEntryDescriptor> list, out Dictionary<string, List<ChartServerInfo>> chartValues)
        {
            chartValues = new Dictionary<string, List<ChartServerInfo>>();
            List<LogEntryWrapper> retVal = new List<LogEntryWrapper>();

            var servers = _servers.Select<object, ServerInfromationWrapper>(o => (ServerInfromationWrapper)o).Where(s => s.IsMonitored).ToList<ServerInfromationWrapper>();

            TimeSpan interval = _currentPeriod.Interval;
            string timeFormat = GetTimeFormat(_currentPeriod.Interval);

            if (servers.Count > 0 && list != null && list.Count > 0)
            {
                var alerts = _alerts.Select<object, AlertDescriptor>(a => a as AlertDescriptor).ToList();

                foreach (var e in list)
                {
                    // Events are tied to servers through the unique ID the consolidator returned
                    // in AddServer.
                    var foundServer = servers.Where(s => s.ServerUniqueID.Equals(e.ServerId)).ToList();
                    if (foundServer.Count > 0)
                    {

                        ServerInfromationWrapper server = foundServer.First();
                        LogEntryWrapper wrapper = new LogEntryWrapper(e, server);
                        wrapper.Alert = MatchedAlertsCount(wrapper, alerts) > 0;
                        retVal.Add(wrapper);

                        ChartServerInfo chartServerInfo = new ChartServerInfo()
                        {
                            ServerDescription = server.Server.Host,
                            ServerIndex = server.ServerIndex,
                            ChartTimeKey = new DateTime(interval.Ticks * (e.TimeWritten.Ticks / interval.Ticks)).ToString(timeFormat)
                        };

                        UpdateEventsCount(chartServerInfo, e);

                        string timePeriodKey = chartServerInfo.ChartTimeKey;
                        // A second event for the same bucket and server is merged into the
                        // existing entry, so each bucket holds one entry per server.
                        if (chartValues.ContainsKey(timePeriodKey))
                        {
                            var chartList = chartValues[timePeriodKey].Where(csi => csi.ServerIndex == chartServerInfo.ServerIndex);
                            if (chartList.Count() > 0)
                            {
                                chartList.First().AddEvents(chartServerInfo);
                            }
                            else
                            {
                                chartValues[timePeriodKey].Add(chartServerInfo);
                            }
                        }
                        else
                        {
                            chartValues.Add(timePeriodKey, new List<ChartServerInfo>() { chartServerInfo });
                        }
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// A 10-minute interval uses the long-time pattern and a one-day interval uses month/day.
        /// Any other interval uses month/day with the 12-hour hour and an AM/PM designator.
        /// </summary>
        private string GetTimeFormat(TimeSpan timeSpan)
        {
            if (timeSpan == TimeSpan.FromMinutes(10))
            {
                return "T";
            }
            else if (timeSpan == TimeSpan.FromDays(1))
            {
                return "M/d";
            }

            return "M/d h tt";
        }

        /// <summary>
        /// Error and FailureAudit count as critical, Information and SuccessAudit as ok, and
        /// Warning as warn; any other entry type is not counted.
        /// </summary>
        private void UpdateEventsCount(ChartServerInfo chartServerInfo, ILogEntryDescriptor e)
        {
            switch (e.EntryType)
            {
                case EventLogEntryType.Error:
                case EventLogEntryType.FailureAudit:
                    chartServerInfo.CriticalEvents++;
                    break;

                case EventLogEntryType.Information:
                case EventLogEntryType.SuccessAudit:
                    chartServerInfo.OkEvents++;
                    break;

                case EventLogEntryType.Warning:
                    chartServerInfo.WarnEvents++;
                    break;
            }
        }

        /// <summary>
        /// Only logs the request and empties the buffer under the lock; a running poller exits once
        /// a newer poller replaces its name.
        /// </summary>
        public void StopPolling()
        {
            if (_pollingThread != null)
            {
                Log.Debug(string.Format("UI poller {0} requested for stop", _pollingThread.Name));
            }

            lock (_itemsGetLock)
            {
                _nativeEvents.Clear();
            }
        }

        /// <summary>
        /// Shuts the consolidator down and detaches the historical-load handler; the poller is a
        /// background thread, so it does not keep the process alive.
        /// </summary>
        public void Dispose()
        {
            if (_consolidator != null)
            {
                _consolidator.Shutdown();
                _consolidator.HistoricalDataLoaded -= _consolidator_HistoricalDataLoaded;
            }
        }
    }
}
