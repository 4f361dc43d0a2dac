using System;
using System.Collections.Generic;
using System.Threading;

using static DataLayer.Logging;
using DataLayer.Data;

namespace DataLayer.Polling
{
    /// <summary>
    /// Base for pollers: subclasses fill _logEntries under _logEntriesLock, and Collect drains
    /// them.
    /// </summary>
    public abstract class EventLogPollerBase
    {
        #region Protected members

        protected PollerStatus _status;

        protected readonly List<ILogEntryDescriptor> _logEntries = new List<ILogEntryDescriptor>();
	    
	    protected readonly object _logEntriesLock = new object();
	    
	    protected bool _isHistoryEnabled = true;
	    
	    /// <summary>
	    /// MaxValue means no history date has been recorded yet.
	    /// </summary>
	    protected DateTime _lastHistoryDate = DateTime.MaxValue;
	    
	    protected string _serverId;
	    
	    protected abstract void InitializeInternal();

        protected abstract void PollInternal(object threadName);
        
        #endregion

        #region Members

        #region Properties Members

        /// <summary>
        /// Determines if polled results are ready to be collected.
        /// </summary>
        public bool ResultsReady { get; protected set; }

        /// <summary>
        /// Gets the information of the monitored server
        /// </summary>
        public ServerInformation ServerInformation { get; protected set; }

        /// <summary>
        /// Gets the name of the monitored event log
        /// </summary>
        public string LogName { get; protected set; }

        /// <summary>
        /// Gets the unique identifier for this poller.
        /// </summary>
        /// <remarks>
        /// <para>
        /// An identifier is made up of 3 segments, seperated by the | character: The name of the
        /// machine being monitored, the name of the event log data is being read from, and a GUID.
        /// </para>
        /// <para>
        /// The identifier is used within the application to keep track of data stored withing controls.
        /// </para>
        /// </remarks>
        public string UniqueId { get; protected set; }

        /// <summary>
        /// Time and date of last poll.
        /// </summary>
        public DateTime LastPoll { get; protected set; }

        /// <summary>
        /// Last system exception.
        /// </summary>
        public Exception LastError { get; protected set; }

        public PollerStatus Status
        {
            get
            {
                return _status;
            }
            protected set
            {
                // StatusChanged fires only on a real change, while ResultsReady is set on every
                // ResultsReady assignment.
                bool hasChanged = _status != value;
                
                _status = value;
                
                // ResultsReady is never cleared here; only Collect resets it.
                if (_status == PollerStatus.ResultsReady)
                {
                    ResultsReady = true;
                }
                
                if (hasChanged)
                {
                    OnStatusChanged(new StatusChangedEventArgs(value));
                }
            }
        }
        
        /// <summary>
        /// Gets / sets a value indicating if the initial history load has been performed
        /// </summary>
        public bool InitializationEventsLoaded { get; set; }


        /// <summary>
        /// Gets / sets a value indicating if the full history load has been performed
        /// </summary>
        public bool HistoryEventsLoaded { get; set; }
        
        /// <summary>
        /// Gets the date of the last history event
        /// <remarks>
        /// When history is enabled returns the date of the last initialization event
        /// Used to determine when to load the next ccaching file
        /// </remarks>
        /// </summary>
        public DateTime LastHistoryDate
        {
        	get { return _lastHistoryDate; }
        }
        
        #endregion
        
        #region Events Members

        public event StatusChangedEventHandler StatusChanged;
        
        public event HistoricalDataLoadedEventHandler HistoricalDataLoaded;
        
        #endregion

        #endregion
        
        #region Public Methods

        /// <summary>
        /// Initializes the poller to continue where the last services instance has finished
        /// </summary>
        /// <param name="isInitEventsLoaded">Determines if the initial history load finished for the monitored log</param>
        /// <param name="isHistoryEventsLoaded">Determines if the full history load finished for the monitored log</param>
        /// <param name="lastHistoryDate">The date of the last history event</param>
        /// <param name="lastPoll">The time stamp of the last recorded poll</param>
        public void InitDataForRestart(bool isInitEventsLoaded, bool isHistoryEventsLoaded, 
        								DateTime lastHistoryDate,
        								DateTime lastPoll)
        {
        	this.InitializationEventsLoaded = isInitEventsLoaded;
        	this.HistoryEventsLoaded = isHistoryEventsLoaded;
        	this._lastHistoryDate = lastHistoryDate;
        	this.LastPoll = lastPoll;
        }
        
        #endregion
        
        #region Implementation

        protected void OnStatusChanged(StatusChangedEventArgs statusChangedEventArgs)
        {
            Log.Debug("Status changed: " + statusChangedEventArgs.NewStatus);
            
            // Copying the delegate first keeps it from becoming null between the check and the
            // call.
            StatusChangedEventHandler handler = StatusChanged;
            if (handler != null)
            {
                handler(this, statusChangedEventArgs);
            }
        }

        protected void OnHistoricalDataLoaded(HistoricalDataLoadedEventArgs historicalDataLoadedArgs)
        {
            Log.Debug("Historical data loaded changed: " + historicalDataLoadedArgs.NewStatus);
            
            HistoricalDataLoadedEventHandler handler = HistoricalDataLoaded;
            if (handler != null)
            {
                handler(this, historicalDataLoadedArgs);
            }

        }

        protected void AddDebugLog(string message)
        {
            Log.Debug(string.Format("{0}-{1}", LogName, message));
        }
        
		protected void SaveDataToDb(IEnumerable<ILogEntryDescriptor> newEntries)
		{
			// Writes happen on a pool thread, so the caller does not wait and failures are only
			// logged inside AddEvents.
			ThreadPool.QueueUserWorkItem((o) =>
			                             {
			                            	 DatabaseHelper.AddEvents(_serverId, newEntries);
			                             });
		}
        
        #endregion

        #region Poller Methods

        /// <summary>
        ///  Represents that the data on the client is up to date.
        /// </summary>
        /// <param name="requestedDate">Data after this date will be checked to determine whether there is new data available.</param>
        /// <returns>
        ///  <c>true</c> if there is no new data.
        /// </returns>
        public bool IsUpToDate(DateTime requestedDate)
        {
            //if there was an error, no amount of polling will clear that error up. Therefore return false so we don't waste time polling because
            //the request won't matter.
            return Status == PollerStatus.Error || (requestedDate <= LastPoll);
        }

        /// <summary>
        /// Retrieves the data stored in the polling client since the last call of Collect()
        /// </summary>
        public IEnumerable<ILogEntryDescriptor> Collect()
		{
            List<ILogEntryDescriptor> logEntries;
            
	        lock (_logEntriesLock)
	        {
		        // The copy and clear happen under one lock so no entry added in between is lost or
		        // returned twice.
		        logEntries = new List<ILogEntryDescriptor>(_logEntries);
		        _logEntries.Clear();
	        	ResultsReady = false;
	        }
	        
            return logEntries;
		}

        /// <summary>
        /// Polls for new data. Changes status to ReadingData.
        /// </summary>
        public void Poll()
        {
            // Only one poll can start from Ready or ResultsReady; polling while reading or
            // initializing throws.
            if (Status != PollerStatus.Ready && Status != PollerStatus.ResultsReady)
            {
                throw new InvalidOperationException("Cannot poll. Not ready.");
            }

            // Status is set before queuing so a second Poll call is rejected while this one runs.
            Status = PollerStatus.ReadingData;
            
            // A pool thread keeps a name once given, so the name only travels as the state.
            ThreadPool.QueueUserWorkItem(new WaitCallback(PollInternal),
                          				 "Poll thread for EventLogPoller " + UniqueId);
        }

        /// <summary>
        /// Initializes this poller. Changes status to Initializing.
        /// </summary>
        public void Initialize()
        {
            Status = PollerStatus.Initializing;

            //Ideally thread should not have a name at all. Highly undesirable feature for a worker thread
            //process. Actually it does not even need to be a thread. Just offers an easier programming model.
            Thread thread = new Thread(new ThreadStart(InitializeInternal))
                            {
                                Name = "Init thread for EventLogPoller "+UniqueId,
                                IsBackground = true
                            };

            // A background thread does not keep the process alive on shutdown.
            thread.Start();
        }
        
        #endregion
    }
}
