using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace EventLogConsolidator.Tests
{
    /// <summary>
    /// Points Mono's EventLog at a folder of the tests' own and writes entries into a test log.
    /// </summary>
    public static class EventLogStore
    {
        public const string LogName = "ElcTestLog";
        public const string Source = "ElcTestSource";
        private static readonly object _lock = new object();

        static EventLogStore()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                string folder = Path.Combine(Path.GetTempPath(), "elc-eventlog-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(folder);
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            }
            if (!EventLog.SourceExists(Source))
            {
                EventLog.CreateEventSource(Source, LogName);
            }
        }

        /// <summary>
        /// Sets the store up before a test reads logs without writing any.
        /// </summary>
        public static void Open()
        {
        }

        public static void Write(string message, EventLogEntryType type, int eventId)
        {
            lock (_lock)
            {
                // The store stamps entries by a coarser clock than DateTime.Now: entries kept
                // apart from each other and from a poll's reading of the clock keep their order.
                Thread.Sleep(20);
                EventLog.WriteEntry(Source, message, type, eventId);
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// Writes an entry into a log of its own and dates it back: the store dates an entry by
        /// the time of its file.
        /// </summary>
        public static void WriteAt(string log, string message, DateTime written)
        {
            lock (_lock)
            {
                string source = log + "Source";
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, log);
                }
                EventLog.WriteEntry(source, message, EventLogEntryType.Information, 5);
                string folder = Path.Combine(Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length), log);
                File.SetLastWriteTime(Directory.GetFiles(folder).OrderBy(f => int.Parse(Path.GetFileNameWithoutExtension(f))).Last(), written);
            }
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime limit = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > limit) return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
