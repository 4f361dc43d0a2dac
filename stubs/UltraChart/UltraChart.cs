// Plain stand-in for the chart component that ChartContainerControl drives (the Infragistics
// UltraChart WinForms control), which no package registry serves. It has exactly the members that
// file uses: it holds the layers, areas and series it is given and saves its surface in SaveTo, but
// draws no chart. Compiled into EventLogConsolidator.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Infragistics.UltraChart.Core.Layers;
using Infragistics.UltraChart.Core.Primitives;
using Infragistics.UltraChart.Data.Series;
using Infragistics.UltraChart.Resources.Appearance;
using Infragistics.UltraChart.Shared.Events;
using Infragistics.UltraChart.Shared.Styles;

namespace Infragistics.Win.UltraWinChart
{
    public class UltraChart : ScrollableControl
    {
        public UltraChart()
        {
            Border = new BorderAppearance();
            Tooltips = new TooltipsAppearance();
            Data = new DataAppearance();
            CompositeChart = new CompositeChartAppearance();
        }

        /// <summary>
        /// DataItemOver, DataItemOut and FillSceneGraph are never raised here, whereas the real
        /// chart raises them as the pointer moves over data items and while it builds its scene
        /// graph. Handlers attached to them therefore never run.
        /// </summary>
        public event ChartDataEventHandler DataItemOver;

        public event ChartDataEventHandler DataItemOut;

        public event FillSceneGraphEventHandler FillSceneGraph;

        public ChartType ChartType { get; set; }

        public BorderAppearance Border { get; private set; }

        public TooltipsAppearance Tooltips { get; private set; }

        public DataAppearance Data { get; private set; }

        public CompositeChartAppearance CompositeChart { get; private set; }

        public bool AcceptsFocus { get; set; }

        /// <summary>
        /// A control with zero width or height is saved as a bitmap one pixel wide or high, because
        /// a Bitmap cannot be created with a zero size.
        /// </summary>
        public void SaveTo(string fileName, ImageFormat format)
        {
            using (var bitmap = new Bitmap(Math.Max(Width, 1), Math.Max(Height, 1)))
            {
                DrawToBitmap(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                bitmap.Save(fileName, format);
            }
        }
    }
}

namespace Infragistics.UltraChart.Shared.Styles
{
    public enum ChartType { Composite, ColumnChart }

    public enum TooltipStyle { Default, DataDisplay }

    public enum AxisNumber { X_Axis, Y_Axis, X2_Axis }

    public enum AxisDataType { String, Numeric }

    public enum SetLabelAxisType { GroupBySeries }

    public enum TextOrientation { Horizontal, VerticalRightFacing }

    public enum LineDrawStyle { Solid, Dash }

    public enum LocationType { Measure }

    public enum PaintElementType { SolidFill, Gradient }

    public enum GradientStyle { None, DiagonalRight }
}

namespace Infragistics.UltraChart.Shared.Events
{
    using Infragistics.UltraChart.Core.Layers;

    public delegate void ChartDataEventHandler(object sender, ChartDataEventArgs e);

    public delegate void FillSceneGraphEventHandler(object sender, FillSceneGraphEventArgs e);

    public class ChartDataEventArgs : EventArgs
    {
        public string RowLabel { get; set; }

        public string ColumnLabel { get; set; }
    }

    public class FillSceneGraphEventArgs : EventArgs
    {
        public SceneGraph SceneGraph { get; set; }
    }
}

namespace Infragistics.UltraChart.Core.Primitives
{
    public class Primitive
    {
    }

    public class Box : Primitive
    {
        public Box(Point location, int width, int height)
        {
            rect = new Rectangle(location, new Size(width, height));
            PE = new Infragistics.UltraChart.Resources.Appearance.PaintElement();
        }

        public Rectangle rect;

        public Infragistics.UltraChart.Resources.Appearance.PaintElement PE { get; private set; }
    }

    public class Line : Primitive
    {
        public Point p1;

        public Point p2;
    }
}

namespace Infragistics.UltraChart.Core.Layers
{
    using Infragistics.UltraChart.Core.Primitives;

    /// <summary>
    /// The primitives of one drawing pass, in order.
    /// </summary>
    public class SceneGraph : IEnumerable<Primitive>
    {
        private readonly List<Primitive> _primitives = new List<Primitive>();

        public void Add(Primitive primitive)
        {
            _primitives.Add(primitive);
        }

        public Primitive GetPrimitiveFromRowColumn(int row, int column)
        {
            // The stand-in lays out no rows or columns.
            return null;
        }

        public IEnumerator<Primitive> GetEnumerator()
        {
            return _primitives.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Infragistics.UltraChart.Data.Series
{
    using Infragistics.UltraChart.Resources.Appearance;

    public class NumericSeries
    {
        public NumericSeries()
        {
            PEs = new List<PaintElement>();
            Data = new SeriesData();
        }

        public string Label { get; set; }

        public string Key { get; set; }

        public List<PaintElement> PEs { get; private set; }

        public SeriesData Data { get; private set; }

        public void SetNoUpdate(bool noUpdate)
        {
        }

        /// <summary>
        /// The body is empty, so DataSource, LabelColumn and ValueColumn are stored but never
        /// turned into points; the real DataBind fills the series from its DataSource.
        /// </summary>
        public void DataBind()
        {
        }
    }

    public class SeriesData
    {
        public object DataSource { get; set; }

        public string LabelColumn { get; set; }

        public string ValueColumn { get; set; }
    }

    public class SeriesCollection : List<NumericSeries>
    {
        public void SetNoUpdate(bool noUpdate)
        {
        }
    }
}

namespace Infragistics.UltraChart.Resources.Appearance
{
    using Infragistics.UltraChart.Data.Series;
    using Infragistics.UltraChart.Shared.Styles;

    public class BorderAppearance
    {
        public Color Color { get; set; }
    }

    public class TooltipsAppearance
    {
        public TooltipStyle Format { get; set; }

        public bool HighlightDataPoint { get; set; }
    }

    public class DataAppearance
    {
        public bool ZeroAligned { get; set; }
    }

    public class CompositeChartAppearance
    {
        public CompositeChartAppearance()
        {
            Series = new SeriesCollection();
            ChartAreas = new List<ChartArea>();
            ChartLayers = new List<ChartLayerAppearance>();
        }

        public SeriesCollection Series { get; private set; }

        public List<ChartArea> ChartAreas { get; private set; }

        public List<ChartLayerAppearance> ChartLayers { get; private set; }
    }

    public class ChartArea
    {
        public ChartArea()
        {
            Border = new BorderAppearance();
            Axes = new List<AxisItem>();
        }

        public BorderAppearance Border { get; private set; }

        public List<AxisItem> Axes { get; private set; }
    }

    public class ChartLayerAppearance
    {
        public ChartLayerAppearance()
        {
            Series = new SeriesCollection();
            ChartTypeAppearance = new ColumnChartAppearance();
        }

        public ChartType ChartType { get; set; }

        public ChartArea ChartArea { get; set; }

        public AxisItem AxisX { get; set; }

        public AxisItem AxisY { get; set; }

        public object ChartTypeAppearance { get; private set; }

        public SeriesCollection Series { get; private set; }
    }

    public class ColumnChartAppearance
    {
        public int ColumnSpacing { get; set; }

        public int SeriesSpacing { get; set; }
    }

    public class AxisItem
    {
        public AxisItem()
        {
            Labels = new AxisLabelAppearance();
            MajorGridLines = new GridLinesAppearance();
            Margin = new AxisMargin();
        }

        public AxisNumber OrientationType { get; set; }

        public int Extent { get; set; }

        public AxisDataType DataType { get; set; }

        public SetLabelAxisType SetLabelAxisType { get; set; }

        public int LineThickness { get; set; }

        public Color LineColor { get; set; }

        public AxisLabelAppearance Labels { get; private set; }

        public GridLinesAppearance MajorGridLines { get; private set; }

        public AxisMargin Margin { get; private set; }
    }

    public class AxisLabelAppearance
    {
        public AxisLabelAppearance()
        {
            SeriesLabels = new SeriesLabelAppearance();
        }

        public string ItemFormatString { get; set; }

        public SeriesLabelAppearance SeriesLabels { get; private set; }

        public TextOrientation Orientation { get; set; }

        public Color FontColor { get; set; }
    }

    public class SeriesLabelAppearance
    {
        public bool Visible { get; set; }

        public StringAlignment VerticalAlign { get; set; }
    }

    public class GridLinesAppearance
    {
        public Color Color { get; set; }

        public LineDrawStyle DrawStyle { get; set; }
    }

    public class AxisMargin
    {
        public AxisMargin()
        {
            Far = new MarginItem();
        }

        public MarginItem Far { get; private set; }
    }

    public class MarginItem
    {
        public LocationType MarginType { get; set; }

        public double Value { get; set; }
    }

    public class PaintElement
    {
        public PaintElement()
        {
        }

        public PaintElement(Color fill)
        {
            Fill = fill;
        }

        public PaintElementType ElementType { get; set; }

        public GradientStyle FillGradientStyle { get; set; }

        public Color Fill { get; set; }

        public Color FillStopColor { get; set; }

        public int FillOpacity { get; set; }

        public int FillStopOpacity { get; set; }

        public int StrokeWidth { get; set; }

        public int StrokeOpacity { get; set; }
    }
}
