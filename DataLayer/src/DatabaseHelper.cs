/*
 * Keeps one static OLE DB connection to a Jet database file that caches event log entries per
 * server, and reads, adds and deletes rows in its Events table. A process-wide caching flag gates
 * every operation. OpenDB must have opened the file before GetStoredEvents, ArchiveData or
 * AddEvents do any work; until then they return an empty result or do nothing. All database errors
 * are logged and swallowed rather than thrown, and GetStoredEvents reports them only through its
 * hasError flag.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;

using static DataLayer.Logging;
using DataLayer.Data;

namespace DataLayer
{	
	public class DatabaseHelper
	{
		#region Fields

		/// <summary>
		/// Guards the caching flag and the replacement or closing of the shared connection.
		/// </summary>
		private static object _lockObject = new object();
		
		private static Dictionary<string, int> _serversIDs = null;
		
		private static bool _caching = false;
		
		/// <summary>
		/// The placeholder is filled with the database file's full path in OpenConnection.
		/// </summary>
		private const string DB_CONNECTION_FORMAT = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source={0};";
		
		private static OleDbConnection conn;

		#endregion
		/// <summary>
		/// Enables/Disables data caching on disk
		/// <remarks>This is a static setting that will affect all the pollers</remarks> 
		/// </summary>
		/// <param name="enable">true to enable data caching, false to disable it</param>
		public static void SetCaching(bool enable)
		{
			lock (_lockObject)
			{
				_caching = enable;
			}
		}

		private static bool IsCachingEnabled()
		{
			lock (_lockObject)
			{
				return _caching;
			}
		}
		
		#region Members

		/// <summary>
		/// Gets a value indicating if Db is opened
		/// </summary>
		public static bool IsDbOpen
		{
			get
			{
				lock (_lockObject)
				{
					return conn != null && conn.State == ConnectionState.Open;
				}
			}
		}

		#endregion

		/// <summary>
		/// Opens the Log Entries DB for read and write operations
		/// </summary>
		/// <remarks>If the Db is already ope this method will again open it for read operations</remarks>
		public static void OpenDB(string fullPath)
		{
			// With caching off this returns without touching any connection that is already open.
			if (!IsCachingEnabled())
			{
				return;
			}
			
			OpenConnection(fullPath);
		}

		/// <summary>
		/// Closes the LOg entries DB
		/// </summary>
		public static void CloseDB()
		{
			// Nulls the connection after closing it, so IsDbOpen reads false and the data methods
			// stay inert until the file is reopened.
			lock (_lockObject)
			{
				if (conn != null)
				{
					conn.Close();
					
					conn = null;
				}
			}
		}
		
		#region Private members

		/// <summary>
		/// Does nothing when the path is empty or the file does not exist, and logs any failure to
		/// open, so a caller learns the outcome only through IsDbOpen.
		/// </summary>
		private static void OpenConnection(string path)
		{
			lock (_lockObject)
			{
				try
				{
					if (!string.IsNullOrEmpty(path))
					{
						FileInfo file = new FileInfo(path);
				
						if (file.Exists)
						{
							// Any earlier connection is closed before it is replaced.
							if (conn != null)
							{
								conn.Close();
							}
							conn = new OleDbConnection(string.Format(DB_CONNECTION_FORMAT, file.FullName));
							conn.Open();
						}
					}
				}
				catch(Exception ex)
				{
					Log.Error("Cannot connect to db", ex);
				}
			}
		}

		#endregion

		#region DB access methods

		public static List<ILogEntryDescriptor> GetStoredEvents(string ipHost, string LogName, DateTime startTime, DateTime endTime, out bool hasError)
		{	
			hasError = false;
			
			// Returns an empty list with hasError still false when caching is off or the database
			// is closed, so the caller sees the same result as a query that found no rows.
			if (!IsCachingEnabled() || !IsDbOpen)
			{
				return new List<ILogEntryDescriptor>();
			}

			// startTime is the upper bound and endTime the lower one. For example, startTime 12:00
			// and endTime 10:00 select rows written strictly between them, newest first.
			string queryFormat = "SELECT InstanceId, TimeWritten, EntryType, EventLogName, Source,  UserDetails, CategoryNumber, Category, MachineName, Message " +
								 "FROM Events WHERE ServerID = @ID AND EventLogName = @EventLogName AND TimeWritten < @StartDate AND " +
								 " TimeWritten > @EndDate ORDER BY TimeWritten DESC";

			// An empty log name drops the log filter and returns entries from every log of the
			// server.
			if (string.IsNullOrEmpty(LogName))
			{
				queryFormat = "SELECT InstanceId, TimeWritten, EntryType, EventLogName, Source,  UserDetails, CategoryNumber, Category, MachineName, Message " +
						 	  "FROM Events WHERE ServerID = @ID AND TimeWritten < @StartDate AND " +
							  " TimeWritten > @EndDate ORDER BY TimeWritten DESC";
			}

			List<ILogEntryDescriptor> entries = new List<ILogEntryDescriptor>();
			
			try
			{
				using(OleDbCommand command = new OleDbCommand(queryFormat, conn))
				{
					//Following parameters muct be added asc since Oledb does not support named
					//command parameters
					command.Parameters.AddWithValue("@ID", ipHost);
					command.Parameters["@ID"].OleDbType = OleDbType.VarChar;
					
					// The log-name parameter is added only for the filtered query, so the number
					// and order of the parameters match the placeholders in the chosen SQL.
					if (!string.IsNullOrEmpty(LogName))
					{
						command.Parameters.AddWithValue("@EventLogName", LogName);			
						command.Parameters["@EventLogName"].OleDbType = OleDbType.VarChar;
					}

					command.Parameters.AddWithValue("@StartDate", startTime);
					command.Parameters["@StartDate"].OleDbType = OleDbType.Date;

					command.Parameters.AddWithValue("@EndDate", endTime);
					command.Parameters["@EndDate"].OleDbType = OleDbType.Date;
					
					using OleDbDataReader resultReader = command.ExecuteReader();

					while (resultReader.Read())
					{
						//Create a cached descriptor
						try
						{
							// Columns are read by position and must match the SELECT order and
							// their stored types: InstanceId as decimal, EntryType as a 16-bit
							// integer, and CategoryNumber as a 32-bit integer narrowed to short. A
							// type mismatch or a null column throws and skips only this row.
							CachedLogEntryDescriptor cachedEntry = new CachedLogEntryDescriptor()
							{
								InstanceId = (long)resultReader.GetDecimal(0),
								TimeWritten = resultReader.GetDateTime(1),
								EntryType = (EventLogEntryType)resultReader.GetInt16(2),
								EventLogName = resultReader.GetString(3),
								Source = resultReader.GetString(4),
								UserName = resultReader.GetString(5),
								CategoryNumber = (short)resultReader.GetInt32(6),
								Category = resultReader.GetString(7),
								MachineName = resultReader.GetString(8),
								Message = resultReader.GetString(9),
								ServerId = ipHost
							};
							
							entries.Add(cachedEntry);
						}
						catch (Exception ex)
						{
							// A bad row sets hasError, but the loop goes on with the remaining
							// rows.
							hasError = true;
							Log.Error("Cannot load stored record", ex);
						}
					}
				}
				
			}
			catch (Exception ex)
			{
				// If the query itself fails, the rows read so far are still returned.
				hasError = true;
				Log.Error("Cannot load stored data", ex);
			}

			return entries;
		}

		/// <summary>
		/// archives older events
		/// </summary>
		public static void ArchiveData(DateTime oldEventsDate)
		{
			// Deletes every cached row older than the given date, for all servers and logs.
			if (!IsCachingEnabled() || !IsDbOpen)
			{
				return;
			}

			try
			{
				using (OleDbCommand command =
					new OleDbCommand("DELETE FROM Events WHERE TimeWritten < @DateTime", conn))
				{
					command.Parameters.AddWithValue("@DateTime", oldEventsDate);
					command.Parameters["@DateTime"].OleDbType = OleDbType.Date;

					command.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				Log.Error("Cannot clearold db records", ex);
			}
		}

		public static void AddEvents(string serverIPorHost, IEnumerable<ILogEntryDescriptor> newEvents)
		{	
			if (!IsCachingEnabled() || !IsDbOpen)
			{
				return;
			}
			
			// A null or empty sequence returns before any database work.
			if (newEvents == null || newEvents.Count() == 0)
			{
				return;
			}
		
			try
			{
				DataTable table = new DataTable();
				
				using OleDbDataAdapter dataAdapter = new OleDbDataAdapter("SELECT * FROM Events WHERE 1 = 0", conn);
				
				// The always-false filter fills the table with the Events column schema and no
				// rows, which NewRow needs to create matching rows.
				dataAdapter.Fill(table);
				
				foreach(ILogEntryDescriptor newEntry in newEvents)
				{
					try
					{
						DataRow row = table.NewRow();
		
						// Null text values are stored as empty strings.
						row["ServerId"] = serverIPorHost ?? string.Empty;
						row["InstanceId"] = newEntry.InstanceId;
						row["TimeWritten"] = newEntry.TimeWritten;
						row["EntryType"] = (int)newEntry.EntryType;
						row["EventLogName"] = newEntry.EventLogName ?? string.Empty;
						row["Source"] = newEntry.Source ?? string.Empty;
						row["UserDetails"] = newEntry.UserName ?? string.Empty;
						row["CategoryNumber"] = newEntry.CategoryNumber;
						row["Category"] = newEntry.Category ?? string.Empty;
						row["MachineName"] = newEntry.MachineName ?? string.Empty;
						row["Message"] = newEntry.Message ?? string.Empty;
		
						if (row.RowState == DataRowState.Unchanged)
						{
							row.SetAdded();
						}
						
						table.Rows.Add(row);
					}
					catch (Exception ex)
					{
						// An entry that cannot be read is skipped and the rest are still inserted.
						Log.Error("Cannot get data from record", ex);
					}
				}
			
				using OleDbCommandBuilder cb = new OleDbCommandBuilder(dataAdapter);
							
				// The command builder creates the INSERT statement from the adapter's select
				// schema, and Update sends each added row through it.
				dataAdapter.InsertCommand = cb.GetInsertCommand(true);
				
				dataAdapter.Update(table);
			}
			catch (Exception ex)
			{
				// A failed batch is only logged; the caller receives no indication of it.
				Log.Error("Cannot get data from record", ex);
			}
		}

		#endregion
	}
}
