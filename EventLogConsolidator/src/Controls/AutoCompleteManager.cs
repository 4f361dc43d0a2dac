using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using EventLogConsolidator.Interfaces;

namespace EventLogConsolidator.Controls
{
    /// <summary>
    /// Shows the data provider's matches for the typed text in a popup under the text box; a
    /// chosen match replaces the text.
    /// </summary>
    public class AutoCompleteManager
    {
        private TextBox _textBox;
        private readonly Popup _popup = new Popup { StaysOpen = false };
        private readonly ListBox _list = new ListBox();

        public AutoCompleteManager()
        {
            _popup.Child = _list;
            _list.PreviewMouseLeftButtonUp += (s, e) => Accept();
            _list.KeyDown += (s, e) => { if (e.Key == Key.Enter) Accept(); };
        }

        public IAutoCompleteDataProvider DataProvider { get; set; }

        public void AttachTextBox(TextBox textBox)
        {
            _textBox = textBox;
            _popup.PlacementTarget = textBox;
            textBox.TextChanged += (s, e) => ShowMatches();
            textBox.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Down && _popup.IsOpen)
                {
                    _list.SelectedIndex = 0;
                    _list.Focus();
                }
            };
        }

        private void ShowMatches()
        {
            if (DataProvider == null || string.IsNullOrEmpty(_textBox.Text))
            {
                _popup.IsOpen = false;
                return;
            }
            var matches = DataProvider.GetItems(_textBox.Text).Where(m => m != _textBox.Text).ToList();
            _list.ItemsSource = matches;
            _popup.MinWidth = _textBox.ActualWidth;
            _popup.IsOpen = matches.Count > 0;
        }

        private void Accept()
        {
            var selected = _list.SelectedItem as string;
            _popup.IsOpen = false;
            if (selected != null)
            {
                _textBox.Text = selected;
                _textBox.CaretIndex = selected.Length;
                _textBox.Focus();
            }
        }
    }
}
