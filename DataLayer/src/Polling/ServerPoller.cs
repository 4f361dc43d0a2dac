/*
 * Coordinates event log polling for one host. Initialize starts a background thread that probes
 * which API works, lists the host's logs, creates either one EventLogPollerEx for all logs or one
 * EventLogPoller per log, and initializes them. Each poller reports status changes back here.
 * Ready and ResultsReady merge its events into a shared list and schedule its next poll, while
 * Error raises EventLogPollerError and replaces the poller. Per-stage counters track which pollers
 * still owe historical data, and Initialize must run before Shutdown because it creates the
 * scheduler.
 */
namespace DataLayer.Polling
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Security.Principal;
    using System.Threading;

    using DataLayer.Data;
    using DataLayer.Helpers;

    class ServerPoller
    {
        /// <summary>
        /// Counted per poller UniqueId: the tenth error for the same id reaches the limit, so one
        /// id is recreated at most nine times.
        /// </summary>
        private const int MaximumRestarts = 10;

        private readonly ServerInformation _serverInformation;
        private readonly object _allEventsLock = new object();
        /// <summary>
        /// Events merged from all pollers and read by GetEvents. They are accessed only under
        /// _allEventsLock and trimmed to the last month after each collection.
        /// </summary>
        private readonly List<ILogEntryDescriptor> _allEvents = new List<ILogEntryDescriptor>();
        private readonly List<EventLogPollerBase> _pollers = new List<EventLogPollerBase>();
        private readonly object _pollersLock = new object();
        private readonly object _historyLock = new object();
        private bool _isHistoryEnabled = true;
        /// <summary>
        /// Cleared by Shutdown; PollSingle checks it, so polls that are already scheduled do
        /// nothing afterwards.
        /// </summary>
        private bool _pollingEnabled = true;
        /// <summary>
        /// For each historical stage, the number of pollers that have still to report it. It is set
        /// to the poller count in InitializeInternal and only ever decreased.
        /// </summary>
        private Dictionary<PollerHistoricalStatus, int> _pollersHistoryLoad = new Dictionary<PollerHistoricalStatus, int>();
        /// <summary>
        /// Oldest date reported per stage, starting at DateTime.MaxValue so the first report always
        /// replaces it.
        /// </summary>
        private Dictionary<PollerHistoricalStatus, DateTime> _pollersMinDates = new Dictionary<PollerHistoricalStatus, DateTime>();
        private PollerStatus _status;
        /// <summary>
        /// Stages announced through HistoricalDataLoaded, in order. A counter only decreases and
        /// the event fires on its step to zero, so each stage appears at most once.
        /// </summary>
        private readonly List<PollerHistoricalStatus> _reportedHistory = new List<PollerHistoricalStatus>();
        /// <summary>
        /// Restart attempts per poller UniqueId; entries are never reset, so a count covers the
        /// whole life of this object.
        /// </summary>
        private readonly Dictionary<string, int> _restarts = new Dictionary<string, int>();
        private object _restartsLock = new object();

        public event StatusChangedEventHandler StatusChanged;
        public event HistoricalDataLoadedEventHandler HistoricalDataLoaded;
        public event EventLogPollerErrorEventHandler EventLogPollerError;

        private ServerPoller()
        {
        }

        public ServerPoller(ServerInformation hostInfo, bool isHistoryEnabled)
        {
            _serverInformation = hostInfo;
            _isHistoryEnabled = isHistoryEnabled;
            // Also passed to pollers and the scheduler; e.g. host srv01 gives SP[srv01].
            UniqueId = "SP[" + hostInfo.Host + "]";
            // No handler can be subscribed yet inside the constructor, so any StatusChanged raised
            // here reaches nobody.
            Status = PollerStatus.Created;
        }

        public string UniqueId { get; private set; }

        public PollerStatus Status
        {
            get
            {
                return this._status;
            }
            private set
            {
                // StatusChanged is raised only on a real change and on whichever thread sets the
                // value, which may be the init thread or a thread that raised a poller event.
                bool statusChanged = _status != value;
                this._status = value;
                if (statusChanged) OnStatusChanged(new StatusChangedEventArgs(value));
            }
        }

        /// <summary>
        /// Returns a copy built under _pollersLock, so callers can use it without holding the lock.
        /// </summary>
        public Dictionary<string, PollerStatus> GetEventLogPollerStates()
        {
            var states = new Dictionary<string, PollerStatus>();

            lock (_pollersLock)
            {
                foreach (EventLogPollerBase poller in _pollers)
                    states.Add(poller.UniqueId, poller.Status);
            }
            return states;
        }

        public void Initialize()
        {
            // The impersonation scope covers only creating and starting the thread.
            // InitializeInternal runs on that thread and may still be working after the
            // impersonator is disposed.
            using (AdImpersonator impersonator = new AdImpersonator(
                _serverInformation.Credentials.Domain,
                _serverInformation.Credentials.Name,
                _serverInformation.Credentials.Password))
            {
                Status = PollerStatus.Initializing;
                // The scheduler exists only from this point on; Shutdown and the Ready and
                // ResultsReady handling both use it.
                _scheduler = new PollScheduler(this.UniqueId);
                // A host that cannot be read leaves this poller in Error instead of ending the
                // process.
                Thread initThread = new Thread(() =>
                {
                    try
                    {
                        InitializeInternal();
                    }
                    catch (Exception e)
                    {
                        Logging.Log.Error("Cannot initialize " + UniqueId, e);
                        Status = PollerStatus.Error;
                    }
                });
                initThread.Name = "Init thread for ServerPoller " + this.UniqueId;
                initThread.IsBackground = true;
                initThread.Start();
            }
        }

        public void Shutdown()
        {
            Logging.Log.Info("Shutting down");
            _pollingEnabled = false;
            _scheduler.Stop();
            // Handlers are detached before the list is cleared, so later events from these pollers
            // no longer reach this object.
            lock (_pollersLock)
            {
                foreach (EventLogPollerBase logPoller in _pollers)
                {
                    logPoller.StatusChanged -= logPoller_StatusChanged;
                    logPoller.HistoricalDataLoaded -= logPoller_HistoricalDataLoaded;
                }
                _pollers.Clear();
            }
            Status = PollerStatus.Stopped;
       }

        /// <summary>
        /// Waits until every poller reports IsUpToDate for endDate, rechecking every 500 ms and
        /// sleeping at least once even when there are no pollers. It then returns the events whose
        /// TimeWritten lies within both bounds inclusive, e.g. for 10:00 to 11:00 an event written
        /// at 11:00 is included.
        /// </summary>
        public List<ILogEntryDescriptor> GetEvents(DateTime startDate, DateTime endDate)
        {
            bool pollersUpToDate = false;
            while (!pollersUpToDate)
            {
                lock (_pollersLock)
                {
                    pollersUpToDate = _pollers.All(p => p.IsUpToDate(endDate));
                }
                Thread.Sleep(500);
            }
            
            List<ILogEntryDescriptor> result;
            lock (_allEventsLock)
            {
                result = _allEvents.Where(ev => ev.TimeWritten >= startDate && ev.TimeWritten <= endDate).ToList();
            }
            return result;
        }

        /// <summary>
        /// Subscribers get a snapshot of the failing poller's error, log name and ids, and the
        /// poller is then restarted whether or not anyone is subscribed.
        /// </summary>
        protected void OnEventLogPollerError(EventLogPollerBase poller)
        {
            EventLogPollerErrorEventHandler handler = this.EventLogPollerError;
            if (handler != null)
            {
                EventLogPollerErrorEventArgs args = new EventLogPollerErrorEventArgs();
                args.Error = poller.LastError;
                args.EventLogName = poller.LogName;
                args.EventLogPollerId = poller.UniqueId;
                args.MachineName = _serverInformation.Host;
                args.ServerPollerId = UniqueId;
                handler(this, args);
            }
            RestartPoller(poller);
        }

        /// <summary>
        /// Counts the attempt, then either replaces the poller with a fresh one of the type the
        /// current API probe selects, handing over its progress, or, once the limit is reached,
        /// gives up on it.
        /// </summary>
        private void RestartPoller(EventLogPollerBase poller)
        {
            Logging.Log.Warn("Restarting EventLogPoller " + poller.UniqueId);
            lock (_restartsLock)
            {
                if (_restarts.ContainsKey(poller.UniqueId))
                    _restarts[poller.UniqueId]++;
                else
                    _restarts.Add(poller.UniqueId, 1);
                Logging.Log.Warn("Number of attempted restarts of " + poller.UniqueId + " so far: " + _restarts[poller.UniqueId] + "/" + MaximumRestarts);
                // At the limit the failed poller stays in _pollers with its handlers attached.
                // Every stage counter still above zero is decreased by one, so the remaining
                // stages can complete without this poller's report; e.g. a counter of 2 drops to
                // 1.
                if (ServerPoller.MaximumRestarts <= _restarts[poller.UniqueId])
                {
                    lock (_historyLock)
                    {
                        // Keys are copied first so that the loop runs over a snapshot while values
                        // in the dictionary are being written.
                        List<PollerHistoricalStatus> pollerHistoricalStatusList = new List<PollerHistoricalStatus>(_pollersHistoryLoad.Keys);
                    
                        foreach (PollerHistoricalStatus pollerHistoricalStatus in pollerHistoricalStatusList)
                        { 
                                // for remaining (not informed) poller update counter  
                                if (_pollersHistoryLoad[pollerHistoricalStatus] > 0)
                                {
                                    // decrease count of remaining events to load
                                    _pollersHistoryLoad[pollerHistoricalStatus] -= 1;
                                    // test for complete case - no more pollers need load data
                                    if (_pollersHistoryLoad[pollerHistoricalStatus] == 0 &&
                                        _pollersMinDates.ContainsKey(pollerHistoricalStatus))
                                    {
                                        // inform that all pollers did their work
                                        OnHistoricalDataLoaded(new HistoricalDataLoadedEventArgs(
                                            pollerHistoricalStatus,
                                            _pollersMinDates[pollerHistoricalStatus]));
                                    }
                            }
                    }
                    return;                   
                    }
                }
            }

            // The old poller is detached and removed first, so events it still raises are no
            // longer handled here.
            poller.StatusChanged -= logPoller_StatusChanged;
            poller.HistoricalDataLoaded -= logPoller_HistoricalDataLoaded;
            lock (_pollersLock)
            {
                _pollers.Remove(poller);
            }
            EventLogPollerBase newpoller = null;
                
            // OS analysis
            // 2k8 or 7 use new api
            // 2k3 or XP load old api
            if (OSHelper.UseNewApi(
                    this._serverInformation.Host,
                    this._serverInformation.Credentials.Domain,
                    this._serverInformation.Credentials.Name,
                    this._serverInformation.Credentials.Password))
            {
                // With the newer API the replacement covers all available logs, not just the
                // failed poller's LogName.
                newpoller = new EventLogPollerEx(UniqueId, _serverInformation, _availableLogs, _isHistoryEnabled);
            }
            else
            {
                newpoller = new EventLogPoller(UniqueId, _serverInformation, poller.LogName, _isHistoryEnabled);
            }
            lock (_pollersLock)
            {
                _pollers.Add(newpoller);
            }
            // Handlers are attached before Initialize, so the new poller's first status changes
            // and history reports are handled.
            newpoller.StatusChanged += logPoller_StatusChanged;
            newpoller.HistoricalDataLoaded += logPoller_HistoricalDataLoaded;
            
            if (poller != null)
            {
                // Passes on the old poller's counts of loaded initialization and history events,
                // its last history date and its last poll time.
                newpoller.InitDataForRestart(poller.InitializationEventsLoaded, poller.HistoryEventsLoaded, poller.LastHistoryDate, poller.LastPoll);
            }
            newpoller.Initialize();
        }

        /// <summary>
        /// Under _historyLock, counts the reporting poller off for its stage and keeps the earliest
        /// OldestDate. At zero it collects that poller's events, which also takes _allEventsLock,
        /// and announces the stage. E.g. two pollers reporting 3 and 5 hours ago take the counter
        /// 2, 1, 0, and the event carries 5 hours ago. Stages missing from the dictionaries are
        /// ignored.
        /// </summary>
        public void logPoller_HistoricalDataLoaded(object sender, HistoricalDataLoadedEventArgs e)
        {
            EventLogPollerBase poller = sender as EventLogPollerBase;
            lock (_historyLock)
            {
                if (_pollersHistoryLoad.ContainsKey(e.NewStatus) &&
                    this._pollersMinDates.ContainsKey(e.NewStatus))
                {
                    // decrease count of remaining events to load
                    _pollersHistoryLoad[e.NewStatus] -= 1;
                    // check if this poller is oldest from all
                    if (_pollersMinDates[e.NewStatus] > e.OldestDate)
                        _pollersMinDates[e.NewStatus] = e.OldestDate;
                    // test for complete case - no more pollers need load data
                    if (_pollersHistoryLoad[e.NewStatus] == 0)
                    {
                        // get data from it
                        CollectResults(poller);
                        // inform that all pollers did their work
                        OnHistoricalDataLoaded(
                            new HistoricalDataLoadedEventArgs(
                                e.NewStatus,
                                _pollersMinDates[e.NewStatus]));
                    }
                }
            }
        }

        /// <summary>
        /// Handlers run synchronously on the thread that changed Status.
        /// </summary>
        protected void OnStatusChanged(StatusChangedEventArgs statusChangedEventArgs)
        {
            Logging.Log.Debug("Status changed: " + statusChangedEventArgs.NewStatus);
            StatusChangedEventHandler handler = StatusChanged;
            if (handler != null) handler(this, statusChangedEventArgs);
        }

        /// <summary>
        /// Subscribers run while _historyLock is held. The lock is reentrant, so a handler can call
        /// GetReportedHistory on the same thread, but other threads needing the lock wait until the
        /// handlers return.
        /// </summary>
        protected void OnHistoricalDataLoaded(HistoricalDataLoadedEventArgs historicalDataLoadedArgs)
        {
            Logging.Log.Debug("Historical data loaded changed: " + historicalDataLoadedArgs.NewStatus);
            // Both callers hold _historyLock.
            _reportedHistory.Add(historicalDataLoadedArgs.NewStatus);
            HistoricalDataLoadedEventHandler handler = HistoricalDataLoaded;
            if (handler != null) handler(this, historicalDataLoadedArgs);
        }

        /// <summary>
        /// The historical statuses this server has announced so far.
        /// </summary>
        public List<PollerHistoricalStatus> GetReportedHistory()
        {
            // A copy is returned, so the caller's list does not change as further stages are
            // announced.
            lock (_historyLock)
            {
                return new List<PollerHistoricalStatus>(_reportedHistory);
            }
        }

        /// <summary>
        /// Runs once per instance on the init thread; the log list always comes from the classic
        /// EventLog API, whichever API the pollers then use.
        /// </summary>
        private void InitializeInternal()
        {
            bool useNewApi = OSHelper.UseNewApi(
                this._serverInformation.Host,
                this._serverInformation.Credentials.Domain,
                this._serverInformation.Credentials.Name,
                this._serverInformation.Credentials.Password);
            _availableLogs = new List<String>();
            // A log's display name is used where it can be read, with its internal Log name as the
            // fallback on a SecurityException. An exception from GetEventLogs ends initialization
            // and puts this poller in Error.
            var deprecatedLogs = EventLog.GetEventLogs(this._serverInformation.Host);
            foreach (var item in deprecatedLogs)
            {
                try
                {
                    _availableLogs.Add(item.LogDisplayName);
                }catch (System.Security.SecurityException)
                {
                    _availableLogs.Add(item.Log);
                }
                item.Dispose();
            }    
            // The newer API gets a single poller for all logs and the older one gets one poller
            // per log, which sets how many reports each history stage waits for.
            if (useNewApi)
            {
                //Data layer capabilities for 2008R2 servers
                var poller = new EventLogPollerEx(
                    UniqueId,
                    _serverInformation,
                    _availableLogs,
                    _isHistoryEnabled);
                lock (_pollersLock)
                {
                    _pollers.Add(poller);
                }
                poller.StatusChanged += logPoller_StatusChanged;
                poller.HistoricalDataLoaded += logPoller_HistoricalDataLoaded;
            }
            else
            {
                //Data layer capabilities before 2008R2 servers
                foreach (string log in _availableLogs)
                {
                    var poller = new EventLogPoller(
                        UniqueId,
                        _serverInformation,
                        log,
                        _isHistoryEnabled);
                    lock (_pollersLock)
                    {
                        _pollers.Add(poller);
                    }
                    poller.StatusChanged += logPoller_StatusChanged;
                    poller.HistoricalDataLoaded += logPoller_HistoricalDataLoaded;
                }
            }
            // Prepare counters for logs with event history pool
            int pollersCount = _pollers.Count;                
            // E.g. 5 logs under the older API give a count of 5 per stage, and the newer API gives
            // 1. The counters are filled before any poller is initialized, because history reports
            // for missing stages are ignored. Add throws ArgumentException if this runs twice.
            foreach (PollerHistoricalStatus historicalStatus in Enum.GetValues(typeof (PollerHistoricalStatus)))
            {
                _pollersHistoryLoad.Add(historicalStatus, pollersCount);
                _pollersMinDates.Add(historicalStatus, DateTime.MaxValue);
            }

            lock(_pollersLock)
            {
                foreach (EventLogPollerBase logPoller in _pollers)
                {
                    logPoller.Initialize();
                }
            }
            
            // Set after every poller's Initialize call returns, replacing any status that poller
            // callbacks set in the meantime.
            Status = PollerStatus.Ready;
        }
        
        /// <summary>
        /// Created and Initializing mark this poller Initializing. Ready and ResultsReady collect
        /// the events and schedule the next poll one polling interval from now, 30 seconds by
        /// default. ReadingData changes nothing, and Error reports and restarts the poller. Any
        /// other value throws on the thread that raised the event.
        /// </summary>
        private void logPoller_StatusChanged(object sender, StatusChangedEventArgs e)
        {
            EventLogPollerBase logPoller = (EventLogPollerBase)sender;
            switch (e.NewStatus)
            {
                case PollerStatus.Created:
                    Status = PollerStatus.Initializing;
                    return;
                case PollerStatus.Initializing:
                    Status = PollerStatus.Initializing;
                    return;
                case PollerStatus.Ready:
                    CollectResults(logPoller);
                    PollTask newTask = new PollTask() { EventLogPollerId = logPoller.UniqueId,
                        PollCallback = PollSingle };
                    _scheduler.SchedulePoll(newTask, DateTime.Now + _serverInformation.PollingInterval);
                    return;
                case PollerStatus.ReadingData:
                    return;
                case PollerStatus.ResultsReady:
                    CollectResults(logPoller);
                    PollTask newTask1 = new PollTask() { EventLogPollerId = logPoller.UniqueId,
                        PollCallback = PollSingle };
                    _scheduler.SchedulePoll(newTask1, DateTime.Now + _serverInformation.PollingInterval);
                    return;
                case PollerStatus.Error:
                    OnEventLogPollerError(logPoller);
                    return;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Appends whatever the poller's Collect returns, logs how many events were added, sets
        /// this poller's Status to ResultsReady and then trims old events.
        /// </summary>
        private void CollectResults(EventLogPollerBase poller)
        {
            Logging.Log.Debug("Collecting results from " + poller.UniqueId);
            long numberOfEventsBefore = 0;
            lock (_allEventsLock)
            {
                numberOfEventsBefore = _allEvents.Count;
                _allEvents.AddRange(poller.Collect());
                Logging.Log.Info("Added " + (_allEvents.Count-numberOfEventsBefore) 
                    + " events from " + poller.UniqueId);
            }
            Status = PollerStatus.ResultsReady;
            CleanupOldEvents();
        }

        private void CleanupOldEvents()
        {
            lock (_allEventsLock)
            {
                // Uses local time, and AddMonths clamps the day, e.g. going back from a 31st into
                // a 30-day month gives the 30th.
                DateTime clearDate = DateTime.Now.AddMonths(-1);                
                _allEvents.RemoveAll(e => e.TimeWritten < clearDate);
            }
        }
        
        private PollScheduler _scheduler;
        /// <summary>
        /// Filled by InitializeInternal and reused by RestartPoller when it builds a poller for all
        /// logs.
        /// </summary>
        private List<String> _availableLogs;

        /// <summary>
        /// The scheduler passes only a poller id, so the poller is looked up at poll time, and a
        /// task whose poller was removed finds nothing.
        /// </summary>
        private void PollSingle(string pollerId)
        {
            Logging.Log.Debug("Poll requested for " + pollerId);
            if (!_pollingEnabled)
            {
                Logging.Log.Warn("Polling not enabled. Returning.");
                return;
            }
            EventLogPollerBase poller;
            lock (_pollersLock)
            {
                poller = _pollers.FirstOrDefault(p => p.UniqueId == pollerId);
            }
            // Be safe and don't bombard with exceptions
            if (poller == null)
            {
                Logging.Log.Warn("Cannot poll on poller with ID " + pollerId + ". Poller was not created or has been removed.");
                return;
            }

            poller.Poll();
        }
        
        /// <summary>
        /// Returns false when there are no pollers or any poller is still Created or Initializing.
        /// A poller in Error counts as ready, and so does this one once its initialization failed.
        /// </summary>
        public bool IsReady()
        {
            lock (_pollersLock)
            {
                // With no pollers, e.g. before the init thread has created them, readiness falls
                // back to whether this poller itself is in Error.
                if (_pollers != null && _pollers.Count > 0)
                {
                    return _pollers.All(eventPoller => eventPoller.Status == PollerStatus.Ready ||
                                                eventPoller.Status == PollerStatus.ResultsReady ||
                                                eventPoller.Status == PollerStatus.ReadingData ||
                                                eventPoller.Status == PollerStatus.Error);
                }
            }
            return Status == PollerStatus.Error;
        }
    }
}
