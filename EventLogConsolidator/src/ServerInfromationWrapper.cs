/*
 * Holds a ServerInformation together with the consolidator ID and chart slot that the views bind
 * to, and raises PropertyChanged for each change so bound lists refresh. The action passed to the
 * constructor may be null. UpdateServer swaps in a new server and ID on the same object, so
 * existing bindings keep pointing at it. ServerInformationComparer matches servers by host name
 * without regard to case.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DataLayer.Data;

namespace EventLogConsolidator
{
    /// <summary>
    /// A monitored server as the lists and the chart see it: its consolidator ID and its chart
    /// slot. Toggling IsMonitored tells the controller to redraw.
    /// </summary>
    public class ServerInfromationWrapper : INotifyPropertyChanged
    {
        private readonly Action _serverChanged;
        private int _serverIndex;
        private bool _isMonitored = true;

        public ServerInfromationWrapper(int index, ServerInformation server, string uniqueId, Action serverChanged)
        {
            _serverIndex = index;
            Server = server;
            ServerUniqueID = uniqueId;
            _serverChanged = serverChanged;
        }

        public ServerInformation Server { get; private set; }

        public string ServerUniqueID { get; private set; }

        public string ServerName
        {
            get { return Server.Host; }
        }

        public int ServerIndex
        {
            get { return _serverIndex; }
            set { _serverIndex = value; OnPropertyChanged("ServerIndex"); }
        }

        public bool IsMonitored
        {
            get { return _isMonitored; }
            set
            {
                // Setting the same value returns early, so neither PropertyChanged nor the action
                // fires and no redraw follows.
                if (_isMonitored == value)
                {
                    return;
                }
                _isMonitored = value;
                OnPropertyChanged("IsMonitored");
                if (_serverChanged != null)
                {
                    _serverChanged();
                }
            }
        }

        public void UpdateServer(ServerInformation server, string newUniqueId)
        {
            // ServerIndex and IsMonitored are left as they are; only Server and ServerName are
            // announced to bindings.
            Server = server;
            ServerUniqueID = newUniqueId;
            OnPropertyChanged("Server");
            OnPropertyChanged("ServerName");
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            // Copying the handler first means a subscriber removed between the null check and the
            // call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    /// <summary>
    /// Two servers are the same when their hosts are equal, ignoring case.
    /// </summary>
    public class ServerInformationComparer : IEqualityComparer<ServerInformation>
    {
        public bool Equals(ServerInformation x, ServerInformation y)
        {
            // Example: "SRV01" and "srv01" are equal; two null hosts also compare equal, while one
            // null host never equals a non-null one.
            return string.Equals(x.Host, y.Host, StringComparison.InvariantCultureIgnoreCase);
        }

        public int GetHashCode(ServerInformation obj)
        {
            // Upper-casing before hashing keeps the hash in step with the case-blind Equals, so
            // "SRV01" and "srv01" get the same hash; a null host hashes to 0.
            return obj.Host == null ? 0 : obj.Host.ToUpperInvariant().GetHashCode();
        }
    }
}
