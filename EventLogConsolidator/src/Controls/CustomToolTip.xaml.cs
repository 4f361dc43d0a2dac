/*
 * Places a tooltip popup below the mouse, or above it when it would run past the bottom of the
 * primary screen's working area, and switches the visible arrow to match. On the first load the
 * template is applied and a grid and two triangle paths are found by name with a depth-first
 * visual tree walk. placePopup is set as the popup's custom placement callback; on each placement
 * it resizes the grid's rows and toggles the triangles. Until that first load has run, the fields
 * are null and placement happens without adjusting the arrow.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EventLogConsolidator.Controls
{
    public partial class CustomToolTip
    {
        private string toolTipText = string.Empty;

        private Grid _mainGrid;
        private Path _topTriangle;
        private Path _bottomTriangle;

        public string ToolTipText
        {
            get { return toolTip.Content.ToString(); }
            set { toolTip.Content = value; }
        }

        public CustomToolTip()
        {
            InitializeComponent();
            toolTip.CustomPopupPlacementCallback = placePopup;
            Loaded += CustomToolTip_Loaded;
        }

        private void CustomToolTip_Loaded(object sender, RoutedEventArgs e)
        {
            // Applying the template first builds the tooltip's visual tree, so the named parts
            // exist when they are searched for.
            toolTip.ApplyTemplate();
            _mainGrid = GetElement(typeof (Grid), "MainGrid") as Grid;
            _topTriangle = GetElement(typeof (Path), "TopPath") as Path;
            _bottomTriangle = GetElement(typeof (Path), "BottomPath") as Path;
            // The handler unhooks itself, so the lookup runs only on the first load.
            Loaded -= CustomToolTip_Loaded;
        }

        /// <summary>
        /// Returns the first element of exactly the given type whose Name matches, or null when
        /// there is none.
        /// </summary>
        private FrameworkElement GetElement(Type type, string name)
        {
            var list = FindInVisualTreeDown(toolTip, type);
            foreach (var dependencyObject in list)
            {
                var element = dependencyObject as FrameworkElement;
                if (element != null && element.Name == name)
                    return element;
            }
            return null;
        }

        public CustomPopupPlacement[] placePopup(Size popupSize, Size targetSize, Point offset)
        {
            var screenHeight = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Bottom;
            var screenWidth = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width;
            // The mouse position is converted to screen coordinates so it can be compared with the
            // working area's bottom edge.
            var mousePosition = PointToScreen(Mouse.GetPosition(this));
            CustomPopupPlacement placement1;
            // Example: with the mouse at Y 900, a 100-high popup and a bottom edge of 1040, 900 +
            // 100 + 20 = 1020 < 1040, so the tooltip goes below; at Y 950 it goes above.
            if (mousePosition.Y + popupSize.Height + 20 < screenHeight)
            {
                // The popup is offset 50 left and 23 down from the target. The 9-unit top row
                // holds the top triangle, and the bottom row is closed to zero.
                placement1 = new CustomPopupPlacement(new Point(-50, 23), PopupPrimaryAxis.Vertical);
                if (_mainGrid != null)
                {
                    _mainGrid.RowDefinitions[2].Height = new GridLength(0);
                    _mainGrid.RowDefinitions[0].Height = new GridLength(9);
                    _topTriangle.Visibility = Visibility.Visible;
                    _bottomTriangle.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Moving up by the popup's full height puts its bottom edge at the target's top.
                var height = popupSize.Height*-1;
                placement1 = new CustomPopupPlacement(new Point(-50, height), PopupPrimaryAxis.Vertical);
                if (_mainGrid != null && _bottomTriangle != null && _topTriangle != null)
                {
                    _mainGrid.RowDefinitions[0].Height = new GridLength(0);
                    _mainGrid.RowDefinitions[2].Height = new GridLength(9);
                    _bottomTriangle.Visibility = Visibility.Visible;
                    _topTriangle.Visibility = Visibility.Collapsed;
                }
            }

            // A second candidate that the popup can use when the first one does not fit on screen.
            var placement2 = new CustomPopupPlacement(new Point(0, 0), PopupPrimaryAxis.Horizontal);

            CustomPopupPlacement[] ttplaces = {placement1, placement2};
            return ttplaces;
        }

        /// <summary>
        /// Depth-first, with each parent before its children. The match is by exact runtime type,
        /// so subclasses of the requested type are not returned.
        /// </summary>
        private static IEnumerable<DependencyObject> FindInVisualTreeDown(DependencyObject obj, Type type)
        {
            if (obj == null)
                yield break;

            if (obj.GetType() == type)
                yield return obj;

            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                foreach (var child in FindInVisualTreeDown(VisualTreeHelper.GetChild(obj, i), type))
                {
                    if (child != null)
                        yield return child;
                }
            }
        }
    }
}
