/*
 * Shows event-log counts as a column chart inside a WPF control by hosting a Windows Forms chart
 * in a panel, with a hover popup for the server under the pointer. An observable collection of
 * (key, server list) pairs drives the chart: each added pair becomes three column series, one per
 * status, placed on three layers that share one chart area and Y axis. The chart widens past the
 * control and the panel scrolls when columns would get too narrow. The popup opens after the
 * pointer rests on a data item, through a 100 ms timer whose tick is sent back to the UI thread.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using Infragistics.UltraChart.Core.Layers;
using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Data.Series;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Shared.Events;
using Infragistics.UltraChart.Shared.Styles;
using Timer = System.Timers.Timer;
using Point = System.Drawing.Point;

#endregion

namespace EventLogConsolidator.Controls
{
    /// <summary>
    /// Interaction logic for ChartContainerControl.xaml
    /// </summary>
    public partial class ChartContainerControl
    {
        #region Dependency Property

        /// <summary>
        /// Holds the server entry under the pointer. It is set when a data item is hovered and
        /// cleared when the pointer leaves it, and the tooltip timer opens the popup only while it
        /// is non-null.
        /// </summary>
        public static readonly DependencyProperty ServerInfoProperty =
            DependencyProperty.Register("ServerInfo", typeof (ChartServerInfo),
                                        typeof (ChartContainerControl));

        public ChartServerInfo ServerInfo
        {
            get
            {
                return (ChartServerInfo) GetValue(ServerInfoProperty);
            }
            set
            {
                SetValue(ServerInfoProperty, value);
            }
        }

        #endregion

        #region Members

        #region Private

        /// <summary>
        /// The Windows Forms chart lives in controlPanel, not in the WPF tree, so its sizing and
        /// scrolling go through Windows Forms members.
        /// </summary>
        private readonly Infragistics.Win.UltraWinChart.UltraChart ultraChart = new Infragistics.Win.UltraWinChart.UltraChart();

        private LoadingAdorner _loadingAdorner;

        /// <summary>
        /// _startPoint is the latest mouse location and _stopPoint the one before it; equal values
        /// mean the pointer has rested.
        /// </summary>
        private Point _startPoint = Point.Empty;
        private Point _stopPoint = Point.Empty;
        /// <summary>
        /// One layer per status. They are created in InitializeChart, which must run before any
        /// series is added or cleared.
        /// </summary>
        private ChartLayerAppearance _okLayer;
        private ChartLayerAppearance _warnLayer;
        private ChartLayerAppearance _criticalLayer;
        private Timer _mouseMoveTimer;
        /// <summary>
        /// -1 means the user has not scrolled since the chart last fitted its width; any other
        /// value is the last horizontal scroll value.
        /// </summary>
        private int scrollPos = -1;

        /// <summary>
        /// Backing store for ChartValues; its CollectionChanged event is what feeds series into the
        /// chart.
        /// </summary>
        private ObservableCollection<KeyValuePair<string, List<ChartServerInfo>>> _chartValues;

        #endregion

        #endregion

        #region Constructor

        public ChartContainerControl()
        {
            InitializeComponent();
            // Outside the designer, NaN width and height let the control size to its layout slot.
            if (LicenseManager.UsageMode != LicenseUsageMode.Designtime)
            {
                Width = double.NaN;
                Height = double.NaN;
            }

            ultraChart.Dock = DockStyle.Fill;
            controlPanel.Controls.Add(ultraChart);

            InitializeTooltip();
            // Layers and axes are built here, before any collection change can reach ClearSeries
            // or AddSerie.
            InitializeChart();
        }

        #endregion

        #region Methods
        /// <summary>
        /// Hides the chart host; the next added series makes it visible again.
        /// </summary>
        public void SetNoEvents()
        {
            formHost.Visibility = Visibility.Hidden;
        }

        public ObservableCollection<KeyValuePair<string, List<ChartServerInfo>>> ChartValues
        {
            get
            {
                // Created lazily and subscribed at once, so merely reading the property is enough
                // for later additions to be drawn.
                if (_chartValues == null)
                {
                    _chartValues = new ObservableCollection<KeyValuePair<string, List<ChartServerInfo>>>();
                    _chartValues.CollectionChanged += ChartValuesCollectionChanged;
                }
                return _chartValues;
            }
            // A null value is ignored. Items already in the new collection are not drawn; only
            // later changes reach the chart. The old collection is let go with its series.
            set
            {
                if (value == null) return;
                if (_chartValues != null)
                {
                    _chartValues.CollectionChanged -= ChartValuesCollectionChanged;
                    ClearSeries();
                }
                _chartValues = value;
                _chartValues.CollectionChanged += ChartValuesCollectionChanged;
                chartToolTip.ClearValue(Popup.IsOpenProperty);
            }
        }

        private void ChartValuesCollectionChanged(object sender,
                                                  NotifyCollectionChangedEventArgs e)
        {
            // Add draws only the new items, Replace rebuilds everything from the sender, and Reset
            // empties the chart. Remove and Move are not handled, so they leave the chart as it
            // was. Layout is suspended while the series change.
            ultraChart.SuspendLayout();
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    AddSeries(e.NewItems);
                    break;
                case NotifyCollectionChangedAction.Replace:
                    ClearSeries();
                    // The cast requires the sender to be this collection type.
                    AddSeries((ObservableCollection<KeyValuePair<string, List<ChartServerInfo>>>)sender);
                    break;
                case NotifyCollectionChangedAction.Reset:
                    ClearSeries();
                    break;
            }
            ultraChart.ResumeLayout();
        }

        /// <summary>
        /// The same series objects sit both in the composite chart and in a layer, so all four
        /// lists are cleared together.
        /// </summary>
        private void ClearSeries()
        {
            ultraChart.CompositeChart.Series.Clear();
            _criticalLayer.Series.Clear();
            _warnLayer.Series.Clear();
            _okLayer.Series.Clear();
        }

        private void AddSeries(IList serversTimeInformation)
        {
            formHost.Visibility = Visibility.Visible;
            foreach (KeyValuePair<string, List<ChartServerInfo>> kvp in serversTimeInformation)
            {
                AddSerie(kvp);
                
            }
        }

        private  void AddSerie(KeyValuePair<string, List<ChartServerInfo>> kvp)
        {
            // Sorts the caller's list in place using the item type's ordering, so column order
            // follows it. An empty list fails in GetNumericSeriesBound, which reads the first
            // item.
            kvp.Value.Sort();
            // Values are running totals (see GetDataFromStatus). Example: 5 ok, 8 ok plus warn and
            // 10 in total give columns of 5, 8 and 10, so each step between them is one status's
            // own count: 5 ok, 3 warn, 2 critical.
            NumericSeries okSer = GetNumericSeriesBound(EventLogStatus.Ok, kvp.Value);
            NumericSeries warnSer = GetNumericSeriesBound(EventLogStatus.Warn, kvp.Value);
            NumericSeries critSer = GetNumericSeriesBound(EventLogStatus.Critical, kvp.Value);

            // Each series goes into the composite chart's list and into its status layer, in
            // critical, warn, ok order, matching the layer order in InitializeChart.
            ultraChart.CompositeChart.Series.Add(critSer);
            _criticalLayer.Series.Add(critSer);
            ultraChart.CompositeChart.Series.Add(warnSer);
            _warnLayer.Series.Add(warnSer);
            ultraChart.CompositeChart.Series.Add(okSer);
            _okLayer.Series.Add(okSer);

            // Run after every group, so the width tracks the growing series count.
            SetScrollBar();
        }

        /// <summary>
        /// Switches between fill docking and a fixed width of 70 pixels per group (one ok series
        /// per group). Example: ActualWidth 1000 with 20 groups gives 50 per group, under 70, so
        /// the chart becomes 20 × 70 = 1400 wide, shorter by the scrollbar height, and the panel
        /// scrolls. With 10 groups (100 each) it fills the panel and the saved scroll position is
        /// dropped.
        /// </summary>
        private void SetScrollBar()
        {
            ultraChart.SuspendLayout();
            if (_okLayer.Series.Count > 0 && _chartValues != null && _chartValues.Count > 0 && ActualWidth/_chartValues.Count < 70)
            {
                ultraChart.Dock = DockStyle.None;
                ultraChart.Height = (int)(ActualHeight - SystemParameters.HorizontalScrollBarHeight);
                ultraChart.Width = _okLayer.Series.Count * 70;
                // scrollPos stays -1 until the user scrolls, and then the view jumps to the right
                // end. A stored position is clamped because the scroll range may have shrunk since
                // it was saved.
                if (scrollPos > -1)
                {
                    controlPanel.AutoScrollPosition = new Point(Math.Min(scrollPos,controlPanel.HorizontalScroll.Maximum), 0);
                }
                else
                {
                    controlPanel.AutoScrollPosition = new Point(controlPanel.HorizontalScroll.Maximum, 0);
                }
            }
            else
            {
                ultraChart.Dock = DockStyle.Fill;
                scrollPos = -1;
            }
            ultraChart.ResumeLayout();
        }

        private void InitializeChart()
        {
            // Only horizontal scrolling is used; the chart's own scrollbars are hidden, so the
            // panel is the sole scroller.
            controlPanel.VerticalScroll.Visible = false;
            // Keeps scrollPos in step with user scrolling, so SetScrollBar can restore it after
            // the width changes.
            controlPanel.Scroll += new System.Windows.Forms.ScrollEventHandler(controlPanel_Scroll);
            ultraChart.VerticalScroll.Visible = false;
            ultraChart.HorizontalScroll.Visible = false;

            ultraChart.ChartType = ChartType.Composite;
            ultraChart.Border.Color = Color.Transparent;
            ultraChart.Tooltips.Format = TooltipStyle.DataDisplay;
            ultraChart.Data.ZeroAligned = true;

            ultraChart.Tooltips.HighlightDataPoint = false;
            ultraChart.Tooltips.Format = TooltipStyle.Default;

            ultraChart.DataItemOver += UltraChartDataItemOver;
            ultraChart.DataItemOut +=UltraChartDataItemOut;
            ultraChart.MouseMove+=new System.Windows.Forms.MouseEventHandler(UltraChartMouseMove);
            ultraChart.FillSceneGraph += UltraChartFillSceneGraph;
            ultraChart.AcceptsFocus = false;
            ultraChart.CompositeChart.Series.SetNoUpdate(false);
            var mainChartArea = new ChartArea();
            mainChartArea.Border.Color = Color.Transparent;
            ultraChart.CompositeChart.ChartAreas.Add(mainChartArea);

            // Primary X axis: one label per column (the server description from GetBindTable),
            // turned vertical. Group labels are left to x2Axis.
            AxisItem xAxis = new AxisItem
                                 {
                                     OrientationType = AxisNumber.X_Axis,
                                     Extent = 10,
                                     DataType = AxisDataType.String,
                                     SetLabelAxisType = SetLabelAxisType.GroupBySeries,
                                     LineThickness = 1,
                                     LineColor = Color.DarkGray
                                 };
            xAxis.Labels.ItemFormatString = "<ITEM_LABEL>";
            xAxis.Labels.SeriesLabels.Visible = false;
            xAxis.Labels.Orientation = TextOrientation.VerticalRightFacing;
            xAxis.Labels.FontColor = Color.DarkGray;
            // Secondary X axis: no axis line. It shows the group (series) labels at the near edge
            // and draws dashed grid lines. Only the ok layer uses it.
            AxisItem x2Axis = new AxisItem
                                  {
                                      OrientationType = AxisNumber.X2_Axis,
                                      Extent = 10,
                                      DataType = AxisDataType.String,
                                      SetLabelAxisType = SetLabelAxisType.GroupBySeries,
                                      LineThickness = 0
                                  };
            x2Axis.Labels.Orientation = TextOrientation.VerticalRightFacing;
            x2Axis.Labels.SeriesLabels.VerticalAlign = StringAlignment.Near;
            x2Axis.MajorGridLines.Color = Color.DarkGray;
            x2Axis.MajorGridLines.DrawStyle = LineDrawStyle.Dash;
            // Numeric Y axis shared by all three layers. Labels show at most one decimal, and 10
            // units of margin are kept at the far end.
            AxisItem yAxis = new AxisItem
                                 {
                                     OrientationType = AxisNumber.Y_Axis,
                                     Extent = 30,
                                     DataType = AxisDataType.Numeric,
                                     LineThickness = 1,
                                     LineColor = Color.DarkGray
                                 };
            yAxis.Labels.ItemFormatString = "<DATA_VALUE:0.#>";
            yAxis.MajorGridLines.Color = Color.DarkGray;
            yAxis.MajorGridLines.DrawStyle = LineDrawStyle.Dash;
            yAxis.Margin.Far.MarginType = LocationType.Measure;
            yAxis.Margin.Far.Value = 10D;

            mainChartArea.Axes.Add(xAxis);
            mainChartArea.Axes.Add(x2Axis);
            mainChartArea.Axes.Add(yAxis);
            // The ok layer takes x2Axis; warn and critical take the primary X axis.
            _okLayer = InitializeLayer(yAxis,mainChartArea,x2Axis);
            _warnLayer = InitializeLayer(yAxis, mainChartArea, xAxis);
            _criticalLayer = InitializeLayer(yAxis, mainChartArea, xAxis);

            // Layers are added critical, warn, ok, the same order in which AddSerie adds their
            // series.
            ultraChart.CompositeChart.ChartLayers.Add(_criticalLayer);
            ultraChart.CompositeChart.ChartLayers.Add(_warnLayer);
            ultraChart.CompositeChart.ChartLayers.Add(_okLayer);
        }

        private void controlPanel_Scroll(object sender, System.Windows.Forms.ScrollEventArgs e)
        {
            if (e.ScrollOrientation == System.Windows.Forms.ScrollOrientation.HorizontalScroll)
            {
                scrollPos = e.NewValue;
            }
        }

        /// <summary>
        /// Moves vertical lines right by the width of the first data box and adds a faint diagonal
        /// gradient over the plot. Vertical lines at x 41 and at chart width minus 11 keep their
        /// place. Example: a first box 12 pixels wide moves a line at x 100 to x 112; with no box
        /// at row 0, column 0 the shift is 0.
        /// </summary>
        private void UltraChartFillSceneGraph(object sender, FillSceneGraphEventArgs e)
        {
            if (e.SceneGraph != null)
            {
                var box = e.SceneGraph.GetPrimitiveFromRowColumn(0, 0) as Box;
                int shift = 0;
                if (box != null)
                {
                    shift = box.rect.Width;
                }
                foreach (Primitive primitive in e.SceneGraph)
                {
                    var line = primitive as Line;
                    if (line!=null && line.p1.X != 41 && line.p1.X != ultraChart.Width - 11 && line.p1.X == line.p2.X)
                    {
                        line.p1 = new Point(line.p1.X + shift, line.p1.Y);
                        line.p2 = new Point(line.p2.X + shift, line.p2.Y);
                    }
                }
            }

            // Gradient box from (40, 30), 50 pixels narrower and shorter than the chart, at low
            // opacity; it is appended at the end of the scene graph.
            var rect = new Box(new Point(40, 30), ultraChart.Width - 50, ultraChart.Height - 50)
                           {
                               PE =
                                   {
                                       ElementType =
                                           PaintElementType.Gradient,
                                       FillGradientStyle =
                                           GradientStyle.DiagonalRight,
                                       Fill = Color.Black,
                                       FillStopColor = System.Drawing.Color.White,
                                       StrokeWidth = 0,
                                       StrokeOpacity = 0,
                                       FillStopOpacity = 10,
                                       FillOpacity = 10
                                   }
                           };
            if (e.SceneGraph != null)
                e.SceneGraph.Add(rect);
        }

        /// <summary>
        /// Builds one column layer on the given area and axes, with a spacing of 1 between columns
        /// and 2 between series groups.
        /// </summary>
        private ChartLayerAppearance InitializeLayer(AxisItem axisY, ChartArea myChartArea, AxisItem axisX)
        {
            var columnChartLayer = new ChartLayerAppearance
                                       {
                                           ChartType = ChartType.ColumnChart,
                                           ChartArea = myChartArea,
                                           AxisX = axisX,
                                           AxisY = axisY
                                       };
            var columnChartAppearance =
                columnChartLayer.ChartTypeAppearance as ColumnChartAppearance;
            if (columnChartAppearance != null)
                columnChartAppearance.ColumnSpacing = 1;
            var chartTypeAppearance = columnChartLayer.ChartTypeAppearance as ColumnChartAppearance;
            if (chartTypeAppearance != null)
                chartTypeAppearance.SeriesSpacing = 2;
            columnChartLayer.Series.SetNoUpdate(false);
            return columnChartLayer;
        }

        private void InitializeTooltip()
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, hence the dispatcher
            // call in MouseMoveTimerElapsed. The popup's position is worked out in PlacePopup.
            _mouseMoveTimer = new Timer(100);
            _mouseMoveTimer.Elapsed+=MouseMoveTimerElapsed;
            chartToolTip.CustomPopupPlacementCallback = PlacePopup;
        }

        /// <summary>
        /// A popup is a separate top-level window; closing it here keeps it from staying up when
        /// its window is deactivated or moved.
        /// </summary>
        private void owner_Deactivated(object sender, EventArgs e)
        {
            chartToolTip.ClearValue(Popup.IsOpenProperty);
        }
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Window events are hooked only if a Window ancestor exists when the template is
            // applied.
            Window window = CustomVisualHelper.GetVisualParent<Window>(this);
            if (window != null)
            {
                window.Deactivated += owner_Deactivated;
                window.LocationChanged += owner_LocationChanged;
            }
        }

        private void owner_LocationChanged(object sender, EventArgs e)
        {
            chartToolTip.ClearValue(Popup.IsOpenProperty);
        }

        /// <summary>
        /// Places the popup at the cursor in screen pixels, with the arrow on the left. If it would
        /// run past the primary screen's right edge, it uses the right arrow and dx moves it.
        /// Example: cursor x 1800, popup width 300 and screen width 1920 give 2100 &gt; 1920, so dx
        /// = -120 and x becomes 1800 + 120 = 1920. A cursor beyond that width gets dx 0 and keeps
        /// its x. The point is 18 above the cursor and is converted to control coordinates.
        /// </summary>
        private CustomPopupPlacement[] PlacePopup(System.Windows.Size popupSize,
                                                  System.Windows.Size targetSize, System.Windows.Point offset)
        {
            double canvasHeight = SystemParameters.PrimaryScreenHeight;
            double canvasWidth = SystemParameters.PrimaryScreenWidth;

            var p = System.Windows.Forms.Cursor.Position;
            LeftPath.Visibility = Visibility.Visible;
            RightPath.Visibility = Visibility.Collapsed;
            Thickness popUpBorderMargin= new Thickness(19,0,0,0);
            int dx = 0;
            if (p.X + popupSize.Width > canvasWidth)
            {
                RightPath.Visibility = Visibility.Visible;
                LeftPath.Visibility = Visibility.Collapsed;

                
                dx =(int)(canvasWidth - p.X < 0 ? 0 : -1*(canvasWidth - p.X));
                popUpBorderMargin = new Thickness(0,0,20,0);
            }
            PopUpBorder.Margin = popUpBorderMargin;
            CustomPopupPlacement placement = new CustomPopupPlacement(
                PointFromScreen(
                    new System.Windows.Point(p.X - dx, p.Y - 18)),
                PopupPrimaryAxis.None);
            return new[]
                       {
                           placement
                       };
        }

        /// <summary>
        /// The tick arrives off the UI thread, so the checks run through the dispatcher. The popup
        /// opens only for a hovered item, when it is not already open, with the control visible,
        /// the pointer at rest and inside the host's screen rectangle, and the window active. The
        /// timer stops once the pointer is found inside the host; otherwise it keeps ticking.
        /// </summary>
        private void MouseMoveTimerElapsed(object sender, ElapsedEventArgs e)
        {
            chartToolTip.Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (ServerInfo!=null && !chartToolTip.IsOpen && IsVisible && _startPoint == _stopPoint)
                        
                    {
                        var p = new System.Drawing.Point(System.Windows.Forms.Control.MousePosition.X,
                                                  System.Windows.Forms.Control.MousePosition.Y);
                        System.Windows.Point s = formHost.PointToScreen(new System.Windows.Point(0, 0));
                        if (p.X>s.X && p.Y>s.Y && p.X<s.X+formHost.ActualWidth && p.Y<s.Y+formHost.ActualHeight)
                        {
                            var owner = CustomVisualHelper.GetVisualParent<Window>(this);
                            if (owner.IsActive)
                            {
                                chartToolTip.IsOpen = true;
                            }
                            else
                            {
                                chartToolTip.ClearValue(Popup.IsOpenProperty);
                            }
                            _mouseMoveTimer.Stop();
                        }
                    }
                }), null);
        }

        /// <summary>
        /// A move to a new location closes the tooltip and records that location. A move event at
        /// the same location as the last one starts the timer, so the popup waits for the pointer
        /// to rest.
        /// </summary>
        private void UltraChartMouseMove(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            _startPoint = e.Location;
            if (_startPoint != _stopPoint)
            {
                chartToolTip.ClearValue(Popup.IsOpenProperty);
                _stopPoint = _startPoint;
                return;
            }
            _mouseMoveTimer.Start();
        }

        /// <summary>
        /// Leaving a data item cancels a pending open, forgets the server and closes the popup.
        /// </summary>
        private void UltraChartDataItemOut(object sender, ChartDataEventArgs e)
        {
            _mouseMoveTimer.Stop();
            ServerInfo = null;
            chartToolTip.ClearValue(Popup.IsOpenProperty);
        }

        /// <summary>
        /// Finds the group whose key equals the row label, then the server whose short description
        /// equals the column label (the label column from GetBindTable). No matching group leaves
        /// ServerInfo as it was; a group without a matching server throws from First.
        /// </summary>
        private void UltraChartDataItemOver(object sender, ChartDataEventArgs e)
        {
            var val = _chartValues.Where(cv => cv.Key.Equals(e.RowLabel)).Select(c => c.Value);
            if (val.Count() > 0)
            {
                List<ChartServerInfo> dci = val.First();
                ServerInfo = dci.Where(cv => cv.ServerShortDescription.Equals(e.ColumnLabel)).First();
            }
            
        }

        /// <summary>
        /// Builds one status series for a group. Label and key come from the first item's
        /// ChartTimeKey, so the list must not be empty. A single paint element gives the whole
        /// series the status colour with no outline.
        /// </summary>
        private NumericSeries GetNumericSeriesBound(EventLogStatus status, List<ChartServerInfo> serversTimeInformation)
        {
            var series = new NumericSeries();
            series.SetNoUpdate(false);

            series.Label =serversTimeInformation[0].ChartTimeKey;
            series.Key = serversTimeInformation[0].ChartTimeKey;
            series.PEs.Clear();
            var pe = new PaintElement(GetColorFromStatus(status))
                     {
                         StrokeWidth = 0,
                         StrokeOpacity = 0
                     };
            series.PEs.Add(pe);

            series.Data.DataSource = GetBindTable(status,serversTimeInformation);
            // These column names must match the ones created in GetBindTable.
            series.Data.LabelColumn = "Label Column";
            series.Data.ValueColumn = "Value Column";
            series.DataBind();

            return series;
        }

        /// <summary>
        /// One row per server, in list order: the label is the short description and the value is
        /// the count chosen by status.
        /// </summary>
        private DataTable GetBindTable(EventLogStatus status, IEnumerable<ChartServerInfo> serversTimeInformation)
        {
            var dataTable = new DataTable();
            dataTable.Columns.Add("Label Column", typeof (string));
            dataTable.Columns.Add("Value Column", typeof (int));
            foreach (var serverTimeInformation in serversTimeInformation)
            {
                dataTable.Rows.Add(serverTimeInformation.ServerShortDescription, GetDataFromStatus(status,serverTimeInformation));
            }
            return dataTable;
        }

        /// <summary>
        /// Returns running totals rather than per-status counts: ok, ok plus warn, then all events.
        /// Any other status gives 0.
        /// </summary>
        private int GetDataFromStatus(EventLogStatus status, ChartServerInfo serverInfo)
        {
            switch (status)
            {
                case EventLogStatus.Ok:
                    return serverInfo.OkEvents;
                case EventLogStatus.Warn:
                    return serverInfo.TotalOkAndWarnEvents;  
                case EventLogStatus.Critical:
                    return serverInfo.TotalEvents; 
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Any other status is drawn transparent.
        /// </summary>
        private Color GetColorFromStatus(EventLogStatus status)
        {
            switch (status)
            {
                case EventLogStatus.Ok:
                    return Color.FromArgb(255, 144, 238, 144);  //lightgreen
                case EventLogStatus.Warn:
                    return Color.FromArgb(255, 255, 204, 0); //warn
                case EventLogStatus.Critical:
                    return Color.FromArgb(255, 155, 17, 30);  //bordeaux
                default:
                    return Color.Transparent;
            }
        }

        /// <summary>
        /// Creates the loading adorner once and adds it to this control's adorner layer, collapsed
        /// so it stays hidden until its visibility is changed.
        /// </summary>
        private void CreateAdorner()
        {
            if (_loadingAdorner == null)
            {
                var progressControl = new TaskProgressControl
                                          {
                                              Status = TaskProcessStatus.Running,
                                              TaskDescription = "Loading...",
                                              FontSize = 14.0
                                          };
                _loadingAdorner = new LoadingAdorner(this, progressControl) {Visibility = Visibility.Collapsed};
                AdornerLayer.GetAdornerLayer(this).Add(_loadingAdorner);
            }
        }

        public void SetDataState(DataState dataState)
        {
        }

        /// <summary>
        /// Writes the chart as drawn by the Windows Forms control, in the given image format.
        /// </summary>
        public void ExportImage(string filename, ImageFormat imageFormat)
        {
            ultraChart.SaveTo(filename, imageFormat);
        }
        #endregion

        /// <summary>
        /// Moving over the popup closes it; it can open again after the pointer rests over the
        /// chart.
        /// </summary>
        private void chartToolTip_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            chartToolTip.ClearValue(Popup.IsOpenProperty);
        }
    }
}
