/*
 * Orders timestamps, treating any two within EqualityRangeMinutes as equal.
 */
namespace EventLogConsolidator.Controls {
	using System;
	using System.Collections.Generic;

	public class TimePeriodComparer : IComparer<DateTime> {
		public static int EqualityRangeMinutes = 5;

		public int Compare(DateTime x, DateTime y) {
			// With 5 minutes, 10:00 vs 10:04 gives 0, and 10:00 vs 10:06 gives -1.
			if (Math.Abs((x - y).TotalMinutes) <= EqualityRangeMinutes) {
				return 0;
			}

			if (x > y.AddMinutes(EqualityRangeMinutes)) {
				return 1;
			}

			return -1;
		}
	}
}
