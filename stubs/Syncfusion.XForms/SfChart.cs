// Stand-in for Syncfusion SfChart for Xamarin.Forms (Syncfusion.SfChart.XForms), written from the project's calls.
// Axes and series take the chart's BindingContext (XAML binds their properties).
// Host hooks (the device prints a chart as its series' values):
//   chart.Series                     the series; series.IsVisible, series.Color
//   series.GetPoints()               (X label, Y value) per item of ItemsSource: ChartDataPoint or XBindingPath/YBindingPath;
//                                    a numeric X on a NumericalAxis is labelled by that axis (its LabelCreated handlers)
//   axis.GetLabel(position)          the label an axis shows at a position, after LabelCreated
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace Syncfusion.SfChart.XForms
{
    public enum AxisLabelsIntersectAction { Auto, MultipleRows, Rotate45, None }
    public enum ChartColorPalette { Metro, Custom }
    public enum NumericalPadding { Auto, Additional }
    public enum DataMarkerLabelPosition { Auto, Top, Bottom }
    public enum LabelContent { YValue }

    public class ChartAxisLabelEventArgs : EventArgs
    {
        public double Position { get; set; }
        public string LabelContent { get; set; }
    }

    public abstract class ChartAxis : BindableObject
    {
        public static readonly BindableProperty LabelsIntersectActionProperty = BindableProperty.Create(nameof(LabelsIntersectAction),
            typeof(AxisLabelsIntersectAction), typeof(ChartAxis), AxisLabelsIntersectAction.Auto);

        public AxisLabelsIntersectAction LabelsIntersectAction
        {
            get => (AxisLabelsIntersectAction)GetValue(LabelsIntersectActionProperty);
            set => SetValue(LabelsIntersectActionProperty, value);
        }
        /// <summary>
        /// IsVisible, the grid-line flags and Interval are only stored. GetLabel ignores them and
        /// labels any position it is asked for, while SfChart places labels at Interval steps and
        /// hides them with the axis.
        /// </summary>
        public bool IsVisible { get; set; } = true;
        public bool ShowMajorGridLines { get; set; } = true;
        public bool ShowMinorGridLines { get; set; }
        public double Interval { get; set; }

        public event EventHandler<ChartAxisLabelEventArgs> LabelCreated;

        /// <summary>Host: the label at a position, as LabelCreated handlers make it.</summary>
        public string GetLabel(double position)
        {
            var args = new ChartAxisLabelEventArgs { Position = position, LabelContent = position.ToString(CultureInfo.CurrentCulture) };
            LabelCreated?.Invoke(this, args);
            return args.LabelContent;
        }
    }

    public class CategoryAxis : ChartAxis { }

    public class NumericalAxis : ChartAxis
    {
        /// <summary>
        /// Minimum, Maximum and RangePadding are only stored. GetPoints returns every item whatever
        /// the range, while SfChart sets its visible range from them.
        /// </summary>
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
        public NumericalPadding RangePadding { get; set; }
    }

    public class ChartDataPoint
    {
        public ChartDataPoint(object xValue, double yValue) { XValue = xValue; YValue = yValue; }
        public ChartDataPoint(object xValue, double yValue, double size) : this(xValue, yValue) { Size = size; }
        public object XValue { get; set; }
        public double YValue { get; set; }
        public double Size { get; set; }
    }

    public class DataMarkerLabelStyle
    {
        public DataMarkerLabelPosition LabelPosition { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
    }

    public class ChartDataMarker
    {
        public DataMarkerLabelStyle LabelStyle { get; set; } = new DataMarkerLabelStyle();
        public LabelContent LabelContent { get; set; }
    }

    public class ChartColorModel
    {
        public ChartColorPalette Palette { get; set; }
        public List<Color> CustomBrushes { get; set; } = new List<Color>();
    }

    public abstract class ChartSeries : BindableObject
    {
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(ChartSeries), null);
        public static readonly BindableProperty XBindingPathProperty = BindableProperty.Create(nameof(XBindingPath), typeof(string), typeof(ChartSeries), null);
        public static readonly BindableProperty YBindingPathProperty = BindableProperty.Create(nameof(YBindingPath), typeof(string), typeof(ChartSeries), null);
        public static readonly BindableProperty IsVisibleProperty = BindableProperty.Create(nameof(IsVisible), typeof(bool), typeof(ChartSeries), true);
        public static readonly BindableProperty EnableAnimationProperty = BindableProperty.Create(nameof(EnableAnimation), typeof(bool), typeof(ChartSeries), false);

        public object ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public string XBindingPath { get => (string)GetValue(XBindingPathProperty); set => SetValue(XBindingPathProperty, value); }
        public string YBindingPath { get => (string)GetValue(YBindingPathProperty); set => SetValue(YBindingPathProperty, value); }
        public bool IsVisible { get => (bool)GetValue(IsVisibleProperty); set => SetValue(IsVisibleProperty, value); }
        public bool EnableAnimation { get => (bool)GetValue(EnableAnimationProperty); set => SetValue(EnableAnimationProperty, value); }
        /// <summary>
        /// AnimationDuration, StrokeWidth and DataMarker, like EnableAnimation, change nothing that
        /// GetPoints returns. SfChart draws the series with them.
        /// </summary>
        public double AnimationDuration { get; set; } = 1;
        public Color Color { get; set; } = Color.Default;
        public double StrokeWidth { get; set; } = 1;
        public ChartDataMarker DataMarker { get; set; }

        /// <summary>The chart whose Series holds this one.</summary>
        public SfChart Chart { get; internal set; }

        /// <summary>Host: the points of ItemsSource as (X label, Y value).</summary>
        public List<(string X, double Y)> GetPoints()
        {
            var points = new List<(string, double)>();
            foreach (var item in (ItemsSource as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>())
            {
                var point = item as ChartDataPoint;
                object x = point != null ? point.XValue : Value(item, XBindingPath);
                object y = point != null ? point.YValue : Value(item, YBindingPath);
                string label = x is IConvertible && !(x is string) && !(x is DateTime) && Chart?.PrimaryAxis is NumericalAxis axis
                    ? axis.GetLabel(Convert.ToDouble(x, CultureInfo.InvariantCulture))
                    : x is IFormattable f ? f.ToString(null, CultureInfo.CurrentCulture) : x?.ToString() ?? "";
                points.Add((label, y is IConvertible && !(y is string) ? Convert.ToDouble(y, CultureInfo.InvariantCulture) : 0));
            }
            return points;
        }

        static object Value(object item, string path) => string.IsNullOrEmpty(path) ? null : item?.GetType().GetProperty(path)?.GetValue(item);
    }

    public class ColumnSeries : ChartSeries { }
    public class BarSeries : ChartSeries { }
    public class StackingColumnSeries : ChartSeries { }
    public class LineSeries : ChartSeries { }

    public class BubbleSeries : ChartSeries
    {
        /// <summary>
        /// The radii are only stored, and bubble points carry no size here, because GetPoints reads
        /// X and Y but never ChartDataPoint.Size. SfChart sizes its bubbles from that value.
        /// </summary>
        public double MinimumRadius { get; set; }
        public double MaximumRadius { get; set; }
    }

    public class ChartSeriesCollection : ObservableCollection<ChartSeries> { }

    public class SfChart : View
    {
        ChartAxis primaryAxis, secondaryAxis;

        public SfChart()
        {
            Series.CollectionChanged += (s, e) =>
            {
                foreach (ChartSeries old in e.OldItems ?? new ChartSeries[0]) { old.Chart = null; UnregisterBindableChild(old); }
                foreach (ChartSeries added in e.NewItems ?? new ChartSeries[0]) { added.Chart = this; RegisterBindableChild(added); }
            };
        }

        public ChartAxis PrimaryAxis { get => primaryAxis; set => Swap(ref primaryAxis, value); }
        public ChartAxis SecondaryAxis { get => secondaryAxis; set => Swap(ref secondaryAxis, value); }
        public ChartSeriesCollection Series { get; } = new ChartSeriesCollection();
        /// <summary>
        /// ColorModel is only stored, so palette and custom brushes leave series.Color as set.
        /// SfChart colours its series from the palette.
        /// </summary>
        public ChartColorModel ColorModel { get; set; } = new ChartColorModel();

        void Swap(ref ChartAxis axis, ChartAxis value)
        {
            UnregisterBindableChild(axis);
            RegisterBindableChild(axis = value);
        }
    }
}
