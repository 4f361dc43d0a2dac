using System.Windows;

namespace EventLogConsolidator
{
    /// <summary>
    /// Column header descriptor. Sort is a dependency property so bindings see its changes; Name is
    /// a plain property and raises no change notification.
    /// </summary>
    public class ColumnHeaderInfo: DependencyObject
    {
        #region Dependency Property
        /// <summary>
        /// Gets or sets the sort.
        /// </summary>
        /// <value>
        /// The sort.
        /// </value>
        public static readonly DependencyProperty SortProperty =
            DependencyProperty.Register("Sort", typeof(int), 
            typeof(ColumnHeaderInfo), 
            new UIPropertyMetadata(0));
        #endregion

        #region Ctor
        public ColumnHeaderInfo()
            : base()
        {
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the sort.
        /// </summary>
        /// <value>
        /// The sort.
        /// </value>
        public int Sort
        {
            // Defaults to 0 until set.
            get { return (int)GetValue(SortProperty); }
            set { SetValue(SortProperty, value); }
        } 
        #endregion
    }
}
