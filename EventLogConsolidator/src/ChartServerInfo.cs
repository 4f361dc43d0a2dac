using System;

namespace EventLogConsolidator
{
    /// <summary>
    /// One server's event counts in one chart bucket. Lists of them sort by ServerIndex.
    /// </summary>
    public class ChartServerInfo : IComparable<ChartServerInfo>
    {
        private const int ShortDescriptionLength = 15;

        public string ServerDescription { get; set; }

        public int ServerIndex { get; set; }

        public string ChartTimeKey { get; set; }

        public int OkEvents { get; set; }

        public int WarnEvents { get; set; }

        public int CriticalEvents { get; set; }

        /// <summary>
        /// The column label: the host, cut to fifteen characters.
        /// </summary>
        public string ServerShortDescription
        {
            get
            {
                string description = ServerDescription ?? string.Empty;
                return description.Length > ShortDescriptionLength
                    ? description.Substring(0, ShortDescriptionLength - 3) + "..."
                    : description;
            }
        }

        public int TotalOkAndWarnEvents
        {
            get { return OkEvents + WarnEvents; }
        }

        public int TotalEvents
        {
            get { return OkEvents + WarnEvents + CriticalEvents; }
        }

        public void AddEvents(ChartServerInfo other)
        {
            OkEvents += other.OkEvents;
            WarnEvents += other.WarnEvents;
            CriticalEvents += other.CriticalEvents;
        }

        public int CompareTo(ChartServerInfo other)
        {
            return ServerIndex.CompareTo(other.ServerIndex);
        }
    }
}
