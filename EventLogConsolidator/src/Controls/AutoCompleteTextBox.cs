/*
 * A text box that keeps its own list of distinct strings and lets a completion manager look up the
 * stored strings that start with a given pattern. The constructor pairs the manager with a private
 * in-memory provider. AddText fills that provider. The manager is attached to the box only once
 * the box has loaded outside the designer.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using EventLogConsolidator.Interfaces;

namespace EventLogConsolidator.Controls
{
     public class AutoCompleteTextBox : TextBox
    {
        #region constructor

        public AutoCompleteTextBox()
        {
            _acm = new AutoCompleteManager();
            _acm.DataProvider = new AutoCompleteDataProvider();

            Loaded += AutoCompleteTextBox_Loaded;
        }

        #endregion

        #region public properties

        public AutoCompleteManager AutoCompleteManager
        {
            get { return _acm; }
        }
        #endregion

        #region private fields

        private AutoCompleteManager _acm;

        #endregion

        #region event handlers

        private void AutoCompleteTextBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Attaching is skipped in the designer, so no completion behavior runs there.
            if (!DesignerProperties.GetIsInDesignMode(this))
            {
                _acm.AttachTextBox(this);
            }
        }

        #endregion

        public void AddText(string text)
        {
            // Null and empty strings are never stored.
            if(!string.IsNullOrEmpty(text))
            {
                _acm.DataProvider.AddItem(text);                
            }
        }
        private class AutoCompleteDataProvider : IAutoCompleteDataProvider
        {
            private List<string> _items = new List<string>();

            public IEnumerable<string> GetItems(string textPattern)
            {
                foreach (var item in _items)
                {
                    // StartsWith without a comparison argument is case-sensitive and
                    // culture-sensitive, so "abc" does not match the pattern "AB".
                    if (item.StartsWith(textPattern))
                    {
                        yield return item;
                    }
                }
            }

            public void AddItem(string item)
            {
                // Duplicates are dropped with a linear scan, so adding "x" twice keeps one entry
                // and the order of first adds is kept.
                if(!_items.Contains(item))
                {
                    _items.Add(item);
                }
            }
        }
    }
}
