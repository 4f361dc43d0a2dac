/*
 * Round-trips the user data file through DataSaveHelper.SaveUserData and LoadUsersData, checking
 * that passwords are stored encrypted and that servers, alerts, filters, log types and sources
 * come back as saved. It also loads the predefined alerts file shipped beside the DataLayer
 * assembly, and checks that a truncated file, a file with unparsable values and a missing file all
 * load as null. Temporary files are deleted in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DataLayer.BinaryLogic;
using DataLayer.Data;
using Xunit;

namespace EventLogConsolidator.Tests
{
    /// <summary>
    /// The user data file and the predefined alerts, as MainWindow saves and loads them.
    /// </summary>
    public class UserDataTests
    {
        /// <summary>
        /// A 45-second polling interval and a two-hour history let the round trip check that both
        /// time spans survive.
        /// </summary>
        private static ServerInformation Server(string host, string user, string password)
        {
            return new ServerInformation
            {
                Host = host, PollingInterval = TimeSpan.FromSeconds(45), MaxHistory = TimeSpan.FromHours(2),
                Credentials = new UserCredentials { Domain = "CORP", Name = user, Password = password }
            };
        }

        [Fact]
        public void UserDataRoundTripsWithPasswordsEncrypted()
        {
            var filter = new CustomFilter { Name = "Disk", IsCustom = true };
            filter.Conditions.Add(new CustomCondition(FilterColums.Level, Operand.Is, "Error"));
            // The event ID is given as a long, and ContainsCondition below is checked with the
            // same 7L.
            filter.Conditions.Add(new CustomCondition(FilterColums.EventId, Operand.Is, 7L));
            // The description holds <, > and &, which the XML file must carry without breaking or
            // changing them.
            var alert = new AlertDescriptor { EventID = 7, Source = "Any", Level = "Error", LogType = "System", Description = "Bad <block> & more", Alert = true };
            string path = Path.GetTempFileName();
            try
            {
                // The lists go in the same order as the out parameters of LoadUsersData: servers,
                // alerts, filters, log types, sources.
                DataSaveHelper.SaveUserData(path, new List<ServerInformation> { Server("srv01", "alice", "pa$$word1"), Server("srv02", "bob", "s3cret") },
                    new List<AlertDescriptor> { alert }, new List<CustomFilter> { filter }, new List<string> { "System", "Application" }, new List<string> { "disk" });
                string text = File.ReadAllText(path);
                // Neither plain password may appear anywhere in the saved text.
                Assert.DoesNotContain("pa$$word1", text);
                Assert.DoesNotContain("s3cret", text);

                List<ServerInformation> servers;
                List<AlertDescriptor> alerts;
                List<CustomFilter> filters;
                List<string> logTypes, sources;
                DataSaveHelper.LoadUsersData(path, out servers, out alerts, out filters, out logTypes, out sources);

                Assert.Equal(new[] { "srv01", "srv02" }, servers.Select(s => s.Host));
                Assert.Equal(new[] { "pa$$word1", "s3cret" }, servers.Select(s => s.Credentials.Password));
                // FullName joins the domain and the user name with a backslash.
                Assert.Equal("CORP\\bob", servers[1].Credentials.FullName);
                Assert.Equal(TimeSpan.FromSeconds(45), servers[0].PollingInterval);
                Assert.Equal(TimeSpan.FromHours(2), servers[0].MaxHistory);
                var loaded = Assert.Single(alerts);
                Assert.Equal(7, loaded.EventID);
                Assert.Equal("Bad <block> & more", loaded.Description);
                Assert.True(loaded.Alert);
                // Silenced was never set, so it must load as false.
                Assert.False(loaded.Silenced);
                var loadedFilter = Assert.Single(filters);
                Assert.Equal("Disk", loadedFilter.Name);
                Assert.True(loadedFilter.IsCustom);
                // The conditions must come back in the order they were saved, and each
                // LeftOperational prints as its enum name.
                Assert.Equal(new[] { "Level", "EventId" }, loadedFilter.Conditions.Select(c => c.LeftOperational.ToString()));
                Assert.True(loadedFilter.ContainsCondition(FilterColums.EventId, 7L));
                Assert.Equal(new[] { "System", "Application" }, logTypes);
                Assert.Equal(new[] { "disk" }, sources);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ShippedPredefinedAlertsAreTheDefaultDiskAlerts()
        {
            // CodeBase is a URI; LocalPath turns it into a file path, so the file is looked up in
            // the folder of the DataLayer assembly.
            string path = Path.Combine(Path.GetDirectoryName(new Uri(typeof(DataSaveHelper).Assembly.CodeBase).LocalPath), "predefinedalerts.xml");
            var alerts = DataSaveHelper.LoadPredefinedAlerts(path);

            // The file holds three alerts in the order 7, 9, 11, and each of them is a default
            // alert whose Source is "Any".
            Assert.Equal(new long[] { 7, 9, 11 }, alerts.Select(a => a.EventID));
            Assert.All(alerts, a => Assert.True(a.IsDefault && a.Source == "Any"));
        }

        [Fact]
        public void MissingOrDamagedFilesYieldNothing()
        {
            string damaged = Path.GetTempFileName();
            // Truncated XML that cannot be parsed.
            File.WriteAllText(damaged, "<UserData><Servers><Server Host=");
            string badValues = Path.GetTempFileName();
            // Well-formed XML whose PollingInterval and MaxHistory values cannot be read as time
            // spans.
            File.WriteAllText(badValues, "<UserData><Servers><Server Host=\"a\" PollingInterval=\"soon\" MaxHistory=\"x\" /></Servers></UserData>");
            try
            {
                // The third path does not exist, and each case must leave servers, alerts and
                // filters null; log types and sources are not checked.
                foreach (var path in new[] { damaged, badValues, damaged + ".missing" })
                {
                    List<ServerInformation> servers;
                    List<AlertDescriptor> alerts;
                    List<CustomFilter> filters;
                    List<string> logTypes, sources;
                    DataSaveHelper.LoadUsersData(path, out servers, out alerts, out filters, out logTypes, out sources);
                    Assert.Null(servers);
                    Assert.Null(alerts);
                    Assert.Null(filters);
                }
                // LoadPredefinedAlerts must likewise return null for a damaged or missing file.
                Assert.Null(DataSaveHelper.LoadPredefinedAlerts(damaged));
                Assert.Null(DataSaveHelper.LoadPredefinedAlerts(damaged + ".missing"));
            }
            finally
            {
                File.Delete(damaged);
                File.Delete(badValues);
            }
        }
    }
}
