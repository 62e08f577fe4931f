/*
 * Shows a tile with two product sales lists, slot 0 for the GastroToday business day and slot 1
 * for any other date, and flips between them. UpdateModel merges incoming records into a slot's
 * observable collection in place, keeping the existing row order where it can, then re-sorts with
 * the table view model's comparer. UpdatePrevPositions and UpdateFavProductTrends fill per-slot
 * comparison dictionaries, and each row's PositionChange marker is derived from them, either by
 * rank or by sales. For slot 0 the sales trend is compared per hour, using the opening data
 * gathered by UpdateOfficeStartTime. After TileDetached nulls the collections, FlipPage and the
 * data-update methods return early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using ManagerAPP.Model;
using System.Collections.ObjectModel;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;
using System.ComponentModel;

namespace ManagerAPP
{
	public partial class CompanyProductsListView : ContentView, ITile
	{
        /// <summary>
        /// Two collections indexed by slot: 0 for GastroToday, 1 for any other date; row objects
        /// are reused across updates rather than recreated.
        /// </summary>
        private ObservableCollection<CompanyProductsViewModel>[] myProducts;
        private CompanyProductsTable tableViewModel;
        /// <summary>
        /// Per-slot map from product number to its rank in the comparison data; while empty, rank
        /// markers are Unknown.
        /// </summary>
        private Dictionary<string, int>[] prevPositions;
        /// <summary>
        /// Per-slot map from product number to its sales in the comparison data; while empty, trend
        /// markers are Unknown.
        /// </summary>
        private Dictionary<string, double>[] prevSales;
        /// <summary>
        /// Date plus hour of GastroToday's first sales entry, or DateTime.MinValue when no entries
        /// were returned.
        /// </summary>
        private DateTime officeStartTime;
        /// <summary>
        /// Hours spanned by the comparison day's sales entries, first to last inclusive; -1 until
        /// known or when that day has none, which forces Unknown trends in slot 0.
        /// </summary>
        private int compareOfficeTime = -1;
        /// <summary>
        /// Format strings for slots 0 and 1; placeholder {0} receives the slot's row count.
        /// </summary>
        private string[] headline;
        private int visibleIndex;
		App app = Application.Current as App;
        bool favorites;

        public ContentView TITLE_CONTROLLER { get { return ListTitle; } }
        public View CONFIG_CONTROLLER { get { return configImage; } }
		/// <summary>
		/// The favorites flag selects which pair of stored sort settings is read here and written
		/// back when the user re-sorts.
		/// </summary>
		public CompanyProductsListView (string today, string yesterday, bool favorites = false)
        {
            this.favorites = favorites;
            myProducts      = new ObservableCollection<CompanyProductsViewModel>[] { new ObservableCollection<CompanyProductsViewModel>(), new ObservableCollection<CompanyProductsViewModel>() };
            tableViewModel  = new CompanyProductsTable();
            if (favorites)
            {
                tableViewModel.SetSortingColumn((Application.Current as App).AppSettings.FavoritesSortOrderColumn, (Application.Current as App).AppSettings.FavoritesSortOrder);
            }
            else
            {
                tableViewModel.SetSortingColumn((Application.Current as App).AppSettings.TopsSortOrderColumn, (Application.Current as App).AppSettings.TopsSortOrder);
            }
            prevPositions   = new Dictionary<string, int>[] { new Dictionary<string, int>(), new Dictionary<string, int>() };
            prevSales       = new Dictionary<string, double>[] { new Dictionary<string, double>(), new Dictionary<string, double>() };
            headline        = new string[] { today, yesterday };
            // Creates Table, listView and the labels, so it has to run before they are used below.
            InitializeComponent();

            // Slot 0 is bound first, matching visibleIndex's initial value of 0.
            tableViewModel.Products = myProducts[0];
			Table.BindingContext = tableViewModel;
			tableViewModel.PropertyChanged += TableHeader_PropertyChanged;
		}

		/// <summary>
		/// Handles only SortOrder changes: it persists the new column and order, then re-sorts both
		/// slots so the hidden one is already ordered when flipped to.
		/// </summary>
		private void TableHeader_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "SortOrder")
			{
				Device.BeginInvokeOnMainThread (() => {
                    if (favorites)
                    {
                        (Application.Current as App).AppSettings.SetFavoritesSortOrder(tableViewModel.IndexSortedColumn, tableViewModel.SortOrder);
                    }
                    else
                    {
                        (Application.Current as App).AppSettings.SetTopsSortOrder(tableViewModel.IndexSortedColumn, tableViewModel.SortOrder);
                    }
					SortList (myProducts[0]);
					SortList (myProducts [1]);
					// Scrolls to the first row only when there are more than two rows.
					if (tableViewModel.Products.Count () > 2)
						listView.ScrollTo (tableViewModel.Products.First (), ScrollToPosition.Start, true);
				});
			}
		}

        /// <summary>
        /// Toggles the slot (0 becomes 1, 1 becomes 0), writes the headline with that slot's row
        /// count and rebinds the table to it.
        /// </summary>
        public void FlipPage()
        {
            if (myProducts != null)
            {
                this.visibleIndex = (visibleIndex == 0) ? 1 : 0;
                var entryCount = myProducts[visibleIndex].Count;
                HeadlineLabel.Text = String.Format(headline[visibleIndex], entryCount);

                // Workaround für Bug in Xamarin.Forms
                HeadlineLabel.HorizontalTextAlignment = TextAlignment.Start;
                HeadlineLabel.HorizontalTextAlignment = TextAlignment.Center;

                UpdateListView(myProducts[visibleIndex]);
            }
        }

        /// <summary>
        /// Hides the table for a null or empty slot before binding it.
        /// </summary>
        private void UpdateListView(ObservableCollection<CompanyProductsViewModel> entries)
        {
            tableViewModel.IsVisible = entries != null && entries.Count > 0;
            tableViewModel.Products = entries;
        }

        /// <summary>
        /// Calls Refresh only on the rows of the bound slot; the hidden slot is left untouched.
        /// </summary>
        public void RefreshData()
        {
            foreach (CompanyProductsViewModel product in tableViewModel.Products)
            {
                product.Refresh();
            }
        }

        /// <summary>
        /// Does not reorder the collections itself; they are re-sorted in
        /// TableHeader_PropertyChanged if the table model reports a SortOrder change.
        /// </summary>
        public void SetSortOrder(int column, SortOrder order)
        {
            tableViewModel.SetSortingColumn(column, order);
        }

        #region map_data
        /// <summary>
        /// Null records clear the slot. Otherwise rows are updated in place by index, surplus rows
        /// are removed from the end and missing ones appended, so the collection raises small
        /// changes instead of a reset. Finally the slot is sorted by the current column.
        /// </summary>
        public void UpdateModel(IEnumerable<TopFlopPluSaleRecord> records, double total, DateTime date)
        {
            if (myProducts == null)
                return;

            // Exact DateTime equality, time of day included; anything else goes to slot 1.
            int index = date == app.AppSettings.GastroToday ? 0 : 1;

            if (visibleIndex == index)
            {
                HeadlineLabel.Text = String.Format(headline[index], (records == null) ? 0 : records.Count());

                // Workaround für Bug in Xamarin.Forms
                HeadlineLabel.HorizontalTextAlignment = TextAlignment.Start;
                HeadlineLabel.HorizontalTextAlignment = TextAlignment.Center;
            }

            if (records == null)
            {
                myProducts[index].Clear();
                if (visibleIndex == index)
                    UpdateListView(myProducts[index]);
                return;
            }
            // Refreshes the opening time and comparison hours that slot-0 trend markers depend on.
            if (index == 0)
                UpdateOfficeStartTime();

            // Workaround für Bug in Xamarin.Forms, der bei Android im sichtbaren Bereich
            // erscheint, auch wenn das ListView eigentlich Visible=false ist
            if (index == visibleIndex && Device.OS == TargetPlatform.Android)
            {
                // While unbound, the many collection changes below reach no list; UpdateListView
                // rebinds at the end.
                tableViewModel.Products = null;
            }
            
            // With equal counts this aligns records to the existing rows, so each Update call hits
            // the row already showing that product.
            records = SortList(records, myProducts[index]);

            // zuerst die alten verfügbaren Datensätze aktualisieren
            for (int i = myProducts[index].Count; i > records.Count(); i--)
            {
                // Walks down from the end so the removal index stays valid; for example, 12 rows
                // and 10 records remove indices 11 and then 10.
                myProducts[index].RemoveAt(i - 1);
            }
            for (int i = 0; i < records.Count(); i++)
            {
                var item = records.ElementAt(i);

                // A pos below 1000 gives a rank marker from prevPositions; 1000 or more gives a
                // sales-trend marker from prevSales.
                if (item.pos < 1000)
                {
                    if (i >= myProducts[index].Count)
                        myProducts[index].Add(new CompanyProductsViewModel(item, total, GetPreviousPosition(item.pluno, item.pos, index)));
                    else
                        myProducts[index][i].Update(item, total, GetPreviousPosition(item.pluno, item.pos, index));
                }
                else
                {
                    if (i >= myProducts[index].Count)
                        myProducts[index].Add(new CompanyProductsViewModel(item, total, GetPreviousTrend(item.pluno, item.sales, item.date, index)));
                    else
                        myProducts[index][i].Update(item, total, GetPreviousTrend(item.pluno, item.sales, item.date, index));
                }
            }
            // Records were applied in incoming or aligned order, so the slot is re-sorted to the
            // table's current column.
            SortList(myProducts[index]);

            if (visibleIndex == index)
                UpdateListView(myProducts[index]);
        }
        /// <summary>
        /// A smaller rank number than before means Up: previous 5 and current 3 give 5-3=2&gt;0, so
        /// Up. The result is Unknown while no comparison data is loaded. A product missing from
        /// that data is Up when pos is above 0, otherwise Down.
        /// </summary>
        private CompanyProductsViewModel.PositionChange GetPreviousPosition(string pluno, int pos, int index)
        {
            if (prevPositions[index].Count == 0)
            {
                return CompanyProductsViewModel.PositionChange.Unknown;
            }
            else
            {
                if (prevPositions[index].ContainsKey(pluno))
                {
                    var prevPos = prevPositions[index][pluno];
                    if (prevPos == pos)
                        return CompanyProductsViewModel.PositionChange.Equal;
                    else if (prevPos - pos > 0)
                        return CompanyProductsViewModel.PositionChange.Up;
                    else
                        return CompanyProductsViewModel.PositionChange.Down;
                }
                else
                {
                    if (pos > 0)
                        return CompanyProductsViewModel.PositionChange.Up;
                    else
                        return CompanyProductsViewModel.PositionChange.Down;
                }
            }
        }

        /// <summary>
        /// Returns Unknown without comparison data, and in slot 0 also when the date is not the
        /// opening day, falls before the opening time, or the comparison hours are unknown. In slot
        /// 0 both sides become hourly rates: comparison sales of 120 over 8 hours give 15, and
        /// current sales of 30 after 90 minutes give 30/90*60=20, so the marker is Up.
        /// </summary>
        private CompanyProductsViewModel.PositionChange GetPreviousTrend(string pluno, double plusale, DateTime date, int index)
        {
            if (prevSales[index].Count == 0)
            {
                return CompanyProductsViewModel.PositionChange.Unknown;
            }
            else
            {
                if (index == 0 && 
                    (date.Date != officeStartTime.Date || officeStartTime > date || compareOfficeTime == -1))
                {
                    return CompanyProductsViewModel.PositionChange.Unknown;
                }
                if (prevSales[index].ContainsKey(pluno))
                {
                    var prevSale = prevSales[index][pluno];
                    if (index == 0)
                    {
                        // Math.Max keeps the divisor at least 1.
                        prevSale /= Math.Max(1, compareOfficeTime);
                        plusale = plusale / date.Subtract(officeStartTime).TotalMinutes * 60.0;
                    }
                    // Exact floating-point equality, so Equal needs identical values.
                    if (prevSale == plusale)
                        return CompanyProductsViewModel.PositionChange.Equal;
                    else if (prevSale - plusale > 0)
                        return CompanyProductsViewModel.PositionChange.Down;
                    else
                        return CompanyProductsViewModel.PositionChange.Up;
                }
                else
                {
                    // A product absent from the comparison data is Up when it has any sales,
                    // otherwise Down.
                    if (plusale > 0)
                        return CompanyProductsViewModel.PositionChange.Up;
                    else
                        return CompanyProductsViewModel.PositionChange.Down;
                }
            }
        }
        /// <summary>
        /// Slot 0 is used when date is exactly seven days before GastroToday, otherwise slot 1. The
        /// map is rebuilt and every existing row's marker recomputed, so this can run before or
        /// after UpdateModel. Dictionary.Add throws on a repeated pluno.
        /// </summary>
        public void UpdatePrevPositions(IEnumerable<TopFlopPluSaleRecord> records, DateTime date)
        {
            if (myProducts == null)
                return;

            int index = (date == app.AppSettings.GastroToday.AddDays(-7)) ? 0 : 1;
            prevPositions[index].Clear();
            foreach (var record in records)
            {
                prevPositions[index].Add(record.pluno, record.pos);
            }
            foreach (CompanyProductsViewModel product in myProducts[index])
            {
                product.PreviousPosition = GetPreviousPosition(product.Id, product.pos, index);
            }
        }

        /// <summary>
        /// Uses the same slot choice and rebuild as UpdatePrevPositions, but stores sales. For slot
        /// 0 it also refreshes the opening data first. A repeated pluno makes Dictionary.Add throw.
        /// </summary>
        public void UpdateFavProductTrends(IEnumerable<TopFlopPluSaleRecord> records, DateTime date)
        {
            if (myProducts == null)
                return;

            int index = (date == app.AppSettings.GastroToday.AddDays(-7)) ? 0 : 1;
            prevSales[index].Clear();
            if (index == 0)
            {
                UpdateOfficeStartTime();
            }
            foreach (var record in records)
            {
                prevSales[index].Add(record.pluno, record.sales);
            }
            foreach (CompanyProductsViewModel product in myProducts[index])
            {
                // Uses each row's stored sales and date, so the trend reflects the last values
                // from UpdateModel.
                product.PreviousPosition = GetPreviousTrend(product.Id, product.SalesAsDouble, product.date, index);
            }
        }
        #endregion
        #region GUI

		/// <summary>
		/// Shows slot 0's headline with a count of 0 until data arrives, and subscribes to row
		/// selection; TileDetached removes that subscription.
		/// </summary>
		public void TileAttached(BasePage page)
		{
            // Workaround für Bug in Xamarin.Forms
            HeadlineLabel.Text = String.Format(headline[0], 0);
            HeadlineLabel.HorizontalTextAlignment = TextAlignment.Center;
            listView.ItemSelected += ListView_ItemSelected;
		}

        /// <summary>
        /// Opens a detail page for the tapped row only if a company store exists, the item is a row
        /// object and the licence value is at least 2; otherwise it just clears the selection. The
        /// date range is GastroToday minus visibleIndex days. The page receives the ids and names
        /// of the visible slot in display order.
        /// </summary>
        async private void ListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            Site store = app.dataProvider.GetCompanyStore();
            CompanyProductsViewModel product = e.SelectedItem as CompanyProductsViewModel;
            if (store == null || product == null || (int)app.AppSettings.Licence < 2)
            {
                listView.SelectedItem = null;
                return;
            }
            app.AppSettings.SelectedSite = store.sitetoken;
            app.AppSettings.SetSelectedDateRange(Localize.formatApiDate(app.AppSettings.GastroToday.AddDays(-visibleIndex)), ReviewPeriod.DAY);
            List<KeyValuePair<string, string>> productMapping = myProducts[visibleIndex].Select(p => new KeyValuePair<string, string>(p.Id, p.Name)).ToList();

            // The "__company__" token opens CompanyProductPage; any other token opens ProductPage.
            if (store.sitetoken == "__company__")
                await app.PushPageModalAsync(new CompanyProductPage(product.Id, product.Name, productMapping), true);
            else
                await app.PushPageModalAsync(new ProductPage(product.Id, product.Name, productMapping, null), true);
            // Cleared after the modal push completes, so tapping the same row again raises
            // ItemSelected again.
            listView.SelectedItem = null;
        }
        
        /// <summary>
        /// Reloads only when the stored opening date is not GastroToday or the comparison hours are
        /// unknown. The opening time is the first entry's date plus its salesTime in hours.
        /// compareOfficeTime counts the hours of the day seven days earlier, inclusive: salesTime
        /// 10 to 17 gives 8.
        /// </summary>
        async private void UpdateOfficeStartTime()
        {
            if (officeStartTime.Date != app.AppSettings.GastroToday || compareOfficeTime == -1)
            {
                App app = Application.Current as App;
                // Offset des ersten Saleswertes ermitteln
                IEnumerable<Sale> hourSales = await app.dataProvider.GetSalesPerDay(app.dataProvider.GetCompanyStore()?.sitetoken, Localize.formatApiDate(app.AppSettings.GastroToday));
                if (hourSales != null && hourSales.Count() > 0)
                {
                    Sale sale = hourSales.ElementAt(0);
                    officeStartTime = Localize.parseApiDate(sale.salesDate).AddHours(sale.salesTime);
                }
                else
                {
                    officeStartTime = DateTime.MinValue;
                }

                hourSales = await app.dataProvider.GetSalesPerDay(app.dataProvider.GetCompanyStore()?.sitetoken, Localize.formatApiDate(app.AppSettings.GastroToday.AddDays(-7)));
                if (hourSales == null || hourSales.Count() == 0)
                {
                    compareOfficeTime = -1;
                }
                else
                {
                    int start = hourSales.ElementAt(0).salesTime;
                    int end = hourSales.ElementAt(hourSales.Count() - 1).salesTime;
                    compareOfficeTime = end - start + 1;
                }
            }
        }

        public void TileDetached(BasePage page)
        {
            myProducts = null;
            tableViewModel.PropertyChanged -= TableHeader_PropertyChanged;
            listView.ItemSelected -= ListView_ItemSelected;
		}
        #endregion

        /// <summary>
        /// Works only when the counts match. Each existing row's position receives the record with
        /// the same pluno, and positions whose product is gone are filled by the new products in
        /// incoming order. Rows A,B,C with records C,D,A give A,D,C.
        /// </summary>
        private IEnumerable<TopFlopPluSaleRecord> SortList(IEnumerable<TopFlopPluSaleRecord> records, ObservableCollection<CompanyProductsViewModel> products)
        {
            if (records.Count() != products.Count)
            {
                // Abbruch sortierung mit punktuellen Austausch, da nicht zu unterscheiden
                return records;
            }
            else
            {
                // Erstelle Liste, wenn möglich in der bestehenden Reihenfolge
                List<TopFlopPluSaleRecord> newRecords = new List<TopFlopPluSaleRecord>(records.Count());
                List<TopFlopPluSaleRecord> tmpList = records.ToList();
                foreach (CompanyProductsViewModel product in products)
                {
                    // FirstOrDefault takes the first match; a null entry marks a row whose product
                    // is not among the records.
                    TopFlopPluSaleRecord record = records.FirstOrDefault(r => r.pluno == product.Id);
                    newRecords.Add(record);
                    if (record != null)
                        tmpList[tmpList.IndexOf(record)] = null;
                }

                // Neue Produkte in Lücken einsetzen
                foreach (TopFlopPluSaleRecord record in tmpList)
                {
                    if (record != null)
                        newRecords[newRecords.IndexOf(null)] = record;
                }
                return newRecords;
            }
        }
        /// <summary>
        /// Sorts the list.
        /// </summary>
        /// <param name="products">Products.</param>
        private void SortList(ObservableCollection<CompanyProductsViewModel> products)
        {
            // Sorts a copy with the table model's Compare, then moves items into place so the
            // collection raises moves instead of a reset. For [C,A,B]: A moves from 1 to 0, giving
            // [A,C,B], then B moves from 2 to 1, giving [A,B,C].
            List<CompanyProductsViewModel> prodList = products.ToList();
            // sort
            prodList.Sort((CompanyProductsViewModel p1, CompanyProductsViewModel p2) =>
            {
                return tableViewModel.Compare(p1, p2);
            });

            // update
            for (int i = 0; i < prodList.Count; i++)
            {
                int oldIndex = products.IndexOf(prodList[i]);
                if (i != oldIndex)
                {
                    // Positions before i already hold their final items, so prodList[i] is found
                    // at i or later.
                    products.Move(oldIndex, i);
                }
            }
        }
    }
}
