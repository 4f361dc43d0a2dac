/*
 * A panel that shows one DetailsItem through the ReviewItem dependency property, which the
 * markup's bindings can read. It fills its container at run time and hides itself when its close
 * control is clicked.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace EventLogConsolidator.Controls
{
    /// <summary>
    /// Interaction logic for DetailsContainer.xaml
    /// </summary>
    public partial class DetailsContainer : UserControl
    {
        /// <summary>
        /// Registered with a null default, so the panel starts empty until a DetailsItem is set.
        /// </summary>
        public static readonly DependencyProperty ReviewItemProperty =
            DependencyProperty.Register("ReviewItem", typeof (DetailsItem), typeof (DetailsContainer),
                                        new UIPropertyMetadata(null));

        public DetailsContainer()
        {
            InitializeComponent();
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                this.Width = double.NaN;
                this.Height = double.NaN;
            }
        }

        public DetailsItem ReviewItem
        {
            get { return (DetailsItem) GetValue(ReviewItemProperty); }
            set { SetValue(ReviewItemProperty, value); }
        }

        private void MainWindowControlsCloseClicked(object sender, RoutedEventArgs e)
        {
            // Only collapses the panel; ReviewItem keeps the last item.
            Visibility = Visibility.Collapsed;
        }
    }
}
