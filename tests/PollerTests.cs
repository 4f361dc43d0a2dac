using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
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
        private static EventLogPollerBase Create(bool newApi)
        {
            var server = new ServerInformation { Host = "localhost" };
            server.Credentials = new UserCredentials { Domain = "", Name = "", Password = "" };
            if (newApi)
            {
                return new EventLogPollerEx("SP[localhost]", server, new[] { EventLogStore.LogName }, false);
            }
            return new EventLogPoller("SP[localhost]", server, EventLogStore.LogName, false);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PollerLoadsItsHistoryWindowAndEachPoll(bool newApi)
        {
            string tag = Guid.NewGuid().ToString("N");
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
                Assert.Equal(PollerStatus.ResultsReady, poller.Status);
                collected.AddRange(poller.Collect());
            }
            Assert.Equal(Polls + 1, collected.Count(e => e.Message.EndsWith(tag)));
            Assert.Equal(EventLogStore.LogName, collected.First(e => e.Message.EndsWith(tag)).EventLogName);
        }
    }
}
