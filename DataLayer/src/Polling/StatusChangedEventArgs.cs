/*
 * Event data carrying the status a poller moved to, set once in the constructor.
 */
using System;
using DataLayer.Data;
using static DataLayer.Logging;

namespace DataLayer.Polling
{
    public class StatusChangedEventArgs: EventArgs
    {
        public PollerStatus NewStatus
        {
            get; private set;
        }

        public StatusChangedEventArgs(PollerStatus newStatus)
        {
            NewStatus = newStatus;
        }
    }
}
