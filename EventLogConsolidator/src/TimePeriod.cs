/*
 * Defines the choices of the time filter. Each TimePeriod holds a display name, a chart bucket
 * size, the matching poller history status, and two functions that map the current time to the
 * start and end of the range. HistoricalPeriods supplies the eight fixed instances, shared across
 * the app. The bounds are not stored, so two reads a moment apart can differ. IsActive is the only
 * state that changes, and it notifies on every set.
 */
using System;
using System.ComponentModel;
using DataLayer.Polling;

namespace EventLogConsolidator
{
    /// <summary>
    /// A period of the time filter. Its bounds are computed when read, with the same boundaries the
    /// pollers report for its PollerHistoricalStatus; Interval is the chart bucket.
    /// </summary>
    public class TimePeriod : INotifyPropertyChanged
    {
        private readonly Func<DateTime, DateTime> _start;
        private readonly Func<DateTime, DateTime> _end;
        private bool _isActive;

        public TimePeriod(string displayName, TimeSpan interval, PollerHistoricalStatus status,
                          Func<DateTime, DateTime> start, Func<DateTime, DateTime> end)
        {
            DisplayName = displayName;
            Interval = interval;
            PollerHistoricalStatus = status;
            _start = start;
            _end = end;
        }

        public string DisplayName { get; private set; }

        public TimeSpan Interval { get; private set; }

        public PollerHistoricalStatus PollerHistoricalStatus { get; private set; }

        public DateTime StartTime
        {
            // StartTime and EndTime each read the clock separately, so they may come from slightly
            // different instants; Period reads it once.
            get { return _start(DateTime.Now); }
        }

        public DateTime EndTime
        {
            get { return _end(DateTime.Now); }
        }

        /// <summary>
        /// How far back from now the period reaches.
        /// </summary>
        public TimeSpan Period
        {
            get
            {
                // One clock reading serves both sides of the subtraction. Example for Today at
                // 14:30: the start is 00:00, so Period is 14 h 30 min.
                DateTime now = DateTime.Now;
                return now - _start(now);
            }
        }

        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                // PropertyChanged is raised even when the value is unchanged, unlike
                // ServerInfromationWrapper.IsMonitored.
                _isActive = value;
                PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new PropertyChangedEventArgs("IsActive"));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public override string ToString()
        {
            // List controls that fall back on ToString show the display name.
            return DisplayName;
        }
    }

    public static class HistoricalPeriods
    {
        private static readonly TimeSpan TenMinutes = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan Hour = TimeSpan.FromHours(1);
        private static readonly TimeSpan Day = TimeSpan.FromDays(1);

        public static readonly TimePeriod LastHour = new TimePeriod("Last Hour", TenMinutes, PollerHistoricalStatus.None, now => now.AddHours(-1), now => now);
        public static readonly TimePeriod Today = new TimePeriod("Today", Hour, PollerHistoricalStatus.Today, now => now.Date, now => now);
        public static readonly TimePeriod Last24Hours = new TimePeriod("Last 24 Hours", Hour, PollerHistoricalStatus.Last24HoursLoaded, now => now.AddHours(-24), now => now);
        /// <summary>
        /// This is the only period whose end is not now: it ends at today's midnight, so it covers
        /// exactly the previous calendar day.
        /// </summary>
        public static readonly TimePeriod Yesterday = new TimePeriod("Yesterday", Hour, PollerHistoricalStatus.YesterdayLoaded, now => now.AddDays(-1).Date, now => now.Date);
        /// <summary>
        /// The range starts at the current time of day on the last Sunday (DayOfWeek.Sunday is 0),
        /// not at midnight. Example: Wednesday 15:00 goes back 3 days to Sunday 15:00; on a Sunday
        /// the start is now itself.
        /// </summary>
        public static readonly TimePeriod ThisWeek = new TimePeriod("This Week", Day, PollerHistoricalStatus.ThisWeekLoaded, now => now.AddDays(-(int)now.DayOfWeek), now => now);
        public static readonly TimePeriod LastWeek = new TimePeriod("Last Week", Day, PollerHistoricalStatus.LastWeekLoaded, now => now.AddDays(-7), now => now);
        /// <summary>
        /// The range starts at midnight on the 1st of the month. Example: on the 17th, the start is
        /// 1 - 17 = -16 days back from today's date.
        /// </summary>
        public static readonly TimePeriod ThisMonth = new TimePeriod("This Month", Day, PollerHistoricalStatus.ThisMonthLoaded, now => now.Date.AddDays(1 - now.Day), now => now);
        /// <summary>
        /// AddMonths clamps to the last day of the month. Example: on 31 March the start is 28 or
        /// 29 February at the same time of day.
        /// </summary>
        public static readonly TimePeriod LastMonth = new TimePeriod("Last Month", Day, PollerHistoricalStatus.LastMonthLoaded, now => now.AddMonths(-1), now => now);
    }
}
