/*
 * Holds the sort state of a company products table: which of four columns (0 site, 1 sales, 2
 * invoices, 3 percent) is sorted and in which direction, plus a visibility flag and the product
 * collection. A column tap reaches ToggleSortOrderCommand with the column index as a string. The
 * command picks the next order, and SetSortingColumn stores it and raises change notifications.
 * Compare reads the same state to order two products, but nothing here re-sorts Products, so a
 * caller has to apply Compare after a change.
 */
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace ManagerAPP
{
    public class CompanyProductsTable : ViewModelBase
    {
        private bool isVisible;
        private ObservableCollection<CompanyProductsViewModel> products;

        public int IndexSortedColumn { get; private set; }

        public SortOrder SortOrder { get; private set; }

        /// <summary>
        /// Gets the sort order of site column
        /// </summary>
        public SortOrder SiteColumnSortOrder { get; private set; }

        /// <summary>
        /// Gets the sort order of sales column
        /// </summary>
        public SortOrder SalesColumnSortOrder { get; private set; }

        /// <summary>
        /// Gets the sort order of invoices column
        /// </summary>
        public SortOrder InvoicesColumnSortOrder { get; private set; }

        /// <summary>
        /// Gets the sort order of percent column
        /// </summary>
        public SortOrder PercentColumnSortOrder { get; private set; }

        /// <summary>
        /// Gets the toggle command or sort order
        /// </summary>
        public Command<string> ToggleSortOrderCommand { get; private set; }

        public CompanyProductsTable()
        {
            // Starts sorted by sales descending, which is why SalesColumnSortOrder alone is set
            // below.
            this.IndexSortedColumn = 1;
            this.SortOrder = SortOrder.Descending;
            this.SiteColumnSortOrder = SortOrder.None;
            this.SalesColumnSortOrder = SortOrder.Descending;
            this.InvoicesColumnSortOrder = SortOrder.None;
            this.PercentColumnSortOrder = SortOrder.None;
            this.ToggleSortOrderCommand = new Command<string>(this.ToggleSortOrder);
        }

        private void ToggleSortOrder(string column)
        {
            // int.Parse throws on a non-numeric parameter, so the binding must pass a digit string
            // such as "2".
            var columnIndex = int.Parse(column);
            // A tap on the current column flips its direction, with None also going to Ascending.
            // A tap on another column always starts at Ascending.
            if (columnIndex == IndexSortedColumn)
            {
                if (SortOrder == SortOrder.Ascending)
                    SetSortingColumn(columnIndex, SortOrder.Descending);
                else
                    SetSortingColumn(columnIndex, SortOrder.Ascending);
            }
            else
            {
                SetSortingColumn(columnIndex, SortOrder.Ascending);
            }
        }

        public void SetSortingColumn(int column, SortOrder order)
        {
            // A call with the current column and order changes nothing and raises no
            // notifications.
            if (column != this.IndexSortedColumn || this.SortOrder != order)
            {
                this.IndexSortedColumn = column;
                this.SortOrder = order;
                // Only the chosen column keeps its order and the rest reset to None. An index
                // outside 0–3 leaves all four at None.
                this.SiteColumnSortOrder = column == 0 ? order : SortOrder.None;
                this.SalesColumnSortOrder = column == 1 ? order : SortOrder.None;
                this.InvoicesColumnSortOrder = column == 2 ? order : SortOrder.None;
                this.PercentColumnSortOrder = column == 3 ? order : SortOrder.None;

                this.RaisePropertyChanged(nameof(SiteColumnSortOrder));
                this.RaisePropertyChanged(nameof(SalesColumnSortOrder));
                this.RaisePropertyChanged(nameof(InvoicesColumnSortOrder));
                this.RaisePropertyChanged(nameof(PercentColumnSortOrder));
                this.RaisePropertyChanged(nameof(IndexSortedColumn));
                this.RaisePropertyChanged(nameof(SortOrder));
            }
        }

        public int Compare(CompanyProductsViewModel a, CompanyProductsViewModel b)
        {
            int result;
            // Index 1 and any unknown index fall through to the sales comparison.
            switch (IndexSortedColumn)
            {
                case 0:
                    result = string.Compare(a.Name, b.Name, System.StringComparison.CurrentCultureIgnoreCase);
                    break;
                case 2:
                    result = a.QuantityAsInt.CompareTo(b.QuantityAsInt);
                    break;
                case 3:
                    result = a.PercentAsDouble.CompareTo(b.PercentAsDouble);
                    break;
                default:
                    result = a.SalesAsDouble.CompareTo(b.SalesAsDouble);
                    break;
            }
            // Negating reverses the order. For example, sales 5 against 3 gives 1, and Descending
            // returns -1, so 5 comes first.
            return SortOrder == SortOrder.Descending ? -result : result;
        }

        public bool IsVisible
        {
            get => isVisible;
            set
            {
                SetProperty(ref isVisible, value);

            }
        }
        public ObservableCollection<CompanyProductsViewModel> Products
        {
            get => products;
            set
            {
                SetProperty(ref products, value);

            }
        }
    }
}
