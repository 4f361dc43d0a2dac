using System;

namespace EventLogConsolidator
{
    /// <summary>
    /// What the add-server form binds its host and user name to; an empty host is refused, which
    /// the form shows as a validation error before any credentials test starts.
    /// </summary>
    public class ServerForm
    {
        private string _host;

        public string Host
        {
            get { return _host; }
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new ArgumentException("Please enter an IP address or a host name.");
                }
                _host = value;
            }
        }

        public string UserName { get; set; }
    }
}
