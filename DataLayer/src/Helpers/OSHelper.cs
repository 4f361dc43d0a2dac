/*
 * Decides whether the newer event log API can be used for a host by checking the local OS version
 * and then opening a test session to that host with the given credentials.
 */
namespace DataLayer.Helpers
{
    using System;
    using System.Diagnostics.Eventing.Reader;
    using System.Security;

    public class OSHelper
    {
        /// <summary>
        /// Determines whether the newer event log API can be used for the host
        /// </summary>
        public static bool UseNewApi(string host, string domain, string username, string password)
        {
            // This reads the version of the machine running the code, not of host; below 6 the
            // remote probe is skipped.
            if (Environment.OSVersion.Version.Major < 6)                
            {
                Logging.Log.Debug("OS is old one");
                return false;
            }
            try
            {
                using SecureString securedPassword = new SecureString();
                foreach (char c in password)
                {
                    securedPassword.AppendChar(c);
                }
                // Listing the log names serves as the probe: an EventLogException returns false,
                // while other exceptions reach the caller.
                using var session = new EventLogSession(host, domain, username, securedPassword, SessionAuthentication.Default);
                session.GetLogNames();
            }
            catch(EventLogException)
            {
                Logging.Log.Debug("OS is old one");
                return false;
            }
            Logging.Log.Debug("OS is new one");
            return true;
        }
    }
}
