/*
 * Holds the connection settings for one polled host, with defaults of a 30-second polling
 * interval, one hour of history and an empty credentials object.
 */
namespace DataLayer.Data
{
    using System;
    using System.Runtime.CompilerServices;

    public class ServerInformation : ICloneable
    {
        public ServerInformation()
        {
            Credentials = new UserCredentials();
            PollingInterval = TimeSpan.FromSeconds(30);
            MaxHistory = TimeSpan.FromHours(1);
        }

        public string Host { get; set; }

        public TimeSpan PollingInterval { get; set; }

        public TimeSpan MaxHistory { get; set; }

        public UserCredentials Credentials { get; set; }

        /// <summary>
        /// Host and the two TimeSpans are assigned directly, while Credentials go through their own
        /// Clone; Credentials must be non-null here or this throws NullReferenceException.
        /// </summary>
        public object Clone()
        {
            ServerInformation serverInformation = new ServerInformation();
            serverInformation.Host = Host;
            serverInformation.Credentials = (UserCredentials)Credentials.Clone();
            serverInformation.PollingInterval = PollingInterval;
            serverInformation.MaxHistory = MaxHistory;
            return serverInformation;
        }
    }
}
