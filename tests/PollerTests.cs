/*
 * Runs both event-log pollers directly, the EventLogPoller and the EventLogPollerEx, through the
 * same cycle: Initialize, wait for Ready, Collect the first load, then Poll, wait until the status
 * leaves ReadingData, and Collect again. Two more tests load history from entries the store dates
 * back; one of them calls the private StartLoadingHistory through reflection to set a Sunday
 * window. The last test checks that PollScheduler runs a task that another task's callback
 * scheduled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using DataLayer.Data;
using DataLayer.Polling;
using Xunit;

namespace EventLogConsolidator.Tests
{
    /// <summary>
    /// ServerPoller picks one poller by the kernel version here, so each is run on its own.
    /// </summary>
    public class PollerTests
    {
        /// <summary>
        /// newApi picks EventLogPollerEx, which takes an array of log names, and otherwise
        /// EventLogPoller with a single log; the history flag is passed through as given.
        /// </summary>
        private static EventLogPollerBase Create(bool newApi, string log = EventLogStore.LogName, bool history = false)
        {
            var server = new ServerInformation { Host = "localhost" };
            server.Credentials = new UserCredentials { Domain = "", Name = "", Password = "" };
            if (newApi)
            {
                return new EventLogPollerEx("SP[localhost]", server, new[] { log }, history);
            }
            return new EventLogPoller("SP[localhost]", server, log, history);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PollerLoadsItsHistoryWindowAndEachPoll(bool newApi)
        {
            string tag = Guid.NewGuid().ToString("N");
            // Written before Initialize, this entry must come back through the first Collect
            // rather than through a poll.
            EventLogStore.Write("before " + tag, EventLogEntryType.Warning, 9);
            var poller = Create(newApi);
            var collected = new List<ILogEntryDescriptor>();

            poller.Initialize();
            Assert.True(EventLogStore.WaitFor(() => poller.Status == PollerStatus.Ready, 30));
            collected.AddRange(poller.Collect());
            Assert.Contains(collected, e => e.Message == "before " + tag && e.EntryType == EventLogEntryType.Warning);

            // Pool threads are reused: many polls in a row must all succeed.
            const int Polls = 12;
            for (int i = 0; i < Polls; i++)
            {
                EventLogStore.Write("poll" + i + " " + tag, EventLogEntryType.Information, 11);
                poller.Poll();
                Assert.True(EventLogStore.WaitFor(() => poller.Status != PollerStatus.ReadingData, 30));
                // Every poll must finish as ResultsReady, not Error.
                Assert.Equal(PollerStatus.ResultsReady, poller.Status);
                collected.AddRange(poller.Collect());
            }
            // Twelve poll entries plus the one written first make 13, so no tagged entry is lost
            // or collected twice.
            Assert.Equal(Polls + 1, collected.Count(e => e.Message.EndsWith(tag)));
            Assert.Equal(EventLogStore.LogName, collected.First(e => e.Message.EndsWith(tag)).EventLogName);
        }

        private static bool WaitForLastMonth(EventLogPollerBase poller, Action start)
        {
            bool loaded = false;
            // The handler is attached before start, so an early event is not missed; |= keeps
            // loaded true once LastMonthLoaded has been seen, even if other statuses follow.
            poller.HistoricalDataLoaded += (s, e) => loaded |= e.NewStatus == PollerHistoricalStatus.LastMonthLoaded;
            start();
            return EventLogStore.WaitFor(() => loaded, 30);
        }

        [Fact]
        public void OldPollerHistoryKeepsAnEntryBetweenTwoBoundaries()
        {
            // Ten days back lies past last week's boundary and within this or last month.
            string tag = Guid.NewGuid().ToString("N");
            // The entry goes into a log of its own, and the store dates it ten days back.
            EventLogStore.WriteAt("ElcOldHistoryLog", "old " + tag, DateTime.Now.AddDays(-10));
            var poller = Create(false, "ElcOldHistoryLog", true);

            Assert.True(WaitForLastMonth(poller, poller.Initialize));
            Assert.Single(poller.Collect(), e => e.Message == "old " + tag);
        }

        [Fact]
        public void HistoryOnASundayLoadsEachEntryOnce()
        {
            // On a Sunday the week starts at the load's own end.
            string tag = Guid.NewGuid().ToString("N");
            // DayOfWeek counts Sunday as 0, so today minus DayOfWeek is this week's Sunday, and
            // seven more days give the Sunday before; on a Wednesday that is ten days back, at
            // noon.
            DateTime sunday = DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek - 7).AddHours(12);
            EventLogStore.WriteAt("ElcWeekLog", "sunday " + tag, sunday.AddHours(-2));
            var poller = Create(true, "ElcWeekLog");
            poller.Initialize();
            Assert.True(EventLogStore.WaitFor(() => poller.Status == PollerStatus.Ready, 30));

            // StartLoadingHistory is non-public, so reflection invokes it with the Sunday noon
            // first and an hour earlier second.
            var load = typeof(EventLogPollerEx).GetMethod("StartLoadingHistory", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True(WaitForLastMonth(poller, () => load.Invoke(poller, new object[] { sunday, sunday.AddHours(-1) })));
            // The entry at 10:00 that Sunday must be collected exactly once.
            Assert.Single(poller.Collect(), e => e.Message == "sunday " + tag);
        }

        [Fact]
        public void SchedulerRunsAPollThatAnotherPollSchedules()
        {
            var scheduler = new PollScheduler("SP[localhost]");
            var ran = new System.Collections.Concurrent.ConcurrentBag<string>();
            PollTask.ScheduledPollCallback second = id => ran.Add(id);
            // The first task's callback schedules the second from inside the scheduler, and the
            // test passes once the second callback has run within 20 seconds.
            scheduler.SchedulePoll(new PollTask
            {
                EventLogPollerId = "first",
                PollCallback = id => scheduler.SchedulePoll(new PollTask { EventLogPollerId = "second", PollCallback = second }, DateTime.Now)
            }, DateTime.Now);
            try
            {
                Assert.True(EventLogStore.WaitFor(() => ran.Contains("second"), 20));
            }
            finally
            {
                scheduler.Stop();
            }
        }
    }
}
