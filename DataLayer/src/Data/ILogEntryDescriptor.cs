/*
 * Describes one event-log entry through read-only values taken from it, plus settable ServerId and
 * EventLogName, which the poller fills to tag the server and log.
 */
using System;
using System.Diagnostics;

namespace DataLayer.Data
{
    public interface ILogEntryDescriptor
    {
        String ServerId { get; set; }
        
        String EventLogName { get; set; }

        DateTime TimeWritten { get; }

	    string Message { get; }

	    int CategoryNumber { get; }

        string Category { get; }

	    EventLogEntryType EntryType { get; }

	    long InstanceId { get; }

	    string MachineName { get; }

	    string Source { get; }

        String UserName { get; }

    }

}
