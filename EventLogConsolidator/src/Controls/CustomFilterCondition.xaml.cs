/*
 * A WPF user control that edits one filter condition. A left combo picks a column, and the right
 * side switches between a text box for event ids and a combo listing level names, log types or
 * sources. The public constructor fills the left combo, selects the given condition's column and
 * calls UpdateUI to restore its value; changing the column calls UpdateUI again with no value.
 * Condition reads the current choice back out, and the add and remove buttons raise AddDelete for
 * the host to act on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.ComponentModel;
using System.Collections;
using DataLayer.BinaryLogic;

namespace EventLogConsolidator.Controls
{
    /// <summary>
    /// Interaction logic for CustomFilterCondition.xaml
    /// </summary>
    public partial class CustomFilterCondition : UserControl
    {
        #region Dependency Properties

        /// <summary>
        /// Defaults are delete disabled, add visible and IsOrVisible hidden, so a fresh row shows
        /// only the add button.
        /// </summary>
        public static readonly DependencyProperty IsDeleteEnabledProperty = DependencyProperty.Register("IsDeleteEnabled", typeof(bool), typeof(CustomFilterCondition), new UIPropertyMetadata(false));
        public static readonly DependencyProperty IsAddVisibleProperty = DependencyProperty.Register("IsAddVisible", typeof(Visibility), typeof(CustomFilterCondition), new UIPropertyMetadata(Visibility.Visible));
        public static readonly DependencyProperty IsOrVisibleProperty = DependencyProperty.Register("IsOrVisible", typeof(Visibility), typeof(CustomFilterCondition), new UIPropertyMetadata(Visibility.Hidden));

        #endregion

        #region private vars
        /// <summary>
        /// Kept so UpdateUI can rebind the right combo when LogType or Source is chosen;
        /// SetLogTypesAndSources replaces both.
        /// </summary>
        IEnumerable<string> _sources, _logtypes;
        #endregion
        #region events

        public event AddDeleteConditionEventHandler AddDelete;

        #endregion
        #region public props

        public bool IsDeleteEnabled
        {
            get
            {
                return (bool)this.GetValue(CustomFilterCondition.IsDeleteEnabledProperty);
            }
            set
            {
                this.SetValue(CustomFilterCondition.IsDeleteEnabledProperty, value);
            }
        }

        public Visibility IsAddVisible
        {
            get
            {
                return (Visibility)this.GetValue(CustomFilterCondition.IsAddVisibleProperty);
            }
            set
            {
                this.SetValue(CustomFilterCondition.IsAddVisibleProperty, value);
            }
        }

        public Visibility IsOrVisible
        {
            get
            {
                return (Visibility)this.GetValue(CustomFilterCondition.IsOrVisibleProperty);
            }
            set
            {
                this.SetValue(CustomFilterCondition.IsOrVisibleProperty, value);
            }
        }

        /// <summary>
        /// Builds a new condition on every read, always with Operand.Is. The right value is the
        /// right combo's selected item, except for EventId, where it is the raw text box string,
        /// unparsed, e.g. "100".
        /// </summary>
        public DataLayer.BinaryLogic.CustomCondition Condition
        {
            get
            {
                var col = (FilterColums)((ComboBoxItem)this.cbLeftOperand.SelectedItem).Content;
                var rightValue = this.cbRightOperand.SelectedItem;
                if (col == FilterColums.EventId)
                    rightValue = this.tbRightOperand.Text;
                return new DataLayer.BinaryLogic.CustomCondition(col, DataLayer.BinaryLogic.Operand.Is, rightValue);
            }
        }

        #endregion

        #region event-stub

        /// <summary>
        /// Raises AddDelete only when there are subscribers, with this control as sender.
        /// </summary>
        public void OnAddDelete(AddDeleteConditionEventArgs args)
        {
            if (this.AddDelete != null)
                this.AddDelete(this, args);
        }

        #endregion

        #region ctors

        /// <summary>
        /// Private, so every instance carries the lists and left items set up by the public
        /// constructor. Outside the designer, NaN width and height let the layout size the control.
        /// </summary>
        private CustomFilterCondition()
        {
            InitializeComponent();
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                this.Width = Double.NaN;
                this.Height = Double.NaN;
            }
        }

        public CustomFilterCondition(DataLayer.BinaryLogic.CustomCondition customCondition, IEnumerable<string> sources, IEnumerable<string> logtypes)
            : this()
        {
            _sources = sources;
            _logtypes = logtypes;
            cbLeftOperand.Items.Add(new ComboBoxItem { Content = FilterColums.EventId });
            cbLeftOperand.Items.Add(new ComboBoxItem { Content = FilterColums.Level });
            // LogType and Source entries are disabled when their list is null or empty, so a
            // column with nothing to pick cannot be chosen.
            cbLeftOperand.Items.Add(new ComboBoxItem { Content = FilterColums.LogType, IsEnabled = (logtypes != null && logtypes.Count() > 0) });
            cbLeftOperand.Items.Add(new ComboBoxItem { Content = FilterColums.Source, IsEnabled = (sources != null && sources.Count() > 0) });

            // The cast to an index relies on the four items above being added in the same order as
            // the FilterColums values.
            cbLeftOperand.SelectedIndex = (int)customCondition.LeftOperational;
            UpdateUI(customCondition.LeftOperational, customCondition.RightOperational);

        }

        #endregion

        #region UI-events

        /// <summary>
        /// Resets to the combo shown and the text box hidden, then adjusts for the column; for
        /// EventId the value goes into the text box instead.
        /// </summary>
        public void UpdateUI(FilterColums column, object selected)
        {

            this.cbRightOperand.Visibility = Visibility.Visible;
            this.tbRightOperand.Visibility = Visibility.Hidden;

            switch (column)
            {
                case FilterColums.EventId:
                    this.cbRightOperand.Visibility = Visibility.Hidden;
                    this.tbRightOperand.Visibility = Visibility.Visible;
                    if (selected != null)
                        this.tbRightOperand.Text = selected.ToString();
                    break;
                case FilterColums.Level:
                    // Level offers the EventLogEntryType names as strings, so a restored level
                    // value must be that name to be selected.
                    this.cbRightOperand.ItemsSource = Enum.GetNames(typeof(EventLogEntryType));
                    break;
                case FilterColums.LogType:
                    this.cbRightOperand.ItemsSource = this._logtypes;
                    break;
                case FilterColums.Source:
                    this.cbRightOperand.ItemsSource = this._sources;
                    break;
            }
            // With no value the first item is picked; for EventId the hidden combo keeps its
            // previous ItemsSource and selection.
            if (selected == null)
                this.cbRightOperand.SelectedIndex = 0;
            else
                this.cbRightOperand.SelectedItem = selected;
        }

        private void cbLeftOperand_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var col = (FilterColums)((ComboBoxItem)this.cbLeftOperand.SelectedItem).Content;
            // Passing null makes a new column start at its first item instead of carrying over the
            // old value.
            UpdateUI(col, null);
        }

        private void btnAddCondition_Click(object sender, RoutedEventArgs e)
        {
            // True tells the host to add a condition.
            this.OnAddDelete(new AddDeleteConditionEventArgs(true));
        }

        private void btnRemoveCondition_Click(object sender, RoutedEventArgs e)
        {
            // False tells the host to remove this condition.
            this.OnAddDelete(new AddDeleteConditionEventArgs(false));
        }
        #endregion

        /// <summary>
        /// Only the enabled state of the LogType and Source entries is updated; a right combo
        /// already bound to an old list keeps it until UpdateUI runs again.
        /// </summary>
        internal void SetLogTypesAndSources(List<string> logtypes, List<string> sources)
        {
            _sources = sources;
            _logtypes = logtypes;
            (cbLeftOperand.Items[(int)FilterColums.LogType] as ComboBoxItem).IsEnabled = (_logtypes != null && _logtypes.Count() > 0);
            (cbLeftOperand.Items[(int)FilterColums.Source] as ComboBoxItem).IsEnabled = (_sources != null && _sources.Count() > 0);
        }
    }

    #region custom event handlers

    /// <summary>
    /// IsAdd is true from the add button and false from the remove button.
    /// </summary>
    public class AddDeleteConditionEventArgs : EventArgs
    {
        public bool IsAdd { get; set; }

        public AddDeleteConditionEventArgs(bool isAdd)
        {
            this.IsAdd = isAdd;
        }
    }

    #endregion
}
