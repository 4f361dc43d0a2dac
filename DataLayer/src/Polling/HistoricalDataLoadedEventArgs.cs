/*
 * Reports which historical loading stage finished and the oldest event date loaded for it; both
 * values are fixed at construction.
 */
using System;

namespace DataLayer.Polling
{
    public class HistoricalDataLoadedEventArgs : EventArgs
    {
        public PollerHistoricalStatus NewStatus { get; private set; }
        public DateTime OldestDate { get; private set; }

        public HistoricalDataLoadedEventArgs(PollerHistoricalStatus newStatus, DateTime oldestDate)
        {
            NewStatus = newStatus;
            OldestDate = oldestDate;
        }
    }
}
