/*
 * A user control that exposes Password and IsInTextMode as bindable dependency properties for its
 * markup. AddText is passed on to the inner PART_TextBox part.
 */
using System.Windows;
using System.Windows.Controls;
using EventLogConsolidator.Interfaces;

namespace EventLogConsolidator.Controls
{
    /// <summary>
    /// Interaction logic for PasswordBoxAdv.xaml
    /// </summary>
    public partial class PasswordBoxAdv : UserControl
    {
        /// <summary>
        /// Password starts as null, not an empty string, until it is set.
        /// </summary>
        public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof (string), 
            typeof (PasswordBoxAdv), new UIPropertyMetadata(null));

        /// <summary>
        /// Starts in password mode, because the default is false.
        /// </summary>
        public static readonly DependencyProperty IsInTextModeProperty = DependencyProperty.Register("IsInTextMode", typeof(bool),
            typeof(PasswordBoxAdv), new UIPropertyMetadata(false));

        public bool IsInTextMode
        {
            get { return (bool)GetValue(IsInTextModeProperty); }
            set { SetValue(IsInTextModeProperty, value); }
        }
        public string Password
        {
            get { return (string) GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value); }
        }
        public PasswordBoxAdv()
        {
            InitializeComponent();
        }

        public void AddText(string text)
        {
            // Relies on PART_TextBox having been built by InitializeComponent in the constructor.
            PART_TextBox.AddText(text);
        }
    }
}
