// Working replacement of System.Diagnostics.Eventing.Reader for Mono, which has none. It holds only
// the members DataLayer calls and reads the host's logs through System.Diagnostics.EventLog (under
// Mono, the store that MONO_EVENTLOG_TYPE=local:<folder> names). Windows uses the framework's own.
namespace System.Diagnostics.Eventing.Reader
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Security;
    using System.Security.Principal;
    using System.Text.RegularExpressions;

    public enum SessionAuthentication { Default, Negotiate, Kerberos, Ntlm }

    public enum PathType { LogName = 1, FilePath = 2 }

    public enum StandardEventLevel { LogAlways = 0, Critical = 1, Error = 2, Warning = 3, Informational = 4, Verbose = 5 }

    [Flags]
    public enum StandardEventKeywords : long
    {
        None = 0,
        AuditFailure = 0x10000000000000,
        AuditSuccess = 0x20000000000000
    }

    public class EventLogException : Exception
    {
        public EventLogException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// A connection to a host's event logs; credentials are kept, the local store asks for none.
    /// </summary>
    public class EventLogSession : IDisposable
    {
        /// <summary>
        /// Only the server name is kept; domain, user, password and logOnType are ignored, whereas
        /// the real session uses them to log on to the remote computer.
        /// </summary>
        public EventLogSession(string server, string domain, string user, SecureString password, SessionAuthentication logOnType)
        {
            Server = server;
        }

        internal string Server { get; private set; }

        public void Dispose()
        {
        }

        public IEnumerable<string> GetLogNames()
        {
            return GetLogs().Select(log => log.Log).ToList();
        }

        internal EventLog[] GetLogs()
        {
            try
            {
                return EventLog.GetEventLogs(Server);
            }
            catch (Exception e)
            {
                throw new EventLogException(e.Message, e);
            }
        }
    }

    public class EventLogQuery
    {
        /// <summary>
        /// pathType is ignored, so Path is always looked up as a log name; the real query reads an
        /// exported log file when given FilePath.
        /// </summary>
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        public string Path { get; private set; }

        public string Query { get; private set; }

        public bool ReverseDirection { get; set; }

        public bool TolerateQueryErrors { get; set; }

        public EventLogSession Session { get; set; }
    }

    /// <summary>
    /// Reads the entries that a QueryList selects: each Query's Path, within its SystemTime range
    /// (start inclusive, end exclusive), oldest first or newest first with ReverseDirection.
    /// </summary>
    public class EventLogReader : IDisposable
    {
        private static readonly Regex QueryPattern = new Regex(
            "<Query[^>]*Path=\"(?<path>[^\"]*)\"[^>]*>.*?@SystemTime &gt;= '(?<start>[^']*)'.*?@SystemTime &lt; '(?<end>[^']*)'.*?</Query>",
            RegexOptions.Singleline);

        private readonly Queue<EventRecord> _records;

        public EventLogReader(EventLogQuery eventQuery)
        {
            var session = eventQuery.Session ?? new EventLogSession(".", null, null, null, SessionAuthentication.Default);
            var logs = session.GetLogs();
            var records = new List<EventRecord>();
            // Only Query elements that match this pattern (a path plus a lower and an upper
            // SystemTime bound) are read, and other tests in the XPath, such as level or event ID,
            // are not applied. Query elements that don't match are skipped silently, whereas the
            // real reader evaluates the whole query.
            foreach (Match query in QueryPattern.Matches(eventQuery.Query))
            {
                string path = query.Groups["path"].Value;
                DateTime start = ParseUtc(query.Groups["start"].Value);
                DateTime end = ParseUtc(query.Groups["end"].Value);
                EventLog log = logs.FirstOrDefault(l => l.Log == path || l.LogDisplayName == path);
                if (log == null)
                {
                    if (eventQuery.TolerateQueryErrors) continue;
                    throw new EventLogException("The log " + path + " does not exist.", null);
                }
                foreach (EventLogEntry entry in log.Entries)
                {
                    DateTime written = entry.TimeWritten.ToUniversalTime();
                    if (written >= start && written < end)
                    {
                        records.Add(new EventRecord(entry, path));
                    }
                }
            }
            var ordered = records.OrderBy(r => r.TimeCreated.Value);
            _records = new Queue<EventRecord>(eventQuery.ReverseDirection ? ordered.Reverse() : ordered);
        }

        private static DateTime ParseUtc(string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
        }

        public EventRecord ReadEvent()
        {
            return _records.Count > 0 ? _records.Dequeue() : null;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// One entry, with its entry type turned into the Level and Keywords the new API reports.
    /// </summary>
    public class EventRecord
    {
        private readonly EventLogEntry _entry;

        internal EventRecord(EventLogEntry entry, string logName)
        {
            _entry = entry;
            LogName = logName;
            switch (entry.EntryType)
            {
                case EventLogEntryType.Error:
                    Level = (byte)StandardEventLevel.Error;
                    break;
                case EventLogEntryType.Warning:
                    Level = (byte)StandardEventLevel.Warning;
                    break;
                case EventLogEntryType.SuccessAudit:
                    Level = (byte)StandardEventLevel.LogAlways;
                    Keywords = (long)StandardEventKeywords.AuditSuccess;
                    break;
                case EventLogEntryType.FailureAudit:
                    Level = (byte)StandardEventLevel.LogAlways;
                    Keywords = (long)StandardEventKeywords.AuditFailure;
                    break;
                default:
                    Level = (byte)StandardEventLevel.Informational;
                    break;
            }
            if (entry.UserName != null && entry.UserName.StartsWith("S-1-"))
            {
                UserId = new SecurityIdentifier(entry.UserName);
            }
        }

        public string LogName { get; private set; }

        public byte? Level { get; private set; }

        public long? Keywords { get; private set; }

        public SecurityIdentifier UserId { get; private set; }

        public DateTime? TimeCreated { get { return _entry.TimeWritten; } }

        public int? Task { get { return _entry.CategoryNumber; } }

        public string TaskDisplayName { get { return _entry.Category; } }

        public int Id { get { return (int)_entry.InstanceId; } }

        public string MachineName { get { return _entry.MachineName; } }

        public string ProviderName { get { return _entry.Source; } }

        public string FormatDescription()
        {
            return _entry.Message;
        }
    }
}
