/*
 * Wraps one log entry, or an empty placeholder, as a comparison row, and picks its background
 * color from whether it matched and the entry's type.
 */
namespace EventLogConsolidator.Controls {
	using System.Diagnostics;
	using System.Windows.Media;

	using DataLayer.Data;

	public class ComparingItem {
		public bool IsMatched {
			get;
			set;
		}

		public ILogEntryDescriptor Entry {
			get;
			set;
		}

		public ComparingItem(ILogEntryDescriptor desc) {
			this.Entry = desc;
		}

		/// <summary>
		/// An empty placeholder row facing an entry of the other server.
		/// </summary>
		public ComparingItem() {
		}

		/// <summary>
		/// Unmatched rows stay transparent. Matched rows are colored by entry type: light green for
		/// Information and SuccessAudit, amber for Warning, and semi-transparent dark red (alpha
		/// 153) for any other type. Each read creates a new brush.
		/// </summary>
		public System.Windows.Media.Brush CustomBackground {
			get {
				if (!this.IsMatched) {
					return System.Windows.Media.Brushes.Transparent;
				}

				// Entry is read only after the IsMatched check, so an unmatched placeholder row
				// with no Entry still gets a brush.
				switch (this.Entry.EntryType) {
				case EventLogEntryType.Information:
				case EventLogEntryType.SuccessAudit:
					return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 144, 238, 144));
				case EventLogEntryType.Warning:
					return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 255, 204, 0));
				default:
					return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(153, 155, 17, 30));
				}
			}
		}
	}
}
