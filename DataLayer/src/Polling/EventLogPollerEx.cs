/*
 * Polls one remote host's event logs through the XML query API, reading all configured logs with
 * one session and one QueryList query. InitializeInternal opens the session and builds a query
 * template with two time placeholders. It then fills the in-memory list for the MaxHistory window,
 * taking what it can from the cache database and querying the host only for the gaps. PollInternal
 * then fetches everything since LastPoll, and needs InitializeInternal to have run first. With
 * history enabled, StartLoadingHistory runs on a thread-pool thread, reporting fixed periods such
 * as today, this week and this month as their events arrive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using DataLayer.Data;
using static DataLayer.Logging;

namespace DataLayer.Polling
{
    public class EventLogPollerEx : EventLogPollerBase
    {
        /// <summary>
        /// Logs to query. Each becomes one Query element, and the first is also the path given to
        /// EventLogQuery.
        /// </summary>
        private readonly IEnumerable<string> _logNames;
        private EventLogSession _session;
        /// <summary>
        /// Query template with {0} and {1} for the start and end time, filled by GetQueryString. It
        /// stays empty until InitializeInternal runs.
        /// </summary>
        private string _queryFormat = string.Empty;

        /// <summary>
        /// One poller covers all given logs together, so LogName is a fixed label here rather than
        /// the name of one log.
        /// </summary>
        public EventLogPollerEx(string serverId, ServerInformation serverInformation, IEnumerable<string> logNames, bool isHistoryEnabled)
        {
            LogName = "NewAPICommonPoller";
            ServerInformation = serverInformation;
            Status = PollerStatus.Created;
            UniqueId = string.Format("ELP[{0}\\{1}]]", ServerInformation.Host, LogName);
            _serverId = serverId;
            _logNames = logNames;
            _isHistoryEnabled = isHistoryEnabled;
            Log.Info("Created");
        }

        /// <summary>
        /// A repeat call after the initial load rebuilds the session and query but reloads no data:
        /// it sets Ready and restarts the history load only if that has not finished. Any failure
        /// sets Status to Error and keeps the exception in LastError instead of throwing.
        /// </summary>
        protected override void InitializeInternal()
        {
            try
            {
                var password = new SecureString();
                // EventLogSession takes the password only as a SecureString.
                foreach (char c in ServerInformation.Credentials.Password)
                {
                    password.AppendChar(c);
                }

                // The session keeps its own copy of the credentials, so the SecureString can be
                // disposed right after the session is built. A session of an earlier initialization
                // is closed first.
                _session?.Dispose();
                _session = new EventLogSession(ServerInformation.Host, ServerInformation.Credentials.Domain, ServerInformation.Credentials.Name, password, SessionAuthentication.Default);
                password.Dispose();

                // One Query per log, with ids 0, 1, 2 and so on. Doubled braces survive as {0} and
                // {1} for the later time fill, and &gt; and &lt; are XML escapes, so each query
                // selects start <= SystemTime < end.
                var queryBuilder = new StringBuilder();
                queryBuilder.AppendLine("<QueryList>");
                int queryId = 0;
                foreach (var logName in _logNames)
                {
                    queryBuilder.AppendLine(string.Format("<Query Id=\"{0}\" Path=\"{1}\"><Select Path=\"{1}\">*[System[TimeCreated[@SystemTime &gt;= '{{0}}' and @SystemTime &lt; '{{1}}']]]</Select></Query>", queryId, logName));
                    queryId++;
                }
                queryBuilder.AppendLine("</QueryList>");
                _queryFormat = queryBuilder.ToString();

                // The initial window reaches back MaxHistory from now.
                DateTime endDate = DateTime.Now;
                DateTime startDate = endDate - ServerInformation.MaxHistory;
                if (InitializationEventsLoaded)
                {
                    Status = PollerStatus.Ready;
                    if (_isHistoryEnabled && !HistoryEventsLoaded)
                    {
                        StartLoadingHistory(endDate, startDate);
                    }
                    return;
                }
                AddDebugLog(string.Format("Initialization- Preparing Data Load: End date{0}, Start date {1}", endDate.ToUniversalTime().ToString("s"), startDate.ToUniversalTime().ToString("s")));
                var allEvents = new List<ILogEntryDescriptor>();
                var eventsToStore = new List<ILogEntryDescriptor>();
                bool hasError;
                // The code below treats the first cached item as the newest and the last as the
                // oldest.
                List<ILogEntryDescriptor> cachedEvents = DatabaseHelper.GetStoredEvents(_serverId, string.Empty, endDate, startDate, out hasError);
                if (!hasError && cachedEvents != null && cachedEvents.Count > 0)
                {
                    AddDebugLog("Initialization: Some data loaded from DB");
                    DateTime minDate = cachedEvents[cachedEvents.Count - 1].TimeWritten;
                    DateTime maxDate = cachedEvents[0].TimeWritten;

                    // Only the gaps on either side of the cached span come from the host. Example:
                    // window 08:00 to 12:00, cache 09:00 to 11:00; the host is queried for 11:00
                    // to 12:00 and 08:00 to 09:00. The list ends newest first: new recent events,
                    // cached events, then older events.
                    if (endDate > maxDate)
                    {
                        var newEvents = GetEntries(maxDate, endDate);
                        eventsToStore.AddRange(newEvents);
                        allEvents.AddRange(newEvents);
                        AddDebugLog("Initialization: First non cached range");
                    }
                    allEvents.AddRange(cachedEvents);
                    AddDebugLog("Initialization: Saved cashed events");
                    if (startDate < minDate)
                    {
                        var newEvents = GetEntries(startDate, minDate);
                        eventsToStore.AddRange(newEvents);
                        allEvents.AddRange(newEvents);
                        AddDebugLog("Initialization: Second non cashed range");
                    }
                }
                else
                {
                    AddDebugLog("Initialization: No cashed events");
                    // Without usable cache the whole window comes from the host and all of it is
                    // stored.
                    allEvents = GetEntries(startDate, endDate);
                    eventsToStore.AddRange(allEvents);
                }
                // _logEntries is shared with the history loader thread, so every write in this
                // class is made under _logEntriesLock.
                lock (_logEntriesLock)
                {
                    _logEntries.AddRange(allEvents);
                }
                // LastPoll is the query end, so the next poll starts exactly here; the half-open
                // filter keeps an event on the boundary from being read twice.
                LastPoll = endDate;
                Status = PollerStatus.Ready;
                // History loads in the background after Status is Ready, so callers can use the
                // initial window without waiting for it.
                if (_isHistoryEnabled)
                {
                    StartLoadingHistory(endDate, startDate);
                }
                // Only events fetched from the host are saved; cached ones are already in the
                // database.
                SaveDataToDb(eventsToStore);
            }
            catch (Exception e)
            {
                LastError = e;
                Status = PollerStatus.Error;
                Log.Debug("Initialization: Can't load data", e);
            }
        }

        private List<ILogEntryDescriptor> GetEntries(DateTime startDate, DateTime endDate)
        {
            string queryString = GetQueryString(startDate, endDate);
            return GetEntriesInternal(queryString);
        }

        /// <summary>
        /// Both bounds are converted to UTC and written in ISO 8601 with milliseconds and a Z
        /// suffix, the form SystemTime is compared against. Example: 10:30:05.250 local at UTC+2
        /// becomes T08:30:05.250Z.
        /// </summary>
        private string GetQueryString(DateTime startDate, DateTime endDate)
        {
            return string.Format(_queryFormat, startDate.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffZ"), endDate.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffZ"));
        }

        /// <summary>
        /// Reads until ReadEvent returns null. A record whose descriptor cannot be built is logged
        /// and skipped so the rest still load; a failure of the query or reader itself is rethrown.
        /// </summary>
        private List<ILogEntryDescriptor> GetEntriesInternal(string queryString)
        {
            var returnValue = new List<ILogEntryDescriptor>();
            try
            {
                // The whole QueryList is passed as the query. The path argument comes from the
                // first log name, which means _logNames must not be empty here.
                // TolerateQueryErrors lets the other logs still return results when one of them
                // cannot be queried.
                // The records are not disposed: each descriptor reads its record later on.
                using var eventLogReader = new EventLogReader(new EventLogQuery(_logNames.ElementAt(0), PathType.LogName, queryString) { ReverseDirection = true, TolerateQueryErrors = true, Session = _session });

                // With ReverseDirection the records arrive newest first, the order
                // InitializeInternal builds _logEntries in.
                var entry = eventLogReader.ReadEvent();
                while (entry != null)
                {
                    try
                    {
                        returnValue.Add(new EventLogEntryDescriptorEx(entry, _serverId));
                    }
                    catch (Exception e)
                    {
                        Log.Error(string.Format("{0}:Can not read log entry", LogName), e);
                    }
                    entry = eventLogReader.ReadEvent();
                }
            }
            catch (Exception e)
            {
                Log.Error(string.Format("{0}:Can not anylog entry", LogName), e);
                // A failed query fails the caller, so a poll keeps its LastPoll and the poller is
                // restarted from there.
                throw;
            }

            return returnValue;
        }

        /// <summary>
        /// The end time is taken once before the query and becomes the next LastPoll, so
        /// consecutive polls cover adjoining half-open ranges with no gap or overlap.
        /// </summary>
        protected override void PollInternal(Object threadName)
        {
            try
            {
                DateTime startTime = DateTime.Now;
                List<ILogEntryDescriptor> newEntries = GetEntries(LastPoll, startTime);
                Log.Debug(string.Format("Polling: Poll start: {0}", startTime.ToString("s")));
                LastPoll = startTime;

                lock (_logEntriesLock)
                {
                    _logEntries.AddRange(newEntries);
                }
                // A successful poll sets ResultsReady, whereas initialization sets Ready.
                Status = PollerStatus.ResultsReady;
                SaveDataToDb(newEntries);
            }
            catch (Exception e)
            {
                Log.Debug("Polling: Can't load data", e);
                LastError = e;
                Status = PollerStatus.Error;
            }
        }

        /// <summary>
        /// Handles seven boundaries before endDate: today, last 24 hours, yesterday, this week,
        /// last 7 days, this month and last month. Boundaries at or after _lastHistoryDate are
        /// reported at once; older ones are pushed, so the newest pops first. Note the parameters:
        /// endDate comes first.
        /// </summary>
        private void StartLoadingHistory(DateTime endDate, DateTime startDate)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    // DayOfWeek.Sunday is 0, so the week boundary below falls on a Sunday.
                    DayOfWeek dayOfWeek = endDate.DayOfWeek;
                    int dayOfMonth = endDate.Day;
                    var periods = new Stack<DateTime>();
                    DateTime monthAgo = endDate.AddMonths(-1);
                    // Example: with _lastHistoryDate ten days before endDate, monthAgo is pushed
                    // for loading while weekAgo and today are reported at once. A MaxValue
                    // _lastHistoryDate pushes every boundary.
                    if (_lastHistoryDate > monthAgo)
                    {
                        periods.Push(monthAgo);
                    }
                    else
                    {
                        OnHistoricalDataLoaded(new HistoricalDataLoadedEventArgs(PollerHistoricalStatus.LastMonthLoaded, monthAgo));
                    }
                    // The first day of this month at 00:00.
                    DateTime beginningOfMonth = endDate.Date.AddDays(1 - dayOfMonth);
                    if (_lastHistoryDate > beginningOfMonth)
                    {
                        periods.Push(beginningOfMonth);
                    }
                    else
                    {
                        OnHistoricalDataLoaded(new HistoricalDataLoadedEventArgs(PollerHistoricalStatus.ThisMonthLoaded, beginningOfMonth));
                    }
                    DateTime weekAgo = endDate.AddDays(-7);
                    if (_lastHistoryDate > weekAgo)
                    {
                        periods.Push(weekAgo);
                    }
                    else
                    {
                        OnHistoricalDataLoaded(new HistoricalDataLoadedEventArgs(PollerHistoricalStatus.LastWeekLoaded, weekAgo));
                    }

                    // Steps back by the weekday number from endDate itself, keeping its time of
                    // day: Wednesday 14:00 lands on Sunday 14:00, and on a Sunday it is endDate.
                    DateTime beginningOfWeek = endDate.AddDays(-1 * (int)dayOfWeek);
                    if (_lastHistoryDate > beginningOfWeek)
                    {
                        periods.Push(beginningOfWeek);
                    }
                    else
                    {
                        OnHistoricalDataLoaded(new HistoricalDataLoadedEventArgs(PollerHistoricalStatus.ThisWeekLoaded, beginningOfWeek));
                    }
                    // Subtracts the hours since yesterday's midnight. Example: endDate 14:30 goes
                    // back 38.5 hours to yesterday 00:00.
                    DateTime beginningOfYesterday = endDate.AddHours(-1 * (endDate - endDate.AddDays(-1).Date).TotalHours);
                    if (_lastHistoryDate > beginningOfYesterday)
                    {
                        periods.Push(beginningOfYesterday);
                    }
                    else
                    {
                        OnHistoricalDataLoaded(new HistoricalDataLoadedEventArgs(PollerHistoricalStatus.YesterdayLoaded, beginningOfYesterday));
                    }
                    DateTime last24Hours = endDate.AddHours(-24);
                    if (_lastHistoryDate > last24Hours)
                    {
                        periods.Push(last24Hours);
                    }
                    else
                    {
                        OnHistoricalDataLoaded(new HistoricalDataLoadedEventArgs(PollerHistoricalStatus.Last24HoursLoaded, last24Hours));
                    }
                    
                    // Same arithmetic with today's midnight: 14:30 goes back 14.5 hours to 00:00.
                    DateTime today = endDate.AddHours(-1*(endDate - endDate.Date).TotalHours);
                    if (_lastHistoryDate > today)
                    {
                        periods.Push(today);
                    }
                    else
                    {
                        OnHistoricalDataLoaded(new HistoricalDataLoadedEventArgs(PollerHistoricalStatus.Today, today));
                    }

                    // Every period was reported above, so nothing is left to load.
                    if (periods == null || periods.Count == 0)
                    {
                        return;
                    }

                    // Example: with _lastHistoryDate three days before endDate, later queries end
                    // at that date instead of at endDate minus MaxHistory.
                    if (_lastHistoryDate < DateTime.MaxValue && _lastHistoryDate > monthAgo)
                    {
                        startDate = _lastHistoryDate;
                    }

                    bool hasError;
                    DateTime minDate = startDate;
                    // Cached events between startDate and monthAgo join the shared list, and their
                    // last, oldest item becomes minDate, so the host is queried only for time
                    // older than the cache.
                    List<ILogEntryDescriptor> cachedEvents = DatabaseHelper.GetStoredEvents(_serverId, string.Empty, startDate, monthAgo, out hasError);
                    if (!hasError && cachedEvents != null && cachedEvents.Count > 0)
                    {
                        lock (_logEntriesLock)
                        {
                            _logEntries.AddRange(cachedEvents);
                        }
                        minDate = cachedEvents[cachedEvents.Count - 1].TimeWritten;
                    }

                    // Today's boundary pops first since it was pushed last; periods reported above
                    // are not on the stack.
                    DateTime start = periods.Pop();
                    int periodIndex = (int)PollerHistoricalStatus.Today;
                    // Periods whose start falls after the oldest cached date are already covered,
                    // so they are only reported. The cast expects the PollerHistoricalStatus
                    // values to count up from Today in the same newest-to-oldest order the periods
                    // are popped.
                    while (start > minDate)
                    {
                        OnHistoricalDataLoaded(new HistoricalDataLoadedEventArgs((PollerHistoricalStatus)periodIndex, start));
                        if (periods.Count == 0)
                        {
                            break;
                        }
                        start = periods.Pop();
                        periodIndex++;
                    }

                    // From here startDate is the oldest time already loaded, cache included, and
                    // ends the next query.
                    if (minDate < DateTime.MaxValue)
                    {
                        startDate = minDate;
                    }

                    var eventsToStore = new List<ILogEntryDescriptor>();
                    // Each step loads the range from the current period start up to the oldest
                    // boundary loaded so far. The boundaries are not always in order (the week
                    // starts today on a Sunday), and a period that starts later than that is
                    // already loaded. Every finished period is added to the shared list and
                    // reported as soon as it arrives, rather than waiting for the whole month.
                    while (true)
                    {
                        // Example: cache reaches back to 09:00 today and endDate is 14:30; today
                        // pops and 00:00 to 09:00 is queried, then the last-24-hours boundary
                        // gives yesterday 14:30 to today 00:00.
                        var loadedEvents = GetEntries(start, startDate);
                        lock (_logEntriesLock)
                        {
                            _logEntries.AddRange(loadedEvents);
                        }
                        eventsToStore.AddRange(loadedEvents);
                        OnHistoricalDataLoaded(new HistoricalDataLoadedEventArgs((PollerHistoricalStatus)periodIndex, start));
                        if (periods.Count == 0)
                        {
                            break;
                        }
                        // startDate only moves back. Example: on a Sunday this week's boundary is
                        // endDate, later than yesterday 00:00, so the query for it finds nothing.
                        if (start < startDate)
                        {
                            startDate = start;
                        }
                        start = periods.Pop();
                        periodIndex++;
                    }

                    // Set only after every period is loaded, so a repeat InitializeInternal starts
                    // the history load again unless this point was reached.
                    HistoryEventsLoaded = true;
                    SaveDataToDb(eventsToStore);
                }
                catch (Exception e)
                {
                    // A failure marks history as not loaded and puts the poller in Error; periods
                    // already reported stay reported.
                    HistoryEventsLoaded = false;
                    LastError = e;
                    Status = PollerStatus.Error;
                }
            });
        }
    }
}
