// Stand-in for Syncfusion SfDataGrid for Xamarin.Forms (Syncfusion.SfDataGrid.XForms) and Syncfusion.Data
// (sort direction and comparers), written from the project's calls.
// Host hooks (the device shows a grid as text and takes taps):
//   grid.GetRows()                   the items of ItemsSource in the grid's sort order (SortColumnDescriptions, SortComparers)
//   grid.GetCellText(item, column)   the text a cell shows: the DisplayBinding converter's text, else the value with Format
//   grid.TapRow(item)                a row tap: SelectionChanging (Cancel honoured), SelectedItem, SelectionChanged
//   grid.TapHeader(name)             a header tap (MappingName or HeaderText): with AllowSorting sorts that column
//                                    ascending, or toggles its direction, and raises SortColumnsChanged
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Syncfusion.Data;
using Xamarin.Forms;

namespace Syncfusion.Data
{
    public enum ListSortDirection { Ascending, Descending }

    /// <summary>A comparer that applies the direction itself; the grid sets it before sorting.</summary>
    public interface ISortDirection
    {
        ListSortDirection SortDirection { get; set; }
    }

    /// <summary>Compares whole row items for the column PropertyName.</summary>
    public class SortComparer
    {
        public string PropertyName { get; set; }
        public IComparer<object> Comparer { get; set; }
    }
}

namespace Syncfusion.SfDataGrid.XForms
{
    public enum ColumnSizer { None, Star, Auto, LastColumnFill }
    public enum SelectionMode { None, Single, SingleDeselect, Multiple, Extended }
    public enum GridLinesVisibility { Both, Horizontal, Vertical, None }
    public enum AutoGenerateColumnsMode { None, Reset }

    public class GridColumn
    {
        public string HeaderText { get; set; }
        public string MappingName { get; set; }
        public string Format { get; set; }
        public BindingBase DisplayBinding { get; set; }
        public double Width { get; set; } = double.NaN;
        public ColumnSizer ColumnSizer { get; set; }
        public Thickness Padding { get; set; }
        public LineBreakMode LineBreakMode { get; set; }
        public double HeaderCellTextSize { get; set; } = 14;
        public FontAttributes HeaderFontAttribute { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public TextAlignment HeaderTextAlignment { get; set; }
    }

    public class GridTextColumn : GridColumn { }

    public class Columns : ObservableCollection<GridColumn> { }

    public class SortColumnDescription
    {
        public string ColumnName { get; set; }
        public ListSortDirection SortDirection { get; set; }
    }

    /// <summary>Colours of the grid; the project subclasses it.</summary>
    public class DataGridStyle
    {
        public virtual Color GetAlternatingRowBackgroundColor() => Color.Default;
        public virtual Color GetHeaderBackgroundColor() => Color.Default;
        public virtual Color GetHeaderForegroundColor() => Color.Default;
        public virtual Color GetRecordForegroundColor() => Color.Default;
        public virtual Color GetSelectionBackgroundColor() => Color.Default;
        public virtual GridLinesVisibility GetGridLinesVisibility() => GridLinesVisibility.Both;
        public virtual ImageSource GetHeaderSortIndicatorDown() => null;
        public virtual ImageSource GetHeaderSortIndicatorUp() => null;
    }

    public class GridSelectionChangingEventArgs : EventArgs
    {
        public GridSelectionChangingEventArgs(IList<object> added, IList<object> removed) { AddedItems = added; RemovedItems = removed; }
        public IList<object> AddedItems { get; }
        public IList<object> RemovedItems { get; }
        public bool Cancel { get; set; }
    }

    public class GridSelectionChangedEventArgs : EventArgs
    {
        public GridSelectionChangedEventArgs(IList<object> added, IList<object> removed) { AddedItems = added; RemovedItems = removed; }
        public IList<object> AddedItems { get; }
        public IList<object> RemovedItems { get; }
    }

    public class DataGridSortColumnsChangedEventArgs : EventArgs
    {
        public DataGridSortColumnsChangedEventArgs(IList<SortColumnDescription> added, IList<SortColumnDescription> removed) { AddedItems = added; RemovedItems = removed; }
        public IList<SortColumnDescription> AddedItems { get; }
        public IList<SortColumnDescription> RemovedItems { get; }
    }

    public class SfDataGrid : View
    {
        public static readonly BindableProperty ItemsSourceProperty =
            BindableProperty.Create(nameof(ItemsSource), typeof(object), typeof(SfDataGrid), null);

        readonly List<object> selection = new List<object>();

        public object ItemsSource { get => GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public Columns Columns { get; set; } = new Columns();
        public bool AutoGenerateColumns { get; set; } = true;
        public AutoGenerateColumnsMode AutoGenerateColumnsMode { get; set; }
        public ColumnSizer ColumnSizer { get; set; }
        public double RowHeight { get; set; } = 50;
        public double HeaderRowHeight { get; set; } = 50;
        public bool AllowSorting { get; set; }
        public DataGridStyle GridStyle { get; set; } = new DataGridStyle();
        public SelectionMode SelectionMode { get; set; }
        public ObservableCollection<SortColumnDescription> SortColumnDescriptions { get; } = new ObservableCollection<SortColumnDescription>();
        public ObservableCollection<SortComparer> SortComparers { get; } = new ObservableCollection<SortComparer>();

        public event EventHandler<GridSelectionChangingEventArgs> SelectionChanging;
        public event EventHandler<GridSelectionChangedEventArgs> SelectionChanged;
        public event EventHandler<DataGridSortColumnsChangedEventArgs> SortColumnsChanged;

        /// <summary>The selected item (the first, when several are selected); set from code, no events.</summary>
        public object SelectedItem
        {
            get => selection.FirstOrDefault();
            set { selection.Clear(); if (value != null) selection.Add(value); }
        }

        /// <summary>Index of SelectedItem among GetRows(), -1 for none.</summary>
        public int SelectedIndex
        {
            get => SelectedItem == null ? -1 : GetRows().IndexOf(SelectedItem);
            set { var rows = GetRows(); SelectedItem = value >= 0 && value < rows.Count ? rows[value] : null; }
        }

        public IReadOnlyList<object> SelectedItems => selection.ToList();

        /// <summary>Host: the rows as shown, sorted by SortColumnDescriptions (stable).</summary>
        public List<object> GetRows()
        {
            var rows = (ItemsSource as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();
            if (SortColumnDescriptions.Count == 0) return rows;
            var sorts = SortColumnDescriptions.ToList();
            return rows.OrderBy(r => r, Comparer<object>.Create((a, b) =>
            {
                foreach (var sort in sorts)
                {
                    int c = Compare(sort, a, b);
                    if (c != 0) return c;
                }
                return 0;
            })).ToList();
        }

        int Compare(SortColumnDescription sort, object a, object b)
        {
            int sign = sort.SortDirection == ListSortDirection.Descending ? -1 : 1;
            var comparer = SortComparers.FirstOrDefault(s => s.PropertyName == sort.ColumnName)?.Comparer;
            if (comparer is ISortDirection directed)
            {
                directed.SortDirection = sort.SortDirection;
                return comparer.Compare(a, b);
            }
            if (comparer != null) return sign * comparer.Compare(a, b);
            return sign * Comparer<object>.Default.Compare(ValueOf(a, sort.ColumnName), ValueOf(b, sort.ColumnName));
        }

        /// <summary>Host: the text a cell shows.</summary>
        public string GetCellText(object item, GridColumn column)
        {
            var value = ValueOf(item, column.MappingName);
            if (column.DisplayBinding is Binding binding)
            {
                var shown = string.IsNullOrEmpty(binding.Path) || binding.Path == "." ? item : ValueOf(item, binding.Path);
                if (binding.Converter != null)
                    shown = binding.Converter.Convert(shown, typeof(string), binding.ConverterParameter, CultureInfo.CurrentCulture);
                return binding.StringFormat != null ? string.Format(binding.StringFormat, shown) : shown?.ToString() ?? "";
            }
            if (column.Format != null && value is IFormattable formattable)
                return formattable.ToString(column.Format, CultureInfo.CurrentCulture);
            return value?.ToString() ?? "";
        }

        /// <summary>Host: a tap on the row of item. Returns whether the selection changed.</summary>
        public bool TapRow(object item)
        {
            if (SelectionMode == SelectionMode.None || item == null) return false;
            bool selected = selection.Contains(item);
            if (selected && SelectionMode == SelectionMode.Single) return false;
            bool single = SelectionMode == SelectionMode.Single || SelectionMode == SelectionMode.SingleDeselect;
            var added = selected ? new List<object>() : new List<object> { item };
            var removed = selected ? new List<object> { item } : single ? selection.ToList() : new List<object>();
            var changing = new GridSelectionChangingEventArgs(added, removed);
            SelectionChanging?.Invoke(this, changing);
            if (changing.Cancel) return false;
            selection.RemoveAll(removed.Contains);
            selection.AddRange(added);
            SelectionChanged?.Invoke(this, new GridSelectionChangedEventArgs(added, removed));
            return true;
        }

        /// <summary>Host: a tap on the header of a column (MappingName or HeaderText). Returns whether it sorted.</summary>
        public bool TapHeader(string name)
        {
            var column = Columns.FirstOrDefault(c => c.MappingName == name) ?? Columns.FirstOrDefault(c => c.HeaderText == name);
            if (!AllowSorting || column == null) return false;
            var old = SortColumnDescriptions.FirstOrDefault(s => s.ColumnName == column.MappingName);
            var removed = SortColumnDescriptions.ToList();
            var added = new SortColumnDescription
            {
                ColumnName = column.MappingName,
                SortDirection = old?.SortDirection == ListSortDirection.Ascending ? ListSortDirection.Descending : ListSortDirection.Ascending,
            };
            SortColumnDescriptions.Clear();
            SortColumnDescriptions.Add(added);
            SortColumnsChanged?.Invoke(this, new DataGridSortColumnsChangedEventArgs(new List<SortColumnDescription> { added }, removed));
            return true;
        }

        internal static object ValueOf(object item, string path)
        {
            if (item == null || string.IsNullOrEmpty(path)) return item;
            foreach (var part in path.Split('.'))
                item = item?.GetType().GetProperty(part)?.GetValue(item);
            return item;
        }
    }
}
