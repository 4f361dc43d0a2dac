/*
 * Wraps an EventRecord read through the newer event log API so it can be used wherever an
 * ILogEntryDescriptor is expected. The record's level and keywords are copied once in the
 * constructor, and EntryType maps them onto the older EventLogEntryType values. Every other member
 * reads from the record on demand, so message formatting and user-name lookup happen on each
 * access rather than being cached.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;

namespace DataLayer.Data
{
	public class EventLogEntryDescriptorEx : ILogEntryDescriptor
	{	
		private Nullable<byte> _level = null;
		
		private Nullable<long> _keywords = null;
		
		
		private readonly EventRecord _record;
		
		public EventLogEntryDescriptorEx(EventRecord record, string serverId)
		{
			_record = record;
			
			_level = _record.Level;
			
			_keywords = _record.Keywords;
			
			ServerId = serverId;
		}
		#region ILogEntryDescriptor Members
		
		public string ServerId { get; set; }

		public string EventLogName
		{
			get { return _record.LogName; }
			// Assignments are ignored, so the log name always comes from the record.
			set {}
		}
		
		public System.DateTime TimeWritten
		{
			get { return _record.TimeCreated.Value; }
		}

		public string Message
		{
			get { return _record.FormatDescription(); }
		}

		public int CategoryNumber
		{
			get { return _record.Task.Value;  }
		}

		public string Category
		{
			get { return _record.TaskDisplayName; }
		}

		/// <summary>
		/// Audit keywords are checked before the level, and success before failure. For example, a
		/// record with the AuditFailure keyword bit and level Error gives FailureAudit. Without an
		/// audit bit, Warning maps to Warning and Critical or Error map to Error. Any other level,
		/// or no level, gives Information.
		/// </summary>
		public EventLogEntryType EntryType
		{
			get
			{
				if(_keywords.HasValue)
				{
					if((_keywords.Value & (long)StandardEventKeywords.AuditSuccess) == (long)StandardEventKeywords.AuditSuccess)
					{
						return EventLogEntryType.SuccessAudit;
					}
					else if ((_keywords.Value & (long)StandardEventKeywords.AuditFailure) == (long)StandardEventKeywords.AuditFailure) 
					{
						return EventLogEntryType.FailureAudit;
					}
				}
				
				if(_level.HasValue)
				{
					StandardEventLevel standardLevel = (StandardEventLevel)_level.Value;
					
					switch (standardLevel) 
					{
						case StandardEventLevel.Warning:
							return EventLogEntryType.Warning;
						
						case StandardEventLevel.Critical:
						case StandardEventLevel.Error:
							return EventLogEntryType.Error;
					}
				}
				
				return EventLogEntryType.Information;
			}
		}

		public long InstanceId
		{
			get { return _record.Id; }
		}

		public string MachineName
		{ 
			get { return _record.MachineName; }
		}

		public string Source
		{
			get { return _record.ProviderName; }
		}

		public string UserName
		{
			get
			{
				return _record.UserId != null ? _record.UserId.Translate(typeof(System.Security.Principal.NTAccount)).ToString() : "N/A";
			}
		}

		#endregion
	}
}
