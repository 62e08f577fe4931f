/*
 * Holds the state behind a screen that shows one data set both as a chart with up to two series
 * and as a data grid, along with captions, legends and an error message. Rows are Record objects.
 * Records feeds the grid through GridRows, while both chart series read ChartRecords when it is
 * set and fall back to Records otherwise, so the setters raise change notices for the derived
 * properties that views bind to. Setting ErrorText hides the chart and the grid through their
 * opacity properties. Static helpers build or restyle grid columns, add a default sort and reorder
 * rows for a bar chart, and nested types supply row data, grid colours and a currency display
 * converter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;
using Syncfusion.Data;
using Syncfusion.SfChart.XForms;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;

namespace ManagerAPP
{
    public class ChartGridViewModel : ViewModelBase
    {
        public bool IsPageIndicatorVisible
        {
            get
            {
                return isPageIndicatorVisible;
            }
            set
            {
                SetProperty(ref isPageIndicatorVisible, value);
            }
        }

        /// <summary>
        /// Set only in the constructor, where a value of -1 also turns the page indicator off.
        /// </summary>
        public int SelectedPage
        {
            get
            {
                return selectedPage;
            }
        }

        public string CaptionFirstLine
        {
            get
            {
                return captionFirstLine;
            }
            set
            {
                SetProperty(ref captionFirstLine, value);
            }
        }

        public string CaptionSecondLine
        {
            get
            {
                return captionSecondLine;
            }
            set
            {
                SetProperty(ref captionSecondLine, value);
            }
        }

        public string CaptionExtraLine
        {
            get
            {
                return captionExtraLine;
            }
            set
            {
                SetProperty(ref captionExtraLine, value);
            }
        }

        public List<Record> Records {
            get {
                return records;
            }

            set {
                // The check compares references, so assigning the same list instance again after
                // changing its contents raises no notices.
                if (value != records)
                {
                    // A null assignment is stored as an empty list, so GridRows does not return
                    // null after a set.
                    records = value ?? new List<Record>();
                    // The chart series fall back to Records only while no separate chart list is
                    // set, so only then do they need to hear about this change.
                    if (chartRecords == null)
                    {
                        // if chart data is none we need to raise an property changed event on the data series
                        RaisePropertyChanged("FirstChartData");
                        RaisePropertyChanged("SecondChartData");
                    }
                    RaisePropertyChanged("GridRows");
                }
            }
        }

        List<Record> chartRecords;

        public List<Record> ChartRecords {
            get {
                // Reads as Records while no separate chart list is set; assigning null returns the
                // charts to Records.
                return chartRecords ?? records;
            }

            set {
                if (value != chartRecords)
                {
                    chartRecords = value;
                    // Both series are notified because both read the same list.
                    RaisePropertyChanged("FirstChartData");
                    RaisePropertyChanged("SecondChartData");
                }
            }
        }

        /// <summary>
        /// FirstChartData and SecondChartData return the same list; the two series differ only by
        /// the Y property paths FirstChartYPath and SecondChartYPath.
        /// </summary>
        public List<Record> FirstChartData
        {
            get
            {
                return chartRecords ?? records;
            }
        }

        public List<Record> SecondChartData
        {
            get
            {
                return chartRecords ?? records;
            }
        }

        bool isSecondChartSeriesVisible = true;

        public bool IsSecondChartSeriesVisible
        {
            get {
                return isSecondChartSeriesVisible;
            }
            set
            {
                SetProperty(ref isSecondChartSeriesVisible, value);
            }
        }

        public string LegendSecondChart
        {
            get {
                return legendSecondChart;
            }

            set
            {
                SetProperty(ref legendSecondChart, value);
            }
        }

        string legendFirstChart = "";
        public string LegendFirstChart
        {
            get
            {
                return legendFirstChart;
            }

            set
            {
                SetProperty(ref legendFirstChart, value);
                // IsLegendVisible is derived from legendFirstChart, so it must be re-raised
                // whenever that text changes; the second legend has no effect on it.
                RaisePropertyChanged("IsLegendVisible");
            }
        }

        public bool IsLegendVisible
        {
            get
            {
                return !string.IsNullOrEmpty(legendFirstChart);
            }
        }

        bool isChartVisible = true;

        public bool IsChartVisible
        {
            get
            {
                return isChartVisible;
            }

            set
            {
                if (isChartVisible != value)
                {
                    SetProperty(ref isChartVisible, value);
                    // ChartOpacity also reads this flag, so it is raised together with it.
                    RaisePropertyChanged("ChartOpacity");
                }
            }
        }

        public double ChartOpacity
        {
            get
            {
                // Returns 1 or 0 and nothing in between; the chart shows only when it is enabled
                // and no error is set, e.g. IsChartVisible true with ErrorText "No data" gives 0.
                return isChartVisible && string.IsNullOrEmpty(errorText) ? 1 : 0;
            }
        }

        public double GridOpacity
        {
            get
            {
                // The grid ignores IsChartVisible and is hidden only while an error text is set.
                return string.IsNullOrEmpty(errorText) ? 1 : 0;
            }
        }

        string errorText;

        public string ErrorText
        {
            get
            {
                return errorText;
            }

            set
            {

                if (errorText != value)
                {
                    if (value != null)
                    {
                        // Turns the two-character sequence backslash-n into a real line break, so
                        // error texts can carry escaped line breaks.
                        value = value.Replace("\\n", "\n");
                    }
                    SetProperty(ref errorText, value);
                    // All three derived properties read errorText, so each must be re-raised or
                    // bound views keep showing the old state.
                    RaisePropertyChanged("ChartOpacity");
                    RaisePropertyChanged("GridOpacity");
                    RaisePropertyChanged("ErrorIsVisible");
                }
            }
        }

        public bool ErrorIsVisible
        {
            get
            {
                return !string.IsNullOrEmpty(errorText);
            }
        }

        bool isChartAnimation = true;

        public bool IsChartAnimation
        {
            get
            {
                return isChartAnimation;
            }

            set
            {

                SetProperty(ref isChartAnimation, value);
            }
        }

        /// <summary>
        /// ChartXPath, FirstChartYPath and SecondChartYPath name the Record properties the chart
        /// series bind to; the defaults Xchart, First and Second match members of Record.
        /// </summary>
        string chartXPath = "Xchart";

        public string ChartXPath
        {
            get
            {
                return chartXPath;
            }

            set
            {
                SetProperty(ref chartXPath, value);
            }
        }

        string firstChartYPath = "First";

        public string FirstChartYPath
        {
            get
            {
                return firstChartYPath;
            }

            set
            {
                SetProperty(ref firstChartYPath, value);
            }
        }

        string secondChartYPath = "Second";

        public string SecondChartYPath
        {
            get
            {
                return secondChartYPath;
            }

            set
            {
                SetProperty(ref secondChartYPath, value);
            }
        }

        AxisLabelsIntersectAction xAxisLabelsIntersectAction = AxisLabelsIntersectAction.Auto;

        public AxisLabelsIntersectAction XAxisLabelsIntersectAction
        {
            get
            {
                return xAxisLabelsIntersectAction;
            }
            set
            {
                SetProperty(ref xAxisLabelsIntersectAction, value);
            }
        }

        /// <summary>
        /// One shared converter instance serves every column that formats currency.
        /// </summary>
        static readonly CurrencyConverter currencyConverter = new CurrencyConverter();

        /// <summary>
        /// Builds a non-wrapping text column whose header is aligned like its cells. Padding is
        /// applied only on the aligned side and only for Start or End alignment, so with the
        /// default Center alignment the padding argument has no effect. Either converter flag
        /// routes the displayed text through the currency converter, which formats double values
        /// and shows nothing for other types.
        /// </summary>
        public static GridColumn CreateGridColumn(string header, string mapping, string format = null, TextAlignment textAlignment =Xamarin.Forms.TextAlignment.Center, int padding = 0, bool useCurrencyConverter = false, bool useStaticCurrencyConverter = false)
        {
            GridColumn column = new GridTextColumn
            {
                HeaderText = header,
                MappingName = mapping,
                LineBreakMode = Xamarin.Forms.LineBreakMode.NoWrap,
                HeaderCellTextSize = 12,
                HeaderFontAttribute = Xamarin.Forms.FontAttributes.None,
                TextAlignment = textAlignment,
                HeaderTextAlignment = textAlignment
            };

            if (padding > 0)
            {
                if (textAlignment == TextAlignment.Start)
                {
                    column.Padding = new Thickness(padding, 0, 0, 0);
                } else if (textAlignment == TextAlignment.End)
                {
                    column.Padding = new Thickness(0, 0, padding, 0);
                }
            }

            if (useStaticCurrencyConverter)
            {
                column.DisplayBinding = new Binding(mapping, BindingMode.OneWay, currencyConverter);
            } else if (useCurrencyConverter)
            {
                column.DisplayBinding = new Binding(mapping, BindingMode.OneWay, currencyConverter);
            }

            // Format is assigned only when given, leaving the column's default otherwise.
            if (format != null)
            {
                column.Format = format;
            }

            return column;
        }

        /// <summary>
        /// Reconfigures an existing column in place, so a grid can change what a column shows
        /// without rebuilding its columns. Unlike CreateGridColumn, it resets each setting it
        /// touches: Center alignment pads both sides, DisplayBinding is cleared when no converter
        /// is requested and Format is overwritten even with null. Because of this, none of these
        /// settings carries over from an earlier use. The header alignment is left as it was.
        /// </summary>
        public void UpdateGridColumn(GridColumn column, string header, string mapping, string format = null, TextAlignment textAlignment = Xamarin.Forms.TextAlignment.Center, int padding = 0, bool useCurrencyConverter = false)
        {
            column.HeaderText = header;
            column.MappingName = mapping;
            column.TextAlignment = textAlignment;

            if (textAlignment == TextAlignment.Start) {
                column.Padding = new Thickness(padding, 0, 0, 0);
            } else if (textAlignment == TextAlignment.End) {
                column.Padding = new Thickness(0, 0, padding, 0);
            } else {
                column.Padding = new Thickness(padding, 0, padding, 0);
            }

            if (useCurrencyConverter)
            {
                column.DisplayBinding = new Binding(mapping, BindingMode.OneWay, currencyConverter);
            }
            else
            {
                column.DisplayBinding = null;
            }

            column.Format = format;
        }

        Columns gridColumns = new Columns();

        public Columns GridColumns
        {
            get
            {
                return gridColumns;
            }

            set
            {
                SetProperty(ref gridColumns, value);
            }
        }

        public List<Record> GridRows
        {
            get
            {
                // The grid always shows Records, even when the charts use a separate ChartRecords
                // list.
                return records;
            }
        }

        /// <summary>
        /// One row shared by chart and grid: Xvalue holds a comparable X value, Xtext and Xchart
        /// carry texts, and First, Second and Third hold numbers that start at zero.
        /// </summary>
        public class Record
        {
            public Record(IComparable xvalue, string xtext = null, string xchart = null)
            {
                Xvalue = xvalue;
                Xtext = xtext;
                Xchart = xchart;
                First = 0.0;
                Second = 0.0;
                Third = 0.0;
            }

            public IComparable Xvalue { get; set; }

            /// <summary>
            /// Third and ThirdAsString share this one field, so the third value is either a number
            /// or a text, and setting one replaces the other.
            /// </summary>
            IComparable third;

            public double First { get; set; }
            public double Second { get; set; }
            public double Third
            {
                get
                {
                    // Reads 0.0 while the field holds a string or null; e.g. after ThirdAsString =
                    // "n/a", Third is 0.0 and ThirdAsCurrencyString formats zero.
                    return third is double ? (double)third : 0.0;
                }

                set
                {
                    third = value;
                }
            }

            public string ThirdAsString
            {
                get
                {
                    // Returns null while the field holds a number.
                    return third as string;
                }

                set
                {
                    third = value;
                }
            }

            public string Xtext { get; set; }
            public string Xchart { get; set; }

            public string FirstAsCurrencyString
            {
                get
                {
                    return AsCurrencyString(First);
                }
            }

            public string SecondAsCurrencyString
            {
                get
                {
                    return AsCurrencyString(Second);
                }
            }

            public string ThirdAsCurrencyString
            {
                get
                {
                    return AsCurrencyString(Third);
                }
            }

            /// <summary>
            /// Uses the same formatting call as the grid's currency converter, so row strings and
            /// converted grid cells match.
            /// </summary>
            string AsCurrencyString(double v)
            {
                return Localize.formatCurrency(v, false, 1, 1, true);
            }
        }

        /// <summary>
        /// Adds to any sort descriptions already present instead of replacing them, so calling it
        /// twice sorts by two keys.
        /// </summary>
        public static void SetGridDefaultSorting(SfDataGrid dataGrid, string ColumnName, ListSortDirection sortDirection)
        {
            dataGrid.SortColumnDescriptions.Add(new SortColumnDescription
            {
                ColumnName = ColumnName,
                SortDirection = sortDirection
            });
        }

        public static List<Record> SortBarChartRecords(List<Record> records, string property, ListSortDirection sortDirection, int rows)
        {
            // Lists with zero or one entry are returned as the same instance, and null stays null.
            if(records == null || records.Count <= 1)
            {
                return records;
            }

            // Sorting works on a copy, so the caller's list keeps its order.
            var output = records.ToList();
            // The property is looked up by name at run time, so the name must match a Record
            // property whose values implement IComparable.
            PropertyInfo prop = typeof(Record).GetRuntimeProperty(property);

            // List.Sort is not stable, so rows with equal values may come out in any order.
            output.Sort(delegate (Record r1, Record r2) {
                IComparable x = (IComparable)prop.GetValue(r1);
                IComparable y = (IComparable)prop.GetValue(r2);

                int c = x.CompareTo(y);

                if (sortDirection == ListSortDirection.Ascending)
                {
                    return c;
                } else
                {
                    // Descending order negates the comparison result rather than reversing the
                    // sorted list.
                    return -c;
                }
            });

            // Keeps the first rows entries and then reverses them. Example: values 5, 9 and 2 with
            // Descending and rows 2 sort to 9, 5, 2, keep 9 and 5, and return 5, 9. A rows value
            // of zero or less returns an empty list.
            return output.Take(Math.Min(rows, records.Count)).Reverse().ToList();
        }

        /// <summary>
        /// Grid colours come from the app palette, and the sort indicator images are loaded as
        /// embedded resources by name.
        /// </summary>
        public class CustomDataGridStyle : DataGridStyle
        {
            public CustomDataGridStyle() : base()
            {
            }

            public override Color GetAlternatingRowBackgroundColor()
            {
                return AppColor.S050;
            }

            public override GridLinesVisibility GetGridLinesVisibility()
            {
                return GridLinesVisibility.Vertical;
            }

            public override Color GetHeaderBackgroundColor()
            {
                return AppColor.S000;
            }

            public override Color GetHeaderForegroundColor()
            {
                return AppColor.TINT;
            }

            public override Color GetRecordForegroundColor()
            {
                return AppColor.S700;
            }

            public override Color GetSelectionBackgroundColor()
            {
                return AppColor.TINT;
            }

            public override ImageSource GetHeaderSortIndicatorDown()
            {
                return ImageSource.FromResource("ManagerAPP.RessourceImages.sortdown.png");
            }

            public override ImageSource GetHeaderSortIndicatorUp()
            {
                return ImageSource.FromResource("ManagerAPP.RessourceImages.sortup.png");
            }
        }

        private class CurrencyConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Formats only boxed double values; any other type, including integers, is
                // displayed as null.
                if (value != null && value is double) {
                    return Localize.formatCurrency((double)value, false, 1, 1, true);
                } else {
                    return null;
                }
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Grid columns bind OneWay, so no conversion back to a number is provided.
                throw new NotSupportedException();
            }
        }

        private string captionFirstLine = "";
        private string captionSecondLine = "";
        private List<Record> records = new List<Record>();

        private string legendSecondChart = "";

        private int selectedPage;

        private bool isPageIndicatorVisible = true;
        private string captionExtraLine = "";

        /// <summary>
        /// Fields are set directly, so no change notices are raised during construction.
        /// </summary>
        public ChartGridViewModel(int selectedPage)
        {
            this.selectedPage = selectedPage;
            // A selectedPage of -1 hides the page indicator; any other value shows it.
            this.isPageIndicatorVisible = selectedPage != -1;
        }

    }
}
