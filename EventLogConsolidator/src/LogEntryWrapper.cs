/*
 * Wraps one log entry descriptor with the server it came from and exposes the pair through
 * IEventLog, raising change notifications for the Alert and Silenced flags. Most properties read
 * the descriptor on every access. The message, category and user name are fetched together,
 * lazily, while impersonating the server's credentials, the first time any of them is read while
 * empty.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Xml.XPath;
using System;
using System.ComponentModel;
using DataLayer.Data;
using DataLayer.Helpers;
using System.Runtime.Remoting.Metadata.W3cXsd2001;

namespace EventLogConsolidator
{
	public class LogEntryWrapper : INotifyPropertyChanged, IEventLog
	{
		#region Data variables
        public ILogEntryDescriptor LogEntryDescriptor { get; set; }
        public ServerInfromationWrapper ServerInfo { get; set; }       
		#endregion

        public LogEntryWrapper(ILogEntryDescriptor logDescriptor, ServerInfromationWrapper server)
        {
            LogEntryDescriptor = logDescriptor;
            ServerInfo = server;
        }
		
		#region Alert related member variables
		private bool _alert = false;
        public bool Alert
        {
            get { return _alert; }
            set
            {
                _alert = value; OnPropertyChanged("Alert");
            }
        }

        private bool _silenced = false;
        public bool Silenced
        {
            get { return _silenced; }
            set
            {
                _silenced = value; OnPropertyChanged("Silenced");
            }
        }
		#endregion

		#region IEventLog Members

		/// <summary>
		/// The setter is empty, so assignments to EventID are discarded and the descriptor value is
		/// always returned; Source behaves the same way.
		/// </summary>
		public long EventID { get { return LogEntryDescriptor.InstanceId; } set { } }

		public bool Dismissed { get; set; }

		public string LogType { get { return LogEntryDescriptor.EventLogName; } }

		public string Level { get { return GetLevel(LogEntryDescriptor); } }

		public string Source { get { return LogEntryDescriptor.Source; } set { } }

		public string Server { get { return ServerInfo.Server.Host; } }

		public DateTime LoggedTime { get { return LogEntryDescriptor.TimeWritten; } }

		private string _message;
		public string Description
		{
			get
			{
				// An empty result is not cached, so an entry whose message is empty repeats the
				// impersonated fetch on every read.
				if (string.IsNullOrEmpty(_message))
				{
					GetMessageAndCategory();
				}
				return _message;
			}
		}

		/// <summary>
		/// Reads all three text fields inside one impersonated scope, so whichever getter triggers
		/// the fetch also fills the other two. The impersonation is disposed when the using block
		/// ends.
		/// </summary>
		private void GetMessageAndCategory()
		{
			UserCredentials cred = ServerInfo.Server.Credentials;

			using (AdImpersonator impersonator = new AdImpersonator(cred.Domain, cred.Name, cred.Password))
			{
				_message = LogEntryDescriptor.Message;
				_category = LogEntryDescriptor.Category;
				_username = LogEntryDescriptor.UserName;
			}
		}

		private string _username;
		public string Username
		{
			get
			{
				if (string.IsNullOrEmpty(_username))
				{
					GetMessageAndCategory();
				}
				// Shows N/A when no user name is recorded, while the cached field itself stays
				// empty.
				return string.IsNullOrEmpty(_username) ? "N/A" : _username;
			}
		}

		private string _category;
		public string Category
		{
			get
			{
				if (string.IsNullOrEmpty(_category))
				{
					GetMessageAndCategory();
				}
				return _category;
			}
		}

		public string MachineName { get { return LogEntryDescriptor.MachineName; } }

		public string ImagePath { get { return ImageHelper.GetImagePathFromStatus(LogEntryDescriptor.EntryType); } }

		public static string GetLevel(ILogEntryDescriptor descriptor)
		{
			// A value that matches no named member of EventLogEntryType yields null, which is
			// reported as Unknown.
			string level = Enum.GetName(typeof(EventLogEntryType), descriptor.EntryType);
			return string.IsNullOrEmpty(level) ? "Unknown" : level;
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
		#endregion
	}
}
