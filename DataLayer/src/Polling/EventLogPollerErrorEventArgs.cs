/*
 * Carries the details of a failed event log poller and formats them into a long or a short
 * message.
 */
namespace DataLayer.Polling
{
    using System;

    public class EventLogPollerErrorEventArgs
    {
        public string MachineName { get; set; }

        public string ServerPollerId { get; set; }

        public string EventLogPollerId { get; set; }

        public string EventLogName { get; set; }

        public Exception Error { get; set; }

        /// <summary>
        /// Error is formatted through its ToString, so this text includes the exception type,
        /// message and stack trace; the short form uses only Error.Message and throws if Error is
        /// null.
        /// </summary>
        public string GetErrorMessage()
        {
            return string.Format("EventLogPoller {0} for Event Log {1} on ServerPoller {2} sent the following error:\r\n{3}", EventLogPollerId, EventLogName,
                ServerPollerId, Error);
        }

        public string GetErrorMessageShort()
        {
            return string.Format("EventLogPoller {0} for Event Log {1} on ServerPoller {2}  sent the following error: {3}", EventLogPollerId, EventLogName,
                ServerPollerId, Error.Message);
        }
    }
}
