/*
 * Declares the poller status and history-stage enums and the handler types for their change
 * events.
 */
using DataLayer.Data;

namespace DataLayer.Polling
{
    public delegate void StatusChangedEventHandler(object sender, StatusChangedEventArgs e);
    public delegate void HistoricalDataLoadedEventHandler(object sender, HistoricalDataLoadedEventArgs e);
    public enum PollerStatus
    {
        Created,
        Initializing,
        Ready,
        ResultsReady,
        ReadingData,
        Stopped,
        Error
    }

    //Poller history status
    public enum PollerHistoricalStatus
    {
        None,
        /// <summary>
        /// EventLogPoller counts through these as integers from Today to LastMonthLoaded, so their
        /// order sets which stage each boundary reports.
        /// </summary>
        Today,
        Last24HoursLoaded,
        YesterdayLoaded,
        ThisWeekLoaded,
        LastWeekLoaded,
        ThisMonthLoaded,
        LastMonthLoaded
    }
}
