/*
 * Extends ListView to sort its items when a GridView column header is clicked. The click handler
 * remembers the last header and direction. A new header sorts ascending, and clicking the same
 * header toggles between ascending and descending. The sort key is the column's attached
 * SortPropertyName, or the header text when that is empty. Sort replaces the default collection
 * view's sort, and each header's Content, cast to ColumnHeaderInfo, gets its Sort value updated.
 */
using System.Windows.Controls;
using System.Windows;
using System.ComponentModel;
using System.Windows.Data;

namespace EventLogConsolidator.Controls
{
    public class SortableListView : ListView
    {

        /// <summary>
        /// Attached property set on a GridViewColumn to name the item property the column sorts by.
        /// </summary>
        public static readonly DependencyProperty SortPropertyNameProperty =
            DependencyProperty.RegisterAttached("SortPropertyName", typeof(string), typeof(SortableListView));


        #region Fields

        /// <summary>
        /// Together with _lastDirection, this decides whether a click starts a new ascending sort
        /// or flips the current one.
        /// </summary>
        GridViewColumnHeader _lastHeaderClicked;
        ListSortDirection _lastDirection;

        #endregion

        #region .ctor

        /// <summary>
        /// Handles header clicks that bubble up from any column in the view.
        /// </summary>
        public SortableListView()
        {
            // Add the GridViewColumnHeader.Clicked event handler
            AddHandler(GridViewColumnHeader.ClickEvent, new RoutedEventHandler(GridViewColumnHeaderClickedHandler));
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Sort items according to the given sorting property
        /// </summary>
        /// <param name="sortBy">Property to sort by</param>
        /// <param name="direction">Sorting direction</param>
        void Sort(string sortBy, ListSortDirection direction)
        {
            // This is the default view of the source, so the sort applies wherever that view is
            // shared. No sorting happens when no view is returned.
            ICollectionView dataView = CollectionViewSource.GetDefaultView(this.ItemsSource);

            if (dataView != null)
            {
                // Clearing first keeps the sort on only one key at a time.
                dataView.SortDescriptions.Clear();
                SortDescription sd = new SortDescription(sortBy, direction);
                dataView.SortDescriptions.Add(sd);
                dataView.Refresh();
            }
        }

        /// <summary>
        /// Event crossroad
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void GridViewColumnHeaderClickedHandler(object sender, RoutedEventArgs e)
        {
            GridViewColumnHeader headerClicked = e.OriginalSource as GridViewColumnHeader;

            if (headerClicked != null)
            {
                // The Padding header fills the space after the last column and is not sortable.
                if (headerClicked.Role != GridViewColumnHeaderRole.Padding)
                {
                    ListSortDirection direction;

                    // Clicking Name gives Asc, clicking it again gives Desc, and a third click
                    // gives Asc. Then clicking Date gives Date Asc and resets Name to None.
                    if (headerClicked != _lastHeaderClicked)
                    {
                        direction = ListSortDirection.Ascending;
                        (headerClicked.Content as ColumnHeaderInfo).Sort = SortType.Asc;
                        if(_lastHeaderClicked != null)
                        {
                            (_lastHeaderClicked.Content as ColumnHeaderInfo).Sort = SortType.None;

                        }
                        
                    }
                    else
                    {
                        if (_lastDirection == ListSortDirection.Ascending)
                        {
                            direction = ListSortDirection.Descending;
                            (headerClicked.Content as ColumnHeaderInfo).Sort = SortType.Desc;
                        }
                        else
                        {
                            direction = ListSortDirection.Ascending;
                            (headerClicked.Content as ColumnHeaderInfo).Sort = SortType.Asc;
                        }
                    }

                    // An empty attached value falls back to the header text used as a property
                    // name.
                    string sortBy = GetSortPropertyName(headerClicked.Column);
                    if (string.IsNullOrEmpty(sortBy))
                    {
                        sortBy = headerClicked.Column.Header as string;
                    }
                    Sort(sortBy, direction);

                    // Recorded after sorting so that the next click compares against this header
                    // and direction.
                    _lastHeaderClicked = headerClicked;
                    _lastDirection = direction;
                }
            }
        }




        #endregion
        #region SortPropertyNameProperty

        public static string GetSortPropertyName(GridViewColumn obj)
        {
            return (string)obj.GetValue(SortPropertyNameProperty);
        }

        public static void SetSortPropertyName(GridViewColumn obj, string value)
        {
            obj.SetValue(SortPropertyNameProperty, value);
        }

        #endregion
    }
}
