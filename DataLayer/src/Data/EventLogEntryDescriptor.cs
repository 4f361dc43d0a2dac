using System;
using System.Diagnostics;

namespace DataLayer.Data
{
	/// <summary>
	/// Wraps a classic EventLogEntry; all members except ServerId, EventLogName and UserName read
	/// from it and throw if it is null.
	/// </summary>
	public class EventLogEntryDescriptor : ILogEntryDescriptor
	{
		private string _username = string.Empty;
		
		/// <summary>
		/// The id of the Server where log entry was generated
		/// </summary>
		public string ServerId { get; set; }

		/// <summary>
		/// The name of the EventLog that generated this entry
		/// </summary>
		public string EventLogName { get; set; }

		/// <summary>
		/// Underlying EventLogEntry
		/// </summary>
		public EventLogEntry EventLogEntry { get; set; }
		
		/// <summary>
		/// Application-specific event that generated an this entry
		/// </summary>
		public System.DateTime TimeWritten
		{
			get { return EventLogEntry.TimeWritten; }
		}

		/// <summary>
		/// Localized application-supplied message string for an entry
		/// </summary>
		public string Message
		{
			get { return EventLogEntry.Message;	}
		}

		/// <summary>
		/// Application-supplied category number for an entry
		/// </summary>
		/// <remarks>On modern OSs use <see cref="Category"/></remarks>
		public int CategoryNumber
		{
			get { return EventLogEntry.CategoryNumber; }
		}

		/// <summary>
		/// Application-supplied category string for an entry
		/// </summary>
		public string Category
		{
			get { return EventLogEntry.Category; }
		}

		/// <summary>
		/// The type of this instance
		/// </summary>
		public EventLogEntryType EntryType
		{
			get { return EventLogEntry.EntryType; }	
		}

		/// <summary>
		/// Application-specific identifier for an entry
		/// </summary>
		public long InstanceId
		{
			get { return EventLogEntry.InstanceId; }
		}

		/// <summary>
		/// The name of the network computer on which this entry resides 
		/// </summary>
		public string MachineName
		{
			get { return EventLogEntry.MachineName; }
		}

		/// <summary>
		/// The name of the application, any subsystem of the computer's operating system,
		/// or a device driver that generates an entry
		/// </summary>
		public string Source
		{
			get { return EventLogEntry.Source; }
		}

		/// <summary>
		/// The security identifier (SID) of the user who is responsible for the event
		/// </summary>
		public string UserName
		{
			get
			{
				// The entry's user name is fetched only while no name is cached, so an explicitly
				// set name takes priority.
				if (string.IsNullOrEmpty(_username))
				{
					_username = EventLogEntry.UserName;
				}

				if (!string.IsNullOrEmpty(_username))
				{
					return _username;
				}
				else
				{
					// Stands in when neither a set value nor the entry supplies a user name.
					return "N\\A";
				}
			}
			set { _username = value; }
		}
	}
}
