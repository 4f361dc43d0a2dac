using System.Windows;
using System.Windows.Controls;

namespace EventLogConsolidator.Controls
{
    /// <summary>
    /// Interaction logic for DismissMessageWindow.xaml
    /// </summary>
    public partial class DismissMessageWindow : CustomDialogWindow
    {
        /// <summary>
        /// Create an instance of the DismissMessageWindow class
        /// </summary>
        public DismissMessageWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor first so that InitializeComponent has created
        /// tbHeader and tbContent before their text is set.
        /// </summary>
        public DismissMessageWindow(Window owner, long eventID, string source) : this()
        {
            Owner = owner;

            // For example, eventID 1000 and source "Application Error" give "Do you want to
            // silence event ID 1000 for Application Error?".
            tbHeader.Text = string.Format("Do you want to silence event ID {0} for {1}?", eventID, source);
            tbContent.Text = string.Format("If you choose 'Yes' all events with ID {0} for {1} will be hidden.", eventID, source);
        }   

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // A true DialogResult makes ShowDialog return true to the caller.
            DialogResult = true;
            Close();
        }
    }
}
