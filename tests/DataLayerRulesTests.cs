/*
 * Checks three data-layer rules on their own: records read through the newer EventLogReader API
 * keep the entry type they were written with, UserCredentials encrypts and decrypts its password,
 * and Logging.UpdateLevel maps a settings index to a log4net root level.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using DataLayer;
using DataLayer.Data;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Xunit;

namespace EventLogConsolidator.Tests
{
    public class DataLayerRulesTests
    {
        [Fact]
        public void NewApiRecordsKeepTheirEntryType()
        {
            string tag = System.Guid.NewGuid().ToString("N");
            var types = new[] { EventLogEntryType.Error, EventLogEntryType.Warning, EventLogEntryType.Information,
                                EventLogEntryType.SuccessAudit, EventLogEntryType.FailureAudit };
            foreach (var type in types)
            {
                // One entry is written for each type, and each message begins with the type's name
                // and ends with the tag.
                EventLogStore.Write(type + " " + tag, type, 100);
            }
            // The select keeps records created between 2000 and 2100 UTC; &gt; and &lt; escape the
            // comparison signs inside the XML query text.
            var query = "<QueryList><Query Id=\"0\" Path=\"" + EventLogStore.LogName + "\"><Select Path=\"" + EventLogStore.LogName +
                        "\">*[System[TimeCreated[@SystemTime &gt;= '2000-01-01T00:00:00.000Z' and @SystemTime &lt; '2100-01-01T00:00:00.000Z']]]</Select></Query></QueryList>";
            // ReverseDirection reads newest first, so the expected types are the written order
            // reversed.
            var reader = new EventLogReader(new EventLogQuery(EventLogStore.LogName, PathType.LogName, query) { ReverseDirection = true });
            var read = new System.Collections.Generic.List<EventLogEntryDescriptorEx>();
            for (var record = reader.ReadEvent(); record != null; record = reader.ReadEvent())
            {
                read.Add(new EventLogEntryDescriptorEx(record, "SP[localhost]"));
            }
            var mine = read.Where(e => e.Message.EndsWith(tag)).ToList();

            Assert.Equal(types.Reverse(), mine.Select(e => e.EntryType));
            // Zip pairs each record with the next one, so TimeWritten must never increase along
            // the list.
            Assert.True(mine.Zip(mine.Skip(1), (a, b) => a.TimeWritten >= b.TimeWritten).All(x => x));
        }

        [Fact]
        public void EncryptedPasswordRoundTrips()
        {
            var credentials = new UserCredentials { Password = "s3cret" };
            string encrypted = credentials.EncryptedPassword;
            Assert.False(string.IsNullOrEmpty(encrypted));
            Assert.DoesNotContain("s3cret", encrypted);

            Assert.Equal("s3cret", new UserCredentials { EncryptedPassword = encrypted }.Password);
            // Text that is not valid base64 must give an empty password instead of throwing.
            Assert.Equal(string.Empty, new UserCredentials { EncryptedPassword = "not base64!" }.Password);
            // An empty password encrypts to an empty string.
            Assert.Equal(string.Empty, new UserCredentials { Password = "" }.EncryptedPassword);
        }

        [Fact]
        public void UpdateLevelMapsTheSettingsIndex()
        {
            var root = ((Hierarchy)LogManager.GetRepository(typeof(Logging).Assembly)).Root;
            Logging.UpdateLevel((int)LogLevel.Errors);
            Assert.Equal(Level.Error, root.Level);
            Logging.UpdateLevel((int)LogLevel.Debugs);
            Assert.Equal(Level.All, root.Level);
            // An index outside the known levels, such as 42, turns logging off.
            Logging.UpdateLevel(42);
            Assert.Equal(Level.Off, root.Level);
        }
    }
}
