using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;

using DataLayer.Data;

namespace DataLayer
{
	/// <summary>
	/// Represents a log entry loaded from the cached data db
	/// </summary>
	public class CachedLogEntryDescriptor : ILogEntryDescriptor
	{
		/// <summary>
		/// The id of the Server where log entry was generated
		/// </summary>
		public string ServerId { get; set; }
		
		/// <summary>
		/// The name of the EventLog that generated this entry
		/// </summary>
		public string EventLogName { get; set; }

		/// <summary>
		/// Application-specific event that generated an this entry
		/// </summary>
		public System.DateTime TimeWritten { get; set; }

		/// <summary>
		/// Localized application-supplied message string for an entry
		/// </summary>
		public string Message { get; set; }

		/// <summary>
		/// Application-supplied category number for an entry
		/// </summary>
		/// <remarks>On modern OSs use <see cref="Category"/></remarks>
		public int CategoryNumber { get; set; }

		/// <summary>
		/// Application-supplied category string for an entry
		/// </summary>
		public string Category { get; set; }

		/// <summary>
		/// The type of this instance
		/// </summary>
		public EventLogEntryType EntryType { get; set; }

		/// <summary>
		/// Application-specific identifier for an entry
		/// </summary>
		public long InstanceId { get; set; }

		/// <summary>
		/// The name of the network computer on which this entry resides 
		/// </summary>
		public string MachineName { get; set; }

		/// <summary>
		/// The name of the application, any subsystem of the computer's operating system,
		/// or a device driver that generates an entry
		/// </summary>
		public string Source { get; set; }

		/// <summary>
		/// The security identifier (SID) of the user who is responsible for the event
		/// </summary>
		public string UserName { get; set; }
	}
}
