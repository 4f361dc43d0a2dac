using System.Windows;
using System.Windows.Controls;
using System.Xml.XPath;

namespace EventLogConsolidator.Controls
{
	/// <summary>
	/// Interaction logic for MarketingAD.xaml
	/// </summary>
	public partial class MarketingAD : UserControl
	{
		/// <summary>
		/// The shown content comes from the WebContentControl declared in the XAML.
		/// </summary>
		public MarketingAD()
		{
			InitializeComponent();
		}
	}
}
