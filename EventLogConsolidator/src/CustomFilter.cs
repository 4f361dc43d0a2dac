using System;
using System.Collections.Generic;
using System.Linq;
using DataLayer.BinaryLogic;
using DataLayer.Data;

namespace EventLogConsolidator
{
    /// <summary>
    /// A named set of conditions. Conditions on one column are alternatives; every column that has
    /// conditions must hold. A filter without conditions ("All Logs") accepts every entry.
    /// </summary>
    public class CustomFilter
    {
        public CustomFilter()
        {
            Conditions = new List<CustomCondition>();
        }

        public string Name { get; set; }

        /// <summary>
        /// True for filters the user made; alert filters and "All Logs" are not custom.
        /// </summary>
        public bool IsCustom { get; set; }

        public List<CustomCondition> Conditions { get; private set; }

        public bool ContainsCondition(FilterColums column, object value)
        {
            return Conditions.Any(c => c.LeftOperational == column && SameValue(c.RightOperational, value));
        }

        public bool AcceptCondition(ILogEntryDescriptor entry)
        {
            return Conditions.GroupBy(c => c.LeftOperational)
                             .All(column => column.Any(c => SameValue(c.RightOperational, GetColumnValue(entry, column.Key))));
        }

        private static object GetColumnValue(ILogEntryDescriptor entry, FilterColums column)
        {
            switch (column)
            {
                case FilterColums.EventId:
                    return entry.InstanceId;
                case FilterColums.Level:
                    return entry.EntryType;
                case FilterColums.LogType:
                    return entry.EventLogName;
                default:
                    return entry.Source;
            }
        }

        /// <summary>
        /// Values compare by their text, ignoring case, so 7 matches "7" and
        /// EventLogEntryType.Error matches "Error".
        /// </summary>
        private static bool SameValue(object left, object right)
        {
            return left != null && right != null &&
                   string.Equals(left.ToString().Trim(), right.ToString().Trim(), StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
