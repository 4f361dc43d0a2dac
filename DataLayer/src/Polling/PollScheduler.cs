/*
 * Runs poll callbacks at or after their scheduled times from a single thread-pool loop.
 * SchedulePoll files each task under its time in UTC file-time ticks, so tasks for the same
 * instant share a list. Every five seconds the loop runs each list whose time has passed and then
 * drops those keys. Stop ends the loop, and the next SchedulePoll starts a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using DataLayer.Data;
using static DataLayer.Logging;


namespace DataLayer.Polling
{
    internal class PollScheduler
    {
        /// <summary>
        /// Keys come from ToFileTimeUtc, so local times are converted before the loop compares them
        /// with its clock.
        /// </summary>
        private readonly Dictionary<long, List<PollTask>> _scheduledPolls = new Dictionary<long, List<PollTask>>();
        private readonly object _scheduledPollsLock = new object();
        private bool enabled = true;
        private int _loops;
        private readonly TimeSpan WaitTime = TimeSpan.FromSeconds(5);
        private readonly object _waitObject = new object();


        public PollScheduler(string serverId)
        {
   
            // The loop starts as soon as the scheduler is built, before any poll is scheduled.
            ThreadPool.QueueUserWorkItem(TimerLoop);
        }

        public void SchedulePoll(PollTask poll, DateTime time)
        {
            Log.Debug("Scheduling task for " + poll.EventLogPollerId);
            // After Stop, scheduling starts a new loop, which captures the _loops value that Stop
            // has already raised.
            if (!enabled)
            {
                enabled = true;
                ThreadPool.QueueUserWorkItem(TimerLoop);
            }

            long fileTime = time.ToFileTimeUtc();

            lock (_scheduledPollsLock)
            {
                if (!_scheduledPolls.ContainsKey(fileTime))
                {
                    _scheduledPolls[fileTime] = new List<PollTask>();
                }
                _scheduledPolls[fileTime].Add(poll);
            }
        }

        public void Stop()
        {
            enabled = false;
            // A loop busy running callbacks misses the pulse; the count ends it all the same.
            _loops++;
            lock (_waitObject)
            {
                Monitor.Pulse(_waitObject);
            }
        }

        private void TimerLoop(object dummy)
        {           
            // Each loop keeps the _loops value it started with, and Stop raises it, so this loop
            // exits at its next check even after a later SchedulePoll has set enabled back to
            // true.
            int loop = _loops;
            while (enabled && loop == _loops)
            {
                // Wait returns true only when Stop pulses, which ends the loop at once; otherwise
                // it times out after WaitTime, so a task due 12 seconds after start runs on the
                // tick at about 15 seconds.
                lock (_waitObject)
                {
                    // waits for the next timer tick
                    if (Monitor.Wait(_waitObject, WaitTime))
                        break;
                }

                var timeoutsToRemove = new List<long>();

                lock (_scheduledPollsLock)
                {
                    foreach (long time in new List<long>(_scheduledPolls.Keys))
                    {
                        // Callbacks run inside the lock, which this thread may enter again: a
                        // callback that calls SchedulePoll adds to the dictionary, so its keys
                        // are copied first.
                        if (time < DateTime.Now.ToFileTimeUtc())
                        {
                            foreach (PollTask poll in _scheduledPolls[time])
                            {
                                Log.Debug("Running task for " + poll.EventLogPollerId);
                                poll.PollCallback(poll.EventLogPollerId);                                          
                            
                            }
                            timeoutsToRemove.Add(time);
                        }
                    }
                }
                // at the end we remove them in a separate lock
                lock (_scheduledPollsLock)
                {
                    // Keys are removed only after every due list has run, in a second pass over
                    // the collected times.
                    foreach (long timeout in timeoutsToRemove)
                    {
                        _scheduledPolls.Remove(timeout);
                    }
                }
            }
        }
    }
}
