/*
 * Reads one named Windows event log on a server into entry descriptors, combining rows already
 * stored in the database with entries read from the log, and keeps them in the shared _logEntries
 * list under _logEntriesLock. Initialization covers the span back by ServerInformation.MaxHistory
 * and reads from the log only the stretches the stored rows do not cover. It then marks the poller
 * Ready and can queue a history load on the thread pool, which walks back through date boundaries
 * and raises HistoricalDataLoaded for each stage. Each later poll reads the entries written since
 * LastPoll. These stages record failures in LastError and the Error status instead of throwing,
 * and hand newly read entries to SaveDataToDb.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using DataLayer.Data;
using static DataLayer.Logging;

namespace DataLayer.Polling
{
    internal class EventLogPoller : EventLogPollerBase
    {
        #region Properties

        /// <summary>
        /// The log found on the host by display name; InitEventLog resolves it on first use and it
        /// is reused once found.
        /// </summary>
        private EventLog _eventLog;

        #endregion

        #region Constructors

        private EventLogPoller() { }

        /// <summary>
        /// Only records its arguments and marks the poller Created; the log itself is not looked up
        /// until initialization or the first read.
        /// </summary>
        public EventLogPoller(string serverId, ServerInformation serverInformation, string logName, bool isHistoryEnabled)
        {
            LogName = logName;
            ServerInformation = serverInformation;
            Status = PollerStatus.Created;

            UniqueId = String.Format("ELP[{0}\\{1}]]",
                ServerInformation.Host,
                LogName);

            _serverId = serverId;
            _isHistoryEnabled = isHistoryEnabled;

            Log.Info("Created");
        }

        #endregion

        #region Initialization

        /// <summary>
        /// May run more than once: when InitializationEventsLoaded is already set it reads nothing
        /// and only restores Ready, restarting a history load from the newest log entry if history
        /// is enabled and not yet loaded.
        /// </summary>
        protected override void InitializeInternal()
        {
            try
            {
                InitEventLog();

                DateTime now = DateTime.Now;
                // The window runs back from now by MaxHistory; with a seven-day MaxHistory at
                // 14:30 on the 10th it starts at 14:30 on the 3rd.
                DateTime startDate = now - ServerInformation.MaxHistory;

                if (InitializationEventsLoaded)
                {
                    Status = PollerStatus.Ready;
                    if (_isHistoryEnabled && !HistoryEventsLoaded)
                    {
                        StartLoadingHistory(now, -1);
                    }
                    return;
                }

                int newIndex;
                // newIndex is the log index where the scan stopped, so the history load can
                // continue from there instead of rescanning newer entries.
                IEnumerable<ILogEntryDescriptor> logEntryDescriptors =
                    GetInitializationEventsForDateRange(now, startDate, out newIndex);

                // The entries, the loaded flag and LastPoll change under one lock, so a reader
                // holding the lock never sees the flag without the entries; the next poll starts
                // from now.
                lock (_logEntriesLock)
                {
                    _logEntries.AddRange(logEntryDescriptors);
                    InitializationEventsLoaded = true;
                    LastPoll = now;
                }
                Status = PollerStatus.Ready;

                if (_isHistoryEnabled)
                {
                    // History runs on a worker thread, so this method goes on to save while the
                    // history load may still be running.
                    StartLoadingHistory(now, newIndex);
                }

                SaveDataToDb(logEntryDescriptors);
            }
            catch (Exception ex)
            {
                // Failures, including a log that cannot be found or read, end in the Error status
                // with LastError set instead of reaching the caller.
                LastError = ex;
                Status = PollerStatus.Error;
            }
        }

        /// <summary>
        /// Enumerates the logs on ServerInformation.Host and keeps the first whose display name
        /// equals LogName; if none matches, _eventLog stays null and the lookup runs again on the
        /// next call.
        /// </summary>
        private void InitEventLog()
        {
            if (_eventLog == null)
            {
                EventLog[] eventLogs = EventLog.GetEventLogs(ServerInformation.Host);
                foreach (EventLog eventLog in eventLogs)
                {
                    if (eventLog.LogDisplayName == LogName)
                    {
                        _eventLog = eventLog;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Queues the history load and returns at once. The work builds seven date boundaries back
        /// from date and pushes the ones still to scan, last month first, so the last one pushed
        /// comes off the stack first. Errors set LastError and the Error status.
        /// </summary>
        private void StartLoadingHistory(DateTime date, int startIndex)
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    DayOfWeek dayOfWeek = date.DayOfWeek;
                    int day = date.Day;
                    var datesToCheck = new Stack<DateTime>();

                    //last month
                    DateTime lastMonthDate = date.AddMonths(-1);
                    // A boundary earlier than _lastHistoryDate is queued for scanning; one at or
                    // after it is reported as loaded at once, with the boundary as its date.
                    if (_lastHistoryDate > lastMonthDate)
                    {
                        datesToCheck.Push(lastMonthDate);
                    }
                    else
                    {
                        OnHistoricalDataLoaded(
                            new HistoricalDataLoadedEventArgs(PollerHistoricalStatus.LastMonthLoaded,
                                                              lastMonthDate));
                    }

                    //this month
                    DateTime thisMonthDate = date.Date.AddDays(1 - day);
                    // The first of the month at midnight: on the 10th, AddDays(1 - 10) steps back
                    // nine days from midnight.
                    if (_lastHistoryDate > thisMonthDate)
                    {
                        datesToCheck.Push(thisMonthDate);
                    }
                    else
                    {
                        OnHistoricalDataLoaded(
                            new HistoricalDataLoadedEventArgs(PollerHistoricalStatus.ThisMonthLoaded,
                                                              thisMonthDate));
                    }

                    //last week
                    DateTime lastWeekDate = date.AddDays(-7);
                    if (_lastHistoryDate > lastWeekDate)
                    {
                        datesToCheck.Push(lastWeekDate);
                    }
                    else
                    {
                        OnHistoricalDataLoaded(
                            new HistoricalDataLoadedEventArgs(PollerHistoricalStatus.LastWeekLoaded, lastWeekDate));
                    }

                    //this week
                    DateTime thisWeekDate = date.AddDays(-1 * (int)dayOfWeek);
                    // Steps back to Sunday but keeps the time of day: at 14:30 on a Wednesday
                    // (DayOfWeek 3) this is Sunday 14:30.
                    if (_lastHistoryDate > thisWeekDate)
                    {
                        datesToCheck.Push(thisWeekDate);
                    }
                    else
                    {
                        OnHistoricalDataLoaded(
                            new HistoricalDataLoadedEventArgs(PollerHistoricalStatus.ThisWeekLoaded, thisWeekDate));
                    }

                    //Yesterday:
                    DateTime yesterdayDate = date.AddHours(-1 * (date - date.AddDays(-1).Date).TotalHours);
                    // yesterdayDate is midnight at the start of yesterday: at 14:30 the span back
                    // to that midnight is 38.5 hours, and subtracting it lands there.
                    if (_lastHistoryDate > yesterdayDate)
                    {
                        datesToCheck.Push(yesterdayDate);
                    }
                    else
                    {
                        OnHistoricalDataLoaded(
                            new HistoricalDataLoadedEventArgs(PollerHistoricalStatus.YesterdayLoaded,
                                                              yesterdayDate));
                    }

                    //24 Hours
                    DateTime last24HoursDate = date.AddHours(-24);
                    if (_lastHistoryDate > last24HoursDate)
                    {
                        datesToCheck.Push(last24HoursDate);
                    }
                    else
                    {
                        OnHistoricalDataLoaded(
                            new HistoricalDataLoadedEventArgs(PollerHistoricalStatus.Last24HoursLoaded,
                                                              last24HoursDate));
                    }

                    //Today
                    DateTime todayDate = date.AddHours(-1 * (date - date.Date).TotalHours);
                    // todayDate is midnight today, found the same way by subtracting the hours
                    // elapsed since it.
                    if (_lastHistoryDate > todayDate)
                    {
                        datesToCheck.Push(todayDate);
                    }
                    else
                    {
                        OnHistoricalDataLoaded(
                            new HistoricalDataLoadedEventArgs(PollerHistoricalStatus.Today,
                                                              todayDate));
                    }

                    // Nothing is read from the log when every boundary was already covered.
                    if (datesToCheck != null && datesToCheck.Count != 0)
                    {
                        List<ILogEntryDescriptor> logEntryDescriptors =
                            GetHistoricalEntries(datesToCheck, lastMonthDate, startIndex);

                        // GetHistoricalEntries returns only entries read from the log, so the
                        // database rows it loaded are not saved again.
                        SaveDataToDb(logEntryDescriptors);
                    }
                }
                catch (Exception ex)
                {
                    LastError = ex;
                    Status = PollerStatus.Error;
                }
            });
        }

        /// <summary>
        /// Loads stored rows between the newest queued boundary and lastAccepted, then scans the
        /// log backwards from startIndex, batching entries newer than the current boundary. When a
        /// positive-InstanceId entry falls below the boundary, the batch moves into _logEntries and
        /// the result, the stage is reported and the next boundary is popped; past the last one the
        /// scan stops.
        /// </summary>
        private List<ILogEntryDescriptor> GetHistoricalEntries(Stack<DateTime> datesToCheck, DateTime lastAccepted,
            int startIndex)
        {
            bool isExceptionOccured = false;
            bool hasError;
            var newEvents = new List<ILogEntryDescriptor>();
            var newHistoryEvents = new List<ILogEntryDescriptor>();

            EventLogEntryCollection eventLogEntries = _eventLog.Entries;

            DateTime lastAcceptedTime = lastAccepted;
            // MaxValue stands for no stored rows, so the skip test below then excludes nothing.
            DateTime storedFrom = DateTime.MaxValue;

            // The stage reported next; it starts at Today and rises by one per boundary crossed,
            // so stages are reported in enum order.
            int status = (int)PollerHistoricalStatus.Today;

            try
            {
                if (eventLogEntries != null)
                {
                    // Get all events from DB and store em in order to avoid duplicates
                    List<ILogEntryDescriptor> dbEntries = DatabaseHelper.GetStoredEvents(_serverId, LogName,
                                                                datesToCheck.Peek(), lastAccepted, out hasError);

                    // Add events load from DB 
                    if (!hasError && dbEntries != null && dbEntries.Count > 0)
                    {
                        lock (_logEntriesLock)
                        {
                            _logEntries.AddRange(dbEntries);
                        }
                        // Rows come newest first: from the oldest one up to the first boundary the
                        // log's entries are already held, so the scan does not collect them again.
                        storedFrom = dbEntries[dbEntries.Count - 1].TimeWritten;
                    }

                    // A negative or too-large index means scanning from the newest entry, at Count
                    // - 1; otherwise the scan resumes where initialization's scan stopped.
                    if (startIndex < 0 || startIndex > eventLogEntries.Count)
                    {
                        startIndex = eventLogEntries.Count - 1;
                    }

                    // The first boundary popped is the newest queued one, and it stays the upper
                    // end of the stored span for the whole scan.
                    lastAcceptedTime = datesToCheck.Pop();
                    DateTime storedUntil = lastAcceptedTime;

                    // Walks from newer to older indexes; the boundary tests rely on TimeWritten
                    // falling as the index falls.
                    for (int counter = startIndex; counter >= 0; counter--)
                    {
                        try
                        {
                            EventLogEntry eventLogEntry = eventLogEntries[counter];
                            DateTime eventTime = eventLogEntry.TimeWritten;

                            // Only entries with a positive InstanceId cross boundaries or end the
                            // scan; others are still collected when they pass the time test.
                            bool movesScan = eventLogEntry.InstanceId > 0;

                            // One entry can cross several boundaries: at Wednesday 14:30 with all
                            // boundaries queued, an entry from Tuesday 09:00 is below today's
                            // midnight, so Today is reported; it is also below Tuesday 14:30, so
                            // Last24Hours is reported; it is not below Tuesday's midnight, so the
                            // loop stops there.
                            while (movesScan && datesToCheck.Count > 0 && eventTime < lastAcceptedTime)
                            {
                                AddHistoryEntries(newEvents, newHistoryEvents);
                                OnHistoricalDataLoaded(new HistoricalDataLoadedEventArgs((PollerHistoricalStatus)status,
                                                                                         lastAcceptedTime));
                                lastAcceptedTime = datesToCheck.Pop();
                                status++;
                            }
                            // Past the last boundary the batch is flushed and the scan ends, since
                            // older entries belong to no stage.
                            if (movesScan && datesToCheck.Count == 0 && eventTime < lastAcceptedTime)
                            {
                                AddHistoryEntries(newEvents, newHistoryEvents);
                                break;
                            }

                            // Collected after the boundaries it crossed, so an entry older than one
                            // boundary but newer than the next joins the next batch.
                            if (eventTime >= lastAcceptedTime && (eventTime < storedFrom || eventTime >= storedUntil))
                            {
                                // The storedFrom/storedUntil test skips the span the stored rows
                                // cover: with rows back to Monday 08:00 and a first boundary of
                                // today's midnight, entries from Monday 08:00 up to just before
                                // that midnight are skipped.
                                newEvents.Add(new EventLogEntryDescriptor
                                {
                                    EventLogEntry = eventLogEntry,
                                    ServerId = _serverId,
                                    EventLogName = _eventLog.LogDisplayName,
                                    UserName = eventLogEntry.UserName
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // An entry that fails to read is logged and skipped, and the scan goes
                            // on.
                            Log.Error(
                                string.Format("Can not load log {0}{1}", ServerInformation.Host, LogName),
                                ex);
                        }
                    }
                    // The scan can reach the oldest entry before it crosses the last boundary.
                    AddHistoryEntries(newEvents, newHistoryEvents);
                }
            }
            catch (Exception ex)
            {
                // A failure here still lets the finally block report the remaining stages, but
                // leaves HistoryEventsLoaded false.
                isExceptionOccured = true;
                Log.Error(string.Format("Can not load history {0}{1}", ServerInformation.Host, LogName), ex);
            }
            finally
            {
                // Reports each stage from status up to LastMonthLoaded, each with the boundary
                // then current, popping the next as it goes and stopping when the stack runs out;
                // after a normal scan this covers the boundary the loop ended on and any it never
                // reached.
                if (status <= (int)PollerHistoricalStatus.LastMonthLoaded)
                {
                    for (int counter = status; counter <= (int)PollerHistoricalStatus.LastMonthLoaded; counter++)
                    {
                        OnHistoricalDataLoaded(new HistoricalDataLoadedEventArgs((PollerHistoricalStatus)counter,
                                                                                 lastAcceptedTime));
                        if (datesToCheck.Count > 0)
                        {
                            lastAcceptedTime = datesToCheck.Pop();
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                HistoryEventsLoaded = !isExceptionOccured;
            }

            return newHistoryEvents;
        }

        /// <summary>
        /// Moves a batch into the shared _logEntries under its lock and into the caller's result,
        /// then empties it so the scan refills the same list.
        /// </summary>
        private void AddHistoryEntries(List<ILogEntryDescriptor> entries, List<ILogEntryDescriptor> newEntries)
        {
            lock (_logEntriesLock)
            {
                _logEntries.AddRange(entries);
            }

            newEntries.AddRange(entries);
            entries.Clear();
        }

        /// <summary>
        /// Here startDate is the later end (now) and endDate the earlier one. Stored rows go into
        /// _logEntries, and only the stretches of the window before and after them are read from
        /// the log; without stored rows, the whole window is read. Only the entries read from the
        /// log are returned, and newIndex is where a scan stopped, or -1.
        /// </summary>
        private IEnumerable<ILogEntryDescriptor> GetInitializationEventsForDateRange(DateTime startDate,
                                                                                     DateTime endDate, out int newIndex)
        {
            newIndex = -1;
            bool hasError;
            List<ILogEntryDescriptor> entries = DatabaseHelper.GetStoredEvents(_serverId, LogName, startDate, endDate,
                                                                               out hasError);
            var descriptors = new List<ILogEntryDescriptor>();

            if (!hasError && entries != null && entries.Count > 0)
            {
                // Add events load from DB 
                lock (_logEntriesLock)
                {
                    _logEntries.AddRange(entries);
                }

                // Takes entries as newest first, as the database returns them; the first and last
                // TimeWritten bound the span already in the database.
                DateTime lastEvent = entries[0].TimeWritten;
                DateTime firstEvent = entries[entries.Count - 1].TimeWritten;

                // Reads the gap between the start of the window and the oldest stored row.
                if (endDate < firstEvent)
                {
                    descriptors.AddRange(GetEntries(endDate, firstEvent, -1, out newIndex));
                }

                // The gap after the stored span is read back from the newest entry. The history load
                // resumes where the earlier gap's scan stopped, or else where this one stopped.
                int newStartIndex;

                if (lastEvent < startDate)
                {
                    descriptors.AddRange(GetEntries(lastEvent, startDate, -1, out newStartIndex));
                    if (newIndex < 0) newIndex = newStartIndex;
                }
            }
            else
            {
                // With no stored rows, or when the lookup reports an error, the whole window comes
                // from the log.
                descriptors = GetEntries(endDate, startDate, -1, out newIndex);
            }

            return descriptors;
        }

        #endregion

        #region Polling  

        /// <summary>
        /// Reads entries written between LastPoll and now, appends them under the lock, sets
        /// ResultsReady and saves them.
        /// </summary>
        protected override void PollInternal(object threadName)
        {
            try
            {
                int newIndex;
                DateTime currentTime = DateTime.Now;

                List<ILogEntryDescriptor> logEntryDescriptors = GetEntries(LastPoll, DateTime.Now, -1, out newIndex);

                // LastPoll takes the time captured before the read, so the next poll's range
                // begins no later than this one ends.
                LastPoll = currentTime;

                lock (_logEntriesLock)
                {
                    _logEntries.AddRange(logEntryDescriptors);
                }
                Status = PollerStatus.ResultsReady;

                SaveDataToDb(logEntryDescriptors);
            }
            catch (Exception ex)
            {
                LastError = ex;
                Status = PollerStatus.Error;
            }
        }

        #endregion

        /// <summary>
        /// Checks the range, resolves the log if needed and scans from startIndex; a reversed range
        /// throws ArgumentException, which the initialization and poll paths turn into the Error
        /// status.
        /// </summary>
        private List<ILogEntryDescriptor> GetEntries(DateTime startDate, DateTime endDate, int startIndex,
                                                     out int newIndex)
        {
            Log.Debug(string.Format("GetEntries {0} - {1}", startDate, endDate));

            if (endDate < startDate)
                throw new ArgumentException("endDate must be later than startDate", "endDate");

            InitEventLog();

            return GetEntries(_eventLog, startDate, endDate, startIndex, out newIndex);
        }

        /// <summary>
        /// Scans from startIndex, or from the newest entry when it is negative, towards index 0,
        /// keeping entries whose TimeWritten lies in the inclusive range, newest first. The scan
        /// stops at the first entry older than startDate and puts its index in newIndex; if no such
        /// entry exists, newIndex keeps the startIndex passed in. With 100 entries and startIndex
        /// -1 the scan begins at 99, and if entry 40 is the first too old, newIndex is 40.
        /// </summary>
        private List<ILogEntryDescriptor> GetEntries(EventLog eventLog, DateTime startDate, DateTime endDate,
                                                     int startIndex, out int newIndex)
        {
            var list = new List<ILogEntryDescriptor>();

            newIndex = startIndex;
            EventLogEntryCollection eventLogEntries = eventLog.Entries;
            if (eventLogEntries != null)
            {
                if (startIndex < 0)
                {
                    startIndex = eventLogEntries.Count - 1;
                }
                for (int counter = startIndex; counter >= 0; counter--)
                {
                    try
                    {
                        EventLogEntry eventLogEntry = eventLogEntries[counter];
                        DateTime eventTime = eventLogEntry.TimeWritten;

                        if (eventTime <= endDate && eventTime >= startDate)
                        {
                            var descriptor = new EventLogEntryDescriptor
                            {
                                EventLogEntry = eventLogEntry,
                                ServerId = _serverId,
                                EventLogName = eventLog.LogDisplayName,
                                UserName = eventLogEntry.UserName
                            };

                            list.Add(descriptor);
                        }

                        if (eventTime < startDate)
                        {
                            newIndex = counter;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An entry that fails to read is logged and skipped.
                        Log.Error(
                            string.Format("Can not load log {0}{1}", ServerInformation.Host, LogName),
                            ex);
                    }
                }
            }
            return list;
        }
    }
}
