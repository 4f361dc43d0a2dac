/*
 * Exercises the Consolidator end to end against the local test event log: connecting, adding and
 * removing servers, waiting until it reports ready, querying consolidated events by time window,
 * and shutting down. Each test that writes entries tags them with a fresh GUID, so it picks out
 * only its own entries from a log it shares with other tests and earlier runs. Waiting always goes
 * through EventLogStore.WaitFor, which retries a condition every 100 ms until a limit in seconds.
 * The tests that add servers end with Shutdown, most of them inside a finally block so the pollers
 * stop even when an assertion fails.
 */
using System;
using System.Diagnostics;
using System.Linq;
using DataLayer.Data;
using DataLayer.Polling;
using Xunit;

namespace EventLogConsolidator.Tests
{
    /// <summary>
    /// Drives the Consolidator as the app does, against the test event log store.
    /// </summary>
    public class ConsolidatorTests
    {
        /// <summary>
        /// Open runs the store's static setup, so the test log and source exist before any
        /// consolidator reads them.
        /// </summary>
        private static ServerInformation LocalServer()
        {
            EventLogStore.Open();
            var server = new ServerInformation { Host = "localhost", PollingInterval = TimeSpan.FromSeconds(1) };
            server.Credentials = new UserCredentials { Domain = "", Name = "", Password = "" };
            return server;
        }

        [Fact]
        public void TryConnectAcceptsThisMachineAndReportsAFailedLogon()
        {
            var consolidator = new Consolidator();
            string message;
            // With empty credentials the connection to this machine must succeed, and message must
            // be an empty string rather than null.
            Assert.True(consolidator.TryConnectToEventLogServer(LocalServer(), out message));
            Assert.Equal(string.Empty, message);

            var withUser = LocalServer();
            // A domain and user that do not exist must make the same call fail and explain why in
            // a nonempty message.
            withUser.Credentials = new UserCredentials { Domain = "NOWHERE", Name = "nobody", Password = "x" };
            Assert.False(consolidator.TryConnectToEventLogServer(withUser, out message));
            Assert.False(string.IsNullOrEmpty(message));
        }

        [Fact]
        public void AddedServerReturnsItsEntriesOldestFirstAndPicksUpNewOnes()
        {
            // The "N" format gives 32 hex digits with no dashes, and the filters below match it
            // with EndsWith.
            string tag = Guid.NewGuid().ToString("N");
            EventLogStore.Write("first " + tag, EventLogEntryType.Error, 7);
            EventLogStore.Write("second " + tag, EventLogEntryType.Warning, 9);
            // written is read after both writes, and Write sleeps around each entry, so both
            // entries fall at or before this moment.
            DateTime written = DateTime.Now;

            var consolidator = new Consolidator();
            try
            {
                consolidator.AddServer(LocalServer());
                Assert.True(EventLogStore.WaitFor(consolidator.IsReady, 30));

                var events = consolidator.GetConsolidatedEvents(written.AddMinutes(-10), written)
                    .Where(e => e.Message.EndsWith(tag)).ToList();
                // The entries must come back oldest first, in the order they were written.
                Assert.Equal(new[] { "first " + tag, "second " + tag }, events.Select(e => e.Message));
                Assert.Equal(EventLogEntryType.Error, events[0].EntryType);
                Assert.Equal(9, events[1].InstanceId);
                // A window that ends five minutes before the writes must hold none of the tagged
                // entries, so both time bounds are applied.
                Assert.DoesNotContain(consolidator.GetConsolidatedEvents(written.AddMinutes(-10), written.AddMinutes(-5)), e => e.Message.EndsWith(tag));

                // The window ends at DateTime.Now on each check, so it keeps growing while WaitFor
                // waits for a poll to bring the new entry in.
                EventLogStore.Write("later " + tag, EventLogEntryType.Information, 11);
                Assert.True(EventLogStore.WaitFor(() => consolidator
                    .GetConsolidatedEvents(written, DateTime.Now).Any(e => e.Message == "later " + tag), 60));
            }
            finally
            {
                consolidator.Shutdown();
            }
        }

        [Fact]
        public void HistoryLoadRunsThroughLastMonth()
        {
            var consolidator = new Consolidator();
            // A concurrent bag takes adds from whatever thread raises the event while the test
            // thread reads it.
            var raised = new System.Collections.Concurrent.ConcurrentBag<PollerHistoricalStatus>();
            consolidator.HistoricalDataLoaded += (s, e) => raised.Add(e.NewStatus);
            try
            {
                consolidator.AddServer(LocalServer());
                // Neither an unknown ID nor a server removed before its history counts any more.
                var other = LocalServer();
                other.Host = Environment.MachineName;
                // AddServer returns the ID that RemoveServer takes, so this server is removed
                // before its history can load.
                consolidator.RemoveServer(consolidator.AddServer(other));
                consolidator.RemoveServer("SP[unknown]");
                // Only the first localhost server is left, and its history must still reach
                // LastMonthLoaded within 60 seconds.
                Assert.True(EventLogStore.WaitFor(() => raised.Contains(PollerHistoricalStatus.LastMonthLoaded), 60));
            }
            finally
            {
                consolidator.Shutdown();
            }
        }

        [Fact]
        public void ServerThatCannotBeReadCountsAsReady()
        {
            var consolidator = new Consolidator();
            var server = LocalServer();
            // With a null password the server cannot be read, yet the consolidator must still turn
            // ready and report no events.
            server.Credentials.Password = null;
            try
            {
                consolidator.AddServer(server);
                Assert.True(EventLogStore.WaitFor(consolidator.IsReady, 30));
                Assert.Empty(consolidator.GetConsolidatedEvents(DateTime.Now.AddHours(-1), DateTime.Now));
            }
            finally
            {
                consolidator.Shutdown();
            }
        }

        [Fact]
        public void PollerStatesFollowAddAndRemove()
        {
            EventLogStore.Write("states", EventLogEntryType.Information, 1);
            var consolidator = new Consolidator();
            string id = consolidator.AddServer(LocalServer());
            Assert.True(EventLogStore.WaitFor(consolidator.IsReady, 30));

            // The states of a known server are nonempty and none is Error; for an ID no AddServer
            // returned, the result is null.
            var states = consolidator.GetInternalPollerStates(id);
            Assert.NotEmpty(states);
            Assert.DoesNotContain(PollerStatus.Error, states.Values);
            Assert.Null(consolidator.GetInternalPollerStates("SP[unknown]"));

            consolidator.RemoveServer(id);
            Assert.Null(consolidator.GetInternalPollerStates(id));
            // Once its only server is removed, the consolidator is no longer ready.
            Assert.False(consolidator.IsReady());

            consolidator.AddServer(LocalServer());
            consolidator.Shutdown();
            // A server added and shut down at once leaves the consolidator not ready.
            Assert.False(consolidator.IsReady());
        }
    }
}
