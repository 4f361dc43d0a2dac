/*
 * Describes one comparison column header: its text, whether its checkbox is shown, and whether it
 * is checked.
 */
namespace EventLogConsolidator.Controls {
	using System.Windows;
	
	public class CompareHeaderInfo : FrameworkElement {
		public System.Windows.Visibility IsCheckBoxVisible {
			get;
			set;
		}
		
		public string Header {
			get;
			set;
		}

		public bool IsHeaderChecked {
			get { return (bool) GetValue(IsHeaderCheckedProperty); }
			set { SetValue(IsHeaderCheckedProperty, value); }
		}
		/// <summary>
		/// Only this property is a dependency property, defaulting to true so headers start checked
		/// and bindings see changes; the other two are plain properties without change
		/// notification.
		/// </summary>
		public static readonly System.Windows.DependencyProperty IsHeaderCheckedProperty =
			System.Windows.DependencyProperty.Register("IsHeaderChecked", typeof(bool), typeof(CompareHeaderInfo), new System.Windows.UIPropertyMetadata(true));
	}
}
