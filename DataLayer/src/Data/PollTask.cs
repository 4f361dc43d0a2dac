/*
 * Pairs a poller id with the callback PollScheduler invokes with it.
 */
namespace DataLayer.Data
{
    internal class PollTask
    {
        public string EventLogPollerId { get; set; }

        public ScheduledPollCallback PollCallback { get; set; }

        public delegate void ScheduledPollCallback(string id);
    }
}
