/*
 * Shows a dialog that edits an existing filter, or creates a new one, as a stack of condition rows
 * in a grid. The main constructor stores the owner, the filter, the names already in use, and the
 * log type and source lists. It then calls LoadCustomFilter, which adds one CustomFilterCondition
 * row per condition, or a single default row when no filter was given. Each row raises AddDelete.
 * The handler either appends a default row or removes the row and renumbers the rest. On OK the
 * name is checked against the other filter names, and then UpdateFilter rebuilds Filter.Conditions
 * from the rows in child order.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Linq;
using DataLayer.BinaryLogic;

namespace EventLogConsolidator.Controls
{
    /// <summary>
    /// Interaction logic for CustomFilterWindow.xaml
    /// </summary>
    public partial class CustomFilterWindow : CustomDialogWindow, INotifyPropertyChanged
    {
        #region Constants
        /// <summary>
        /// Name given to a filter created when the dialog is opened without one.
        /// </summary>
        private const string DefaultFilterName = "New Filter";
        #endregion
        /// <summary>
        /// Names that the edited filter may not take. LoadCustomFilter removes the filter's own
        /// name from this list, which is the same list object the caller passed in.
        /// </summary>
        public List<string> ExistingFilters { get; set; }

        /// <summary>
        /// The filter being edited. When none is passed, a new one is created here. UpdateFilter
        /// writes the final name and conditions back into it.
        /// </summary>
        public CustomFilter Filter { get; private set; }

        /// <summary>
        /// Passed to every condition row as it is created. They stay empty until the main
        /// constructor or SetLogTypesAndSources supplies them.
        /// </summary>
        private IEnumerable<string> _sources = new List<string>();
        private IEnumerable<string> _logtypes = new List<string>();

        public CustomFilterWindow()
        {
            InitializeComponent();
        }

        public CustomFilterWindow(Window owner, List<string> filterNames, CustomFilter filter, List<string> logtypes, List<string> sources) : this()
        {
            this.Owner = owner;
            this.Filter = filter;
            _sources = sources;
            _logtypes = logtypes;
            this.ExistingFilters = filterNames;
            // Runs last because the rows it creates read _sources and _logtypes, and it reads
            // ExistingFilters.
            LoadCustomFilter();
        }

        private void LoadCustomFilter()
        {
            if (this.Filter != null)
            {
                 // The check ignores case, so a filter named "Errors" is found when the list holds
                 // "errors".
                 if(this.ExistingFilters.Contains(this.Filter.Name, System.StringComparer.CurrentCultureIgnoreCase))
                {
                    this.ExistingFilters.Remove(this.Filter.Name);
                }
                // Only the last row shows its add control. Each earlier row is hidden once a later
                // one is added, and the final row is made visible after the loop.
                CustomFilterCondition lastCondition = null;
                foreach (var condition in Filter.Conditions)
                {
                    if (lastCondition != null)
                    {
                        lastCondition.IsAddVisible = System.Windows.Visibility.Hidden;
                    }
                    lastCondition = AddCondition(condition);
                }
                if (lastCondition != null)
                {
                    lastCondition.IsAddVisible = System.Windows.Visibility.Visible;
                }
            }
            else
            {
                // A new filter starts with one "Level is Error" row.
                this.Filter = new CustomFilter { Name = DefaultFilterName };
                AddDefaultCondition();
            }
            this.tbFiltername.Text = this.Filter.Name;
        }

        void AddDefaultCondition()
        {
            // Enum.GetName returns "Error", so the default condition compares Level against that
            // text.
            var condition = new CustomCondition(FilterColums.Level, Operand.Is, System.Enum.GetName(typeof(System.Diagnostics.EventLogEntryType), System.Diagnostics.EventLogEntryType.Error));
            AddCondition(condition);
        }

        CustomFilterCondition AddCondition(CustomCondition cond)
        {
            // Each condition gets its own Auto-height grid row. The control goes into the newest
            // row: with two rows present the count becomes 3, so the control is placed in row 2.
            var row = new RowDefinition { Height = GridLength.Auto };
            grdConditionContainer.RowDefinitions.Add(row);
            var conditionControl = new CustomFilterCondition(cond, _sources, _logtypes)
            {
                Margin = new Thickness(0, 5, 0, 0),
            };
            conditionControl.AddDelete += new AddDeleteConditionEventHandler(conditionControl_AddDelete);
            int rowIndex = grdConditionContainer.RowDefinitions.Count;
            conditionControl.SetValue(Grid.RowProperty, rowIndex - 1);
            grdConditionContainer.Children.Add(conditionControl);
            // Every row after the first shows the "or" marker between conditions.
            if ((int)conditionControl.GetValue(Grid.RowProperty) > 0)
            {
                conditionControl.IsOrVisible = Visibility.Visible;
            }
            // update Delete enabled
            scrlContainer.ScrollToEnd();
            // When loading the first row of a filter that has two conditions, rowIndex is 1 but
            // Conditions.Count is 2, so delete starts enabled. A lone row in a one-condition
            // filter starts disabled.
            conditionControl.IsDeleteEnabled = rowIndex > 1 || Filter.Conditions.Count > 1;
            return conditionControl;
        }

        public void conditionControl_AddDelete(CustomFilterCondition sender, AddDeleteConditionEventArgs args)
        {
            if (args.IsAdd)
            {
                // AddDefaultCondition appends the new row after the clicked one. The clicked row
                // then hides its add control, and its delete is enabled because at least two rows
                // now exist.
                AddDefaultCondition();
                int rowCount = this.grdConditionContainer.RowDefinitions.Count;
                sender.IsAddVisible = System.Windows.Visibility.Hidden;
                sender.IsDeleteEnabled = rowCount > 1;
                return;
            }

            // Removes the row definition at the sender's current row index, then the control
            // itself. The renumbering below closes the gap this leaves.
            this.grdConditionContainer.RowDefinitions.RemoveAt(
               (int)sender.GetValue(Grid.RowProperty));
            this.grdConditionContainer.Children.Remove(sender);
            // enable + sign for the last child
            CustomFilterCondition lastCondition = this.grdConditionContainer.Children[this.grdConditionContainer.Children.Count - 1] as CustomFilterCondition;
            if (lastCondition != null)
            {
                lastCondition.IsAddVisible = System.Windows.Visibility.Visible;
                lastCondition.IsDeleteEnabled = this.grdConditionContainer.RowDefinitions.Count > 1;
            }

            // Renumbers the rows 0..n-1 in child order, so no gap remains and later deletes target
            // the right definition. The row that becomes the first hides its "or" marker.
            int rowIndex = 0;
            foreach (var item in this.grdConditionContainer.Children)
            {
                CustomFilterCondition childInView = item as CustomFilterCondition;
                if (childInView != null)
                {
                    childInView.SetValue(Grid.RowProperty, rowIndex);
                    if (rowIndex == 0)
                    {
                        childInView.IsOrVisible = Visibility.Hidden;
                    }
                    rowIndex++;
                }
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            if (ValidateName() == false)
            {
                return;
            }

            UpdateFilter();
            this.DialogResult = true;
            this.Close();
        }

        private void UpdateFilter()
        {
            // Marks the filter as user-defined before its name and conditions are replaced.
            this.Filter.IsCustom = true;
            this.Filter.Name = this.tbFiltername.Text;
            this.Filter.Conditions.Clear();
            // Child order matches the visual order because rows are appended in sequence and
            // renumbered after each delete.
            foreach (var item in this.grdConditionContainer.Children)
            {
                CustomFilterCondition childInView = item as CustomFilterCondition;
                if (childInView != null)
                {
                    this.Filter.Conditions.Add(childInView.Condition);
                }
            }
        }

        private bool ValidateName()
        {
            // Gives the validation rule the current list of taken names before validating, so a
            // duplicate name is rejected.
            this.filterNamesValidationRule.ExistingNames = this.ExistingFilters;
            // Pushes the current text through the Text binding so its validation rules run now.
            // HasError then shows whether any rule failed.
            this.tbFiltername.GetBindingExpression(TextBox.TextProperty).UpdateSource();
            return !this.tbFiltername.GetBindingExpression(TextBox.TextProperty).HasError;
        }

        #region INotifyPropertyChanged implementation
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string name)
        {
            // Copies the handler first so that an unsubscribe between the null check and the call
            // cannot cause a null call.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion

        #region Utils

        /// <summary>
        /// Replaces the lists used for rows added later and pushes the new lists into every
        /// existing row.
        /// </summary>
        internal void SetLogTypesAndSources(List<string> logtypes, List<string> sources)
        {
            _logtypes = logtypes;
            _sources = sources;

            foreach (var item in this.grdConditionContainer.Children)
            {
                CustomFilterCondition childInView = item as CustomFilterCondition;
                if (childInView != null)
                {
                    childInView.SetLogTypesAndSources(logtypes, sources);
                }
            }
        }
        #endregion
    }
}
