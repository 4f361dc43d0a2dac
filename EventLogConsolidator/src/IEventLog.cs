namespace EventLogConsolidator
{
    /// <summary>
    /// What alerting and silencing work on: an event in the list or an alert in the alert list.
    /// </summary>
    public interface IEventLog
    {
        long EventID { get; set; }

        string Source { get; set; }

        bool Alert { get; set; }

        bool Silenced { get; set; }
    }
}
