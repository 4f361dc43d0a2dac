/*
 * Combines one ServerPoller per added server into a single event source. AddServer creates, wires
 * and initializes a poller, GetConsolidatedEvents merges and time-sorts the events of every
 * poller, and RemoveServer or Shutdown detach and stop them. Poller errors are logged and raised
 * again as this object's EventLogPollerError. Each HistoricalDataLoaded report counts down a
 * per-status counter that AddServer raised once per poller; at zero, one combined event with the
 * oldest date seen for that status is raised. The pollers map and the history counters have
 * separate locks, and the constructor may open and archive a local cache database through
 * DatabaseHelper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DataLayer.Data;
using DataLayer.Helpers;
using static DataLayer.Logging;
using System.IO;
using System.Reflection;
using System.Threading;

namespace DataLayer.Polling
{
    /// <summary>
    /// Poller callbacks can arrive on thread-pool threads (the history loader of EventLogPollerEx
    /// runs there), so the dictionaries below are read and written under _pollersLock or
    /// _historyLock.
    /// </summary>
    public class Consolidator : IEventLogConsolidator
    {
        /// <summary>
        /// Name of the per-user cache database and also of the template copied from the assembly's
        /// folder when that database does not exist yet.
        /// </summary>
        private const string DBFileName = "EventLogConsolidator.events";
        public event EventLogPollerErrorEventHandler EventLogPollerError;
        public event HistoricalDataLoadedEventHandler HistoricalDataLoaded;
        private readonly Object _pollersLock = new Object();
        /// <summary>
        /// Guards _pollersHistoryLoad and _pollersMinDates; AddServer and RemoveServer take it
        /// after releasing _pollersLock, never nested inside it.
        /// </summary>
        private readonly Object _historyLock = new Object();
        private readonly Dictionary<string, ServerPoller> _pollers = new Dictionary<string, ServerPoller>();
        private bool _isHistoryEnabled = true;
        /// <summary>
        /// Per status, how many pollers have not reported it yet. Example: two servers give
        /// LastWeekLoaded a count of 2; the first report leaves 1, the second reaches 0 and raises
        /// the combined event.
        /// </summary>
        private Dictionary<PollerHistoricalStatus, int> _pollersHistoryLoad = new Dictionary<PollerHistoricalStatus, int>();
        /// <summary>
        /// Per status, the oldest date any poller has reported. It is seeded with
        /// DateTime.MaxValue, so the first report always replaces it.
        /// </summary>
        private Dictionary<PollerHistoricalStatus, DateTime> _pollersMinDates = new Dictionary<PollerHistoricalStatus, DateTime>();

        /// <summary>
        /// isCachingEnabled switches DatabaseHelper caching for the whole process; isHistoryEnabled
        /// is handed to every poller that AddServer creates later.
        /// </summary>
        public Consolidator(bool isCachingEnabled, bool isHistoryEnabled)
        {
            _isHistoryEnabled = isHistoryEnabled;
            DatabaseHelper.SetCaching(isCachingEnabled);
            // A database is opened only if DatabaseHelper has none open, so a later Consolidator
            // reuses the one already open.
            if (isCachingEnabled && !DatabaseHelper.IsDbOpen)
            {
                var dbDirectory = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Valtemex"), "ELC");
                if (!Directory.Exists(dbDirectory))
                {
                    Directory.CreateDirectory(dbDirectory);
                }
                var dbPath = Path.Combine(dbDirectory, DBFileName);
                // A missing database is seeded from the template next to this assembly. Without
                // the template no file exists, the check below fails and OpenDB is never called.
                if (!File.Exists(dbPath))
                {
                    var templateDBPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), DBFileName);
                    if (File.Exists(templateDBPath))
                    {
                        File.Copy(templateDBPath, dbPath);
                    }
                    else
                    {
                        Log.Warn("Caching database template is missed");
                    }
                }
                if (File.Exists(dbPath))
                {
                    DatabaseHelper.OpenDB(dbPath);
                    // Archiving of data older than one month runs on a thread-pool thread so the
                    // constructor does not wait for it.
                    ThreadPool.QueueUserWorkItem(o => DatabaseHelper.ArchiveData(DateTime.Now.AddMonths(-1)));
                }
            }
        }

        /// <summary>
        /// Defaults: no caching, history enabled.
        /// </summary>
        public Consolidator() : this(false, true)
        {
        }

        /// <summary>
        /// Returns the poller's UniqueId, the key used by RemoveServer and GetInternalPollerStates.
        /// Handlers and counters are set up before Initialize: a report arriving earlier would hit
        /// a missing key and be ignored, or bring another poller's count to zero too soon.
        /// </summary>
        public string AddServer(ServerInformation serverInfo)
        {
            Log.Info("Adding server " + serverInfo.Host);
            var serverPoller = new ServerPoller(serverInfo, _isHistoryEnabled);
            RegisterEvents(serverPoller);
            lock (_pollersLock)
            {
                // Adding the same UniqueId twice throws ArgumentException here.
                _pollers.Add(serverPoller.UniqueId, serverPoller);
            }
            lock (_historyLock)
            {
                // Every PollerHistoricalStatus value gets an entry, so even the first poller's
                // reports find a counter.
                var statuses = Enum.GetValues(typeof(PollerHistoricalStatus));
                foreach (var status in statuses)
                {
                    var typedStatus = (PollerHistoricalStatus)status;
                    if (!_pollersMinDates.ContainsKey(typedStatus))
                    {
                        // Min dates are only seeded here, never reset, so a date reported earlier
                        // still counts.
                        _pollersMinDates.Add(typedStatus, DateTime.MaxValue);
                    }
                    if (!_pollersHistoryLoad.ContainsKey(typedStatus))
                    {
                        _pollersHistoryLoad.Add(typedStatus, 1);
                    }
                    else
                    {
                        _pollersHistoryLoad[typedStatus]++;
                    }
                }
            }
            serverPoller.Initialize();
            return serverPoller.UniqueId;
        }

        /// <summary>
        /// The poller is detached and shut down under _pollersLock, and the counters are corrected
        /// afterwards. An unknown ID is only logged; if no pollers remain, the counters are still
        /// cleared.
        /// </summary>
        public void RemoveServer(string serverId)
        {
            int pollersCount = 0;
            ServerPoller removed = null;
            lock (_pollersLock)
            {
                if (_pollers.ContainsKey(serverId))
                {
                    var poller = _pollers[serverId];
                    _pollers.Remove(serverId);
                    // Handlers are removed before Shutdown, so nothing the poller raises while
                    // stopping reaches this object.
                    UnregisterEvents(poller);
                    poller.Shutdown();
                    removed = poller;
                }
                else
                {
                    Log.Warn("Cannot remove poller " + serverId + ". The ID does not exist.");
                }
                pollersCount = _pollers.Count;
            }
            // Read before _historyLock is taken: the poller holds its own lock while it raises.
            var reported = removed == null ? null : removed.GetReportedHistory();
            // The history counters are cleared only once the last poller is gone. The min dates
            // are kept. Until then, a removed poller stops counting for the statuses it has not
            // reported.
            lock (_historyLock)
            {
                // Example: removing one of two pollers leaves a count of 1 and takes the else
                // branch. Removing the last one clears all counters, so a later AddServer starts
                // them at 1 again.
                if (pollersCount == 0)
                {
                    _pollersHistoryLoad.Clear();
                }
                else if (removed != null)
                {
                    // Statuses the removed poller already reported were counted down in
                    // poller_HistoricalDataLoaded. The rest are counted down now. Example:
                    // ThisMonthLoaded at 2, one poller reported it (1 left), the other is removed
                    // first, so the count reaches 0 and the event carries the first poller's date.
                    // ToList snapshots the keys before the loop writes counts back.
                    foreach (var status in _pollersHistoryLoad.Keys.Except(reported).ToList())
                    {
                        _pollersHistoryLoad[status]--;
                        if (_pollersHistoryLoad[status] == 0)
                        {
                            // The combined event is raised while _historyLock is held, so its
                            // handlers run inside that lock.
                            OnHistoricalDataLoaded(new HistoricalDataLoadedEventArgs(status, _pollersMinDates[status]));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// False for an empty consolidator; true only when at least one poller exists and each one
        /// reports ready.
        /// </summary>
        public bool IsReady()
        {
            lock (_pollersLock)
            {
                if ((_pollers != null) &&
                    (_pollers.Count > 0) &&
                    _pollers.Values.All(serverPoller => serverPoller.IsReady()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Probes a host by listing its event logs with the given credentials, without adding a
        /// poller. On failure it returns false with the exception text in message; on success
        /// message stays empty.
        /// </summary>
        public bool TryConnectToEventLogServer(ServerInformation serverInfo, out string message)
        {
            message = string.Empty;
            try
            {
                // The AdImpersonator is disposed when the block ends, whether by return or by
                // exception.
                using (new AdImpersonator(serverInfo.Credentials.Domain, serverInfo.Credentials.Name, serverInfo.Credentials.Password))
                {
                    // The returned logs are discarded; only whether the call throws matters.
                    EventLog.GetEventLogs(serverInfo.Host);
                    return true;
                }
            }
            catch (Exception e)
            {
                message = e.Message;
                Log.Error(string.Format("Can't connect to remote server {0}", serverInfo.Host), e);
            }
            return false;
        }
    
        /// <summary>
        /// Pollers are copied under the lock and queried outside it, so a slow poller does not hold
        /// up AddServer or RemoveServer. The merged list is sorted oldest first by TimeWritten.
        /// </summary>
        public List<ILogEntryDescriptor> GetConsolidatedEvents(DateTime startDate, DateTime endDate)
        {
            var pollers = new List<ServerPoller>();
            lock (_pollersLock)
            {
                pollers.AddRange(_pollers.Keys.Select(key => _pollers[key]));
            }
            var returnValue = new List<ILogEntryDescriptor>();
            foreach (ServerPoller poller in pollers)
            {
                returnValue.AddRange(poller.GetEvents(startDate, endDate));
            }
            returnValue.Sort((a, b) => a.TimeWritten.CompareTo(b.TimeWritten));
            return returnValue;
        }

        /// <summary>
        /// Linear scan by UniqueId; returns null when no poller has that ID.
        /// </summary>
        public Dictionary<string, PollerStatus> GetInternalPollerStates(string serverId)
        {
            lock (_pollersLock)
            {
                foreach (var poller in _pollers.Values)
                {
                    if (poller.UniqueId == serverId)
                    {
                        return poller.GetEventLogPollerStates();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The IDs are copied first because RemoveServer changes _pollers. Going through
        /// RemoveServer means the history counters are cleared when the last poller goes.
        /// </summary>
        public void Shutdown()
        {
            var actualPollers = new List<string>();
            lock (_pollersLock)
            {
                actualPollers.AddRange(_pollers.Values.Select(serverPoller => serverPoller.UniqueId));
            }
            foreach (var poller in actualPollers)
            {
                RemoveServer( poller );
            }
        }

        private void RegisterEvents(ServerPoller poller)
        {
            // Attach Event Handlers.
            poller.EventLogPollerError += new EventLogPollerErrorEventHandler(poller_EventLogPollerError);
            poller.HistoricalDataLoaded += new HistoricalDataLoadedEventHandler(poller_HistoricalDataLoaded);
        }

        /// <summary>
        /// A poller finished loading one period. Reports for statuses without a counter are
        /// ignored. Example: counts at 2; server A reports LastWeekLoaded with date D1 (count 1,
        /// min D1), server B reports an older D2 (count 0, min D2), so the combined event carries
        /// D2.
        /// </summary>
        private void poller_HistoricalDataLoaded(object sender, HistoricalDataLoadedEventArgs e)
        {
            lock (_historyLock)
            {
                if (_pollersHistoryLoad.ContainsKey(e.NewStatus) && _pollersMinDates.ContainsKey(e.NewStatus))
                {            
                    _pollersHistoryLoad[e.NewStatus]--;
                    if (_pollersMinDates[e.NewStatus] > e.OldestDate)
                    {
                        _pollersMinDates[e.NewStatus] = e.OldestDate;
                    }
                    if (_pollersHistoryLoad[e.NewStatus] == 0)
                    {
                        OnHistoricalDataLoaded(new HistoricalDataLoadedEventArgs(e.NewStatus, _pollersMinDates[e.NewStatus]));
                    }
                }
            }
        }

        /// <summary>
        /// Copying the delegate into a local keeps a handler removed by another thread between the
        /// check and the call from causing a NullReferenceException.
        /// </summary>
        protected void OnHistoricalDataLoaded(HistoricalDataLoadedEventArgs historicalDataLoadedArgs)
        {
            Log.Debug("Historical data loaded changed: " + historicalDataLoadedArgs.NewStatus );
            var handler = HistoricalDataLoaded;
            if (handler != null)
            {
                handler(this, historicalDataLoadedArgs);
            }
        }

        /// <summary>
        /// Delegates compare equal by method and target, so these new instances remove the handlers
        /// added in RegisterEvents.
        /// </summary>
        private void UnregisterEvents(ServerPoller poller)
        {
            // Detach Event Handlers
            poller.EventLogPollerError -= new EventLogPollerErrorEventHandler(poller_EventLogPollerError);
            poller.HistoricalDataLoaded -= new HistoricalDataLoadedEventHandler(poller_HistoricalDataLoaded);
        }

        /// <summary>
        /// The error is forwarded unchanged, but subscribers see this consolidator as the sender
        /// rather than the poller.
        /// </summary>
        private void poller_EventLogPollerError(object sender, EventLogPollerErrorEventArgs e)
        {
            Log.Error("Received EventLogPollerError: " + e.GetErrorMessage());
            OnEventLogPollerError(e);
        }

        protected void OnEventLogPollerError(EventLogPollerErrorEventArgs e)
        {
            var handler = EventLogPollerError;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }
}
