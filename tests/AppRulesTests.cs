/*
 * Runs rules of the app's model under xUnit with no window open: CustomFilter acceptance, the
 * HistoricalPeriods bounds, and ExportHelper's CSV output. The time test reads the clock itself
 * and allows a five-second window. The CSV test writes to a temporary file and deletes it in a
 * finally block.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using DataLayer;
using DataLayer.BinaryLogic;
using DataLayer.Data;
using DataLayer.Polling;
using EventLogConsolidator.Controls;
using Xunit;

namespace EventLogConsolidator.Tests
{
    /// <summary>
    /// Rules of the app's model that run without WPF: filters, time periods and CSV export.
    /// </summary>
    public class AppRulesTests
    {
        /// <summary>
        /// Every entry is from the System log on SP[localhost], with the same timestamp, user and
        /// message, so the filters are checked only on ID, type and source.
        /// </summary>
        private static CachedLogEntryDescriptor Entry(long id, EventLogEntryType type, string source)
        {
            return new CachedLogEntryDescriptor
            {
                InstanceId = id, EntryType = type, Source = source, EventLogName = "System",
                ServerId = "SP[localhost]", TimeWritten = new DateTime(2026, 12, 1, 10, 0, 0), UserName = "u", Message = "m"
            };
        }

        [Fact]
        public void FiltersAcceptByColumnAlternativesAndAllColumns()
        {
            Assert.True(new CustomFilter { Name = "All Logs" }.AcceptCondition(Entry(1, EventLogEntryType.Information, "Any")));

            // Built as the controller builds the filter of alert 7 with source Any.
            var alert = new CustomFilter();
            // Conditions on different columns must all hold, while two conditions on one column
            // act as alternatives. Here event 7 passes at Error or Warning and fails at
            // Information, and event 9 fails even at Error.
            alert.Conditions.Add(new CustomCondition(FilterColums.EventId, Operand.Is, 7L));
            alert.Conditions.Add(new CustomCondition(FilterColums.Level, Operand.Is, EventLogEntryType.Error));
            alert.Conditions.Add(new CustomCondition(FilterColums.Level, Operand.Is, EventLogEntryType.Warning));
            Assert.True(alert.AcceptCondition(Entry(7, EventLogEntryType.Error, "disk")));
            Assert.True(alert.AcceptCondition(Entry(7, EventLogEntryType.Warning, "atapi")));
            Assert.False(alert.AcceptCondition(Entry(7, EventLogEntryType.Information, "disk")));
            Assert.False(alert.AcceptCondition(Entry(9, EventLogEntryType.Error, "disk")));
            Assert.True(alert.ContainsCondition(FilterColums.EventId, 7L));
            // ContainsCondition looks for a condition with that column and value; this filter has
            // none on Source.
            Assert.False(alert.ContainsCondition(FilterColums.Source, "disk"));

            // As the filter editor makes it: values typed or picked as text.
            var custom = new CustomFilter { Name = "Disk errors", IsCustom = true };
            // Text values also match typed entry values: "Error" matches EventLogEntryType.Error,
            // and "Disk" matches the source "disk" regardless of case.
            custom.Conditions.Add(new CustomCondition(FilterColums.Level, Operand.Is, "Error"));
            custom.Conditions.Add(new CustomCondition(FilterColums.Source, Operand.Is, "Disk"));
            Assert.True(custom.AcceptCondition(Entry(3, EventLogEntryType.Error, "disk")));
            Assert.False(custom.AcceptCondition(Entry(3, EventLogEntryType.Error, "atapi")));
            Assert.False(custom.AcceptCondition(Entry(3, EventLogEntryType.Warning, "disk")));
            Assert.True(custom.ContainsCondition(FilterColums.Level, EventLogEntryType.Error));
        }

        [Fact]
        public void TimePeriodsAgreeWithThePollersHistoryBoundaries()
        {
            // Taking before first means each start read later is at or after its expected value,
            // which is why every range begins at zero.
            DateTime before = DateTime.Now;
            var expected = new Dictionary<TimePeriod, DateTime>
            {
                { HistoricalPeriods.LastHour, before.AddHours(-1) },
                { HistoricalPeriods.Today, before.Date },
                { HistoricalPeriods.Last24Hours, before.AddHours(-24) },
                { HistoricalPeriods.Yesterday, before.AddDays(-1).Date },
                { HistoricalPeriods.ThisWeek, before.AddDays(-(int)before.DayOfWeek) },
                { HistoricalPeriods.LastWeek, before.AddDays(-7) },
                { HistoricalPeriods.ThisMonth, before.Date.AddDays(1 - before.Day) },
                { HistoricalPeriods.LastMonth, before.AddMonths(-1) }
            };
            foreach (var pair in expected)
            {
                Assert.InRange(pair.Key.StartTime - pair.Value, TimeSpan.Zero, TimeSpan.FromSeconds(5));
                Assert.InRange(pair.Key.Period - (before - pair.Value), TimeSpan.Zero, TimeSpan.FromSeconds(5));
            }
            // Yesterday ends at today's midnight rather than now; ThisMonth ends at the moment of
            // reading.
            Assert.Equal(DateTime.Today, HistoricalPeriods.Yesterday.EndTime);
            Assert.InRange(HistoricalPeriods.ThisMonth.EndTime - before, TimeSpan.Zero, TimeSpan.FromSeconds(5));

            Assert.Equal(PollerHistoricalStatus.None, HistoricalPeriods.LastHour.PollerHistoricalStatus);
            Assert.Equal(PollerHistoricalStatus.LastMonthLoaded, HistoricalPeriods.LastMonth.PollerHistoricalStatus);
            Assert.Equal(PollerHistoricalStatus.YesterdayLoaded, HistoricalPeriods.Yesterday.PollerHistoricalStatus);
            Assert.Equal(TimeSpan.FromMinutes(10), HistoricalPeriods.LastHour.Interval);
            Assert.Equal(TimeSpan.FromDays(1), HistoricalPeriods.LastWeek.Interval);
        }

        [Fact]
        public void CsvExportWritesTheChosenColumnsQuoted()
        {
            var server = new ServerInformation { Host = "srv01" };
            // The Server column is filled from the host, srv01.
            server.Credentials = new UserCredentials { Name = "", Domain = "", Password = "" };
            var wrapper = new ServerInfromationWrapper(1, server, "SP[srv01]", null);
            var entry = Entry(7, EventLogEntryType.Error, "disk");
            // The message holds a comma, quotes and a newline, so the expected cell is wrapped in
            // quotes, with each inner quote doubled and the newline kept inside the cell.
            entry.Message = "Bad block, on \"disk\"\nnext line";
            var entries = new List<LogEntryWrapper> { new LogEntryWrapper(entry, wrapper) };
            string path = Path.GetTempFileName();
            try
            {
                string message;
                // Columns come out in the order Level, Server, Description, after a header row,
                // and success leaves message empty.
                Assert.True(new ExportHelper().ExportToCSV(path, ExportColumnsTypes.Level | ExportColumnsTypes.Server | ExportColumnsTypes.Description, entries, out message));
                Assert.Equal(string.Empty, message);
                Assert.Equal("Level,Server,Description" + Environment.NewLine + "Error,srv01,\"Bad block, on \"\"disk\"\"\nnext line\"" + Environment.NewLine,
                             File.ReadAllText(path));

                // A path below the temporary file, which is a file and not a folder, cannot be
                // written; the call is expected to return true and report the problem through
                // message.
                Assert.True(new ExportHelper().ExportToCSV(Path.Combine(path, "missing", "x.csv"), ExportColumnsTypes.Level, entries, out message));
                Assert.NotEqual(string.Empty, message);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
