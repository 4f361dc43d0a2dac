using System.ComponentModel;

namespace EventLogConsolidator
{
    /// <summary>
    /// An entry of the alert list. Source "Any" matches every source; a default alert is
    /// predefined and never removed.
    /// </summary>
    public class AlertDescriptor : IEventLog, INotifyPropertyChanged
    {
        private bool _alert;
        private bool _silenced;

        public long EventID { get; set; }

        public string Source { get; set; }

        public string Level { get; set; }

        public string LogType { get; set; }

        public string Description { get; set; }

        public bool IsDefault { get; set; }

        public bool Alert
        {
            get { return _alert; }
            set { _alert = value; OnPropertyChanged("Alert"); }
        }

        public bool Silenced
        {
            get { return _silenced; }
            set { _silenced = value; OnPropertyChanged("Silenced"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
