/*
 * Runs sales period pages that show a column chart next to a data grid for one review period (day,
 * week, month or year) starting at a given date. updateModel is the entry point: it creates the
 * view model on first use, rebuilds grid columns, sorting and legend titles only when the date or
 * period changes, and then turns the sale records into view-model records. Subclasses shape the
 * output by overriding CreateColumns and CreateRecord, while the caption and title helpers read
 * the startDate and reviewPeriod fields that updateModel stores. Tapping a grid row changes the
 * app's selected date range to that row's date, using the period one step lower in the
 * ReviewPeriod enum. InvoicesPeriodPage is a concrete page that adds invoice and receipt columns.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

using Xamarin.Forms;
using ManagerAPP.Model;
using Plugin.Connectivity;
using ManagerAPP.GlobalizationHandler.Languages;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.Data;
using System.Linq;
using Syncfusion.SfChart.XForms;
using ManagerAPP.Helper;

namespace ManagerAPP
{
	public abstract class ColumnChartGridBasePage : BasePage
	{
        /// <summary>
        /// Created on the first updateModel call with this page's index, then reused by every later
        /// call.
        /// </summary>
        protected ChartGridViewModel viewModel;
		/// <summary>
		/// API-formatted start date of the period on screen. It is compared with the incoming date
		/// to decide whether to rebuild, and the caption helpers treat null or empty as today.
		/// </summary>
		protected string startDate;
        protected int pageIndex;
        protected ReviewPeriod reviewPeriod = ReviewPeriod.DAY;
		/// <summary>
		/// Returned by getCaptionFirstLine; subclasses overwrite it in their constructors.
		/// </summary>
		protected string captionFirstLine = "?????";
        /// <summary>
        /// Null if the running application is not an App, and every helper that reads AppSettings
        /// relies on it.
        /// </summary>
        protected App app = Xamarin.Forms.Application.Current as App;

		/// <summary>
		/// A tile added here gets no selection handlers; handlers are attached only when
		/// updateModel creates the tile itself.
		/// </summary>
		public ColumnChartGridBasePage(string title, int pageIndex, bool addTile = false) : base(title)
        {
            this.pageIndex = pageIndex;

			if (addTile)
			{
                AddTile(new ColumnChartGridTile(), TilePosition.Center);
			}
		}

        /// <summary>
        /// Called with each new data set. Null data blanks the chart and grid and keeps only the
        /// error text; compareData, when present, feeds the second series.
        /// </summary>
        public virtual void updateModel(string startdate, ReviewPeriod reviewPeriod, List<SaleRecord> data, List<SaleRecord> compareData, string errorText = null)
		{
            if(viewModel == null)
            {
                viewModel = new ChartGridViewModel(pageIndex);
            }

            // The method continues after this so that captions and, on a period change, the
            // columns and legends still update.
            if(data == null)
            {
                viewModel.ChartRecords = null;
                viewModel.Records = null;
                viewModel.IsChartVisible = false;
                viewModel.ErrorText = errorText;
            }

			

            // The second series is shown only when both lists are present.
            viewModel.IsSecondChartSeriesVisible = data != null && compareData != null;

			// The first call rebuilds unless it passes a null date with the DAY period, because
			// those match the initial field values.
			if (this.startDate != startdate || this.reviewPeriod != reviewPeriod)
			{
                if (Tiles.Count() == 0)
                {
                    AddTile(new ColumnChartGridTile(), TilePosition.Center);

                    ((ColumnChartGridTile)Tiles[0]).DataGrid.SelectionChanged += DataGrid_SelectionChanged;
                    ((ColumnChartGridTile)Tiles[0]).DataGrid.SelectionChanging += DataGrid_SelectionChanging;
                }

                // The tile is unbound while columns, sorting and records are replaced, and rebound
                // once ErrorText is set.
                Tiles[0].BindingContext = null;

				this.startDate = startdate;
				this.reviewPeriod = reviewPeriod;

				viewModel.GridColumns = CreateColumns();

				((ColumnChartGridTile)Tiles[0]).DataGrid.Columns.Clear();
				((ColumnChartGridTile)Tiles[0]).DataGrid.SortColumnDescriptions.Clear();
				((ColumnChartGridTile)Tiles[0]).DataGrid.SortComparers.Clear();

				for (int i = 0; i < viewModel.GridColumns.Count; i++)
				{
					((ColumnChartGridTile)Tiles[0]).DataGrid.Columns.Add(viewModel.GridColumns.ElementAt(i));
				}

				// The first column is the x-value column from the base CreateColumns, so rows sort
				// ascending by it using a date comparer.
				string defaultColumnName = viewModel.GridColumns.ElementAt(0).MappingName;

				((ColumnChartGridTile)Tiles[0]).DataGrid.SortComparers.Add(new SortComparer()
				{
					PropertyName = defaultColumnName,
					Comparer = new DateTimeComparer()
				});

                ChartGridViewModel.SetGridDefaultSorting(((ColumnChartGridTile)Tiles[0]).DataGrid, defaultColumnName, Syncfusion.Data.ListSortDirection.Ascending);

                viewModel.LegendFirstChart = getTitlePrimaryColumn();
                viewModel.LegendSecondChart = getTitleComparisonColumn();

                if(data != null)
                {
                    updateRecords(data, compareData);
                    // Clearing the local keeps the check at the end of the method from building
                    // the records a second time.
                    data = null;
                }

                viewModel.ErrorText = errorText;

                Tiles[0].BindingContext = viewModel;

                // Only periods above DAY allow selecting a row; hourly rows of a day cannot be
                // drilled into.
                if(reviewPeriod != ReviewPeriod.DAY)
                {
                    ((ColumnChartGridTile)Tiles[0]).DataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.SingleDeselect;
                }
                else
                {
                    ((ColumnChartGridTile)Tiles[0]).DataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.None;
                }
                
		    }

            viewModel.CaptionFirstLine = getCaptionFirstLine();
			viewModel.CaptionSecondLine = getCaptionSecondLine();

            // Reached with data only when no rebuild happened, so an unchanged period just
            // refreshes its records.
            if (data != null)
            {
                viewModel.ErrorText = errorText;

                updateRecords(data, compareData);
            }
		}

        
        /// <summary>
        /// Pairs the two lists by index. With 7 data rows and 5 comparison rows, rows 5 and 6 get a
        /// null comparison, and extra comparison rows are ignored. The chart and the grid share one
        /// list.
        /// </summary>
        protected void updateRecords(List<SaleRecord> data, List<SaleRecord> compareData)
        {
			List<ChartGridViewModel.Record> records = new List<ChartGridViewModel.Record>();

			for (int i = 0; i < data.Count; i++)
			{
				records.Add(CreateRecord(data[i], compareData != null && i < compareData.Count ? compareData[i] : null));
			}

            viewModel.IsChartAnimation = true;
            viewModel.ChartRecords = records;
            viewModel.Records = records;
            viewModel.IsChartVisible = true;
        }

        protected void DataGrid_SelectionChanging(object sender, Syncfusion.SfDataGrid.XForms.GridSelectionChangingEventArgs e)
        {
            // A pure deselection carries no added item and is always allowed.
            if(e.AddedItems.Count == 0)
            {
                return;
            }
            var addedItem = (ChartGridViewModel.Record)e.AddedItems[0];
            if(addedItem.Xvalue is DateTime)
            {
                // Cancels the selection in the DAY view or lower, and for rows dated after today,
                // such as tomorrow's column in a week view.
                e.Cancel = (reviewPeriod <= ReviewPeriod.DAY || ((DateTime)addedItem.Xvalue).CompareTo(DateTime.Today) > 0);
            }
        }

        protected void DataGrid_SelectionChanged(object sender, Syncfusion.SfDataGrid.XForms.GridSelectionChangedEventArgs e)
        {
            SfDataGrid dataGrid = (SfDataGrid)sender;
            if(e.AddedItems.Count > 0)
            {
                var addedItem = (ChartGridViewModel.Record)dataGrid.SelectedItem;
                // Rows whose x value is not a DateTime change nothing.
                if(addedItem.Xvalue is DateTime)
                {
                    ((App)Xamarin.Forms.Application.Current).AppSettings.SetSelectedDateRange(Localize.formatApiDate((DateTime)addedItem.Xvalue), reviewPeriod - 1);
                }
            }
        }
        /// <summary>
        /// Builds only the x-value column mapped to "Xtext". Its header and alignment depend on the
        /// period, and any period other than DAY, WEEK or MONTH gets the month header.
        /// </summary>
        protected virtual Columns CreateColumns()
        {
			Columns columns = new Columns();
			GridColumn xvalueColumn;

			if (reviewPeriod == ReviewPeriod.DAY)
			{
				xvalueColumn = ChartGridViewModel.CreateGridColumn(AppResources.timeOfDay, "Xtext", null, TextAlignment.Center, 0, false, false);
			}
			else if (reviewPeriod == ReviewPeriod.WEEK)
			{
				xvalueColumn = ChartGridViewModel.CreateGridColumn(AppResources.day, "Xtext", null, TextAlignment.Start, 4, false, false);
			}
			else if (reviewPeriod == ReviewPeriod.MONTH)
			{
				xvalueColumn = ChartGridViewModel.CreateGridColumn(AppResources.week, "Xtext", null, TextAlignment.Center, 0, false, false);
			}
			else
			{
				xvalueColumn = ChartGridViewModel.CreateGridColumn(AppResources.month, "Xtext", null, TextAlignment.Start, 4, false, false);
			}
			columns.Add(xvalueColumn);

			return columns;
		}


        /// <summary>
        /// Passes the record start date as the x value plus two labels. In the DAY view the hour is
        /// shifted by GastroDayBreak: a 02:00 start with a break of 4 becomes "06:00".
        /// </summary>
        protected virtual ChartGridViewModel.Record CreateRecord(SaleRecord data, SaleRecord compareData)
        {
			
			if (reviewPeriod == ReviewPeriod.DAY)
			{
				return new ChartGridViewModel.Record(data.startdate, data.startdate.AddHours(app.AppSettings.GastroDayBreak).ToString("HH:00"), data.startdate.AddHours(app.AppSettings.GastroDayBreak).ToString("HH:00"));
			}
			else if (reviewPeriod == ReviewPeriod.WEEK)
			{
				return new ChartGridViewModel.Record(data.startdate, Localize.GetWeekdayName(data.startdate, true), Localize.GetWeekdayName(data.startdate, false) + ".");
			}
			else if (reviewPeriod == ReviewPeriod.MONTH)
			{
				// Month view rows are weeks, so both labels are the week number.
				return new ChartGridViewModel.Record(data.startdate, Localize.GetWeek(data.startdate).ToString(), Localize.GetWeek(data.startdate).ToString());
			}
			else
			{
				return new ChartGridViewModel.Record(data.startdate, Localize.GetMonthName(data.startdate, true), Localize.GetMonthName(data.startdate, false) + ".");
			}
		}

		protected virtual string getCaptionFirstLine()
		{
			return captionFirstLine;
		}

        /// <summary>
        /// Periods outside the four known ones get an empty second line.
        /// </summary>
        protected virtual string getCaptionSecondLine()
		{
			if (reviewPeriod == ReviewPeriod.DAY)
			{
				return getDayCaptionSecondLine();
			}
			else if (reviewPeriod == ReviewPeriod.WEEK)
			{
				return getWeekCaptionSecondLine();
			}
			else if (reviewPeriod == ReviewPeriod.MONTH)
			{
				return getMonthCaptionSecondLine();
			}
			else if (reviewPeriod == ReviewPeriod.YEAR)
			{
				return getYearCaptionSecondLine();
			}

			return "";
		}

		/// <summary>
		/// An empty date or the GastroNow date reads as today, and the day before reads as
		/// yesterday. Other dates get different format arguments depending on whether their year is
		/// the current year of DateTime.Now.
		/// </summary>
		protected virtual string getDayCaptionSecondLine()
		{
			if (string.IsNullOrEmpty(startDate) || startDate == Localize.formatApiDate(app.AppSettings.GastroNow))
			{
				return AppResources.SalesPeriodPage_headline_today;
			}
			else if (startDate == Localize.formatApiDate(app.AppSettings.GastroNow.AddDays(-1)))
			{
				return AppResources.SalesPeriodPage_headline_yesterday;
			}
			else
			{
				DateTime date = Localize.parseApiDate(startDate);

				if (date.Year == DateTime.Now.Year)
				{
					return string.Format(AppResources.SalesPeriodPage_headline_day, Localize.formatDate(date, 0, 2, false));
				}
				else
				{
					return string.Format(AppResources.SalesPeriodPage_headline_day, Localize.formatDate(date, 2, 2, false));
				}
			}
		}

		protected virtual string getWeekCaptionSecondLine()
		{
			DateTime date = string.IsNullOrEmpty(startDate) ? app.AppSettings.GastroToday : Localize.parseApiDate(startDate);

			// Steps back to Monday; a Thursday moves back three days.
			while (date.DayOfWeek != DayOfWeek.Monday)
			{
				date = date.AddDays(-1);
			}

			// The offset is measured from DateTime.Today. A Monday 10 days back gives the previous
			// week, and future dates give a negative offset and read as the current week.
			double diff = DateTime.Today.Subtract(date).TotalDays;

			if (diff < 7)
			{
				return AppResources.SalesPeriodPage_headline_currWeek;
			}
			else if (diff < 14)
			{
				return AppResources.SalesPeriodPage_headline_prevWeek;
			}
			else
			{
				if (date.Year == DateTime.Now.Year)
				{
					return string.Format(AppResources.SalesPeriodPage_headline_week, Localize.formatDate(date, 1, 0, false), Localize.formatDate(date.AddDays(6), 1, 0, false));
				}
				else
				{
					return string.Format(AppResources.SalesPeriodPage_headline_week, Localize.formatDate(date, 2, 0, false), Localize.formatDate(date.AddDays(6), 2, 0, false));
				}
			}
		}

		protected virtual string getMonthCaptionSecondLine()
		{
			DateTime date = string.IsNullOrEmpty(startDate) ? app.AppSettings.GastroToday : Localize.parseApiDate(startDate);
			// Both dates are moved to the first of their month so that only year and month are
			// compared.
			date = new DateTime(date.Year, date.Month, 1);
			DateTime today = app.AppSettings.GastroToday;
			today = new DateTime(today.Year, today.Month, 1);

			if (date.Year == today.Year && date.Month == today.Month)
			{
				return AppResources.SalesPeriodPage_headline_currMonth;
			}
			else if (date.Month == today.AddMonths(-1).Month && date.Year == today.AddMonths(-1).Year)
			{
				return AppResources.SalesPeriodPage_headline_prevMonth;
			}
			else
			{
				if (date.Year == today.Year)
				{
					return string.Format(AppResources.SalesPeriodPage_headline_monthSameYear, Localize.GetMonthName(date, true));
				}
				else
				{
					return string.Format(AppResources.SalesPeriodPage_headline_month, Localize.GetMonthName(date, true), date.Year);
				}
			}
		}

		protected virtual string getYearCaptionSecondLine()
		{
			DateTime date = string.IsNullOrEmpty(startDate) ? app.AppSettings.GastroToday : Localize.parseApiDate(startDate);

			return string.Format(AppResources.SalesPeriodPage_headline_year, date.Year);
		}

		/// <summary>
		/// Used both as the legend of the first series and as the header of the primary value
		/// column. In the DAY view, today and yesterday are found by exact DateTime equality with
		/// GastroToday.
		/// </summary>
		protected virtual string getTitlePrimaryColumn()
		{
			DateTime date = string.IsNullOrEmpty(startDate) ? app.AppSettings.GastroToday : Localize.parseApiDate(startDate);

			if (reviewPeriod == ReviewPeriod.DAY)
			{
				if (date.CompareTo(app.AppSettings.GastroToday) == 0)
				{
					return AppResources.today;
				}
				else if (date.CompareTo(app.AppSettings.GastroToday.AddDays(-1)) == 0)
				{
					return AppResources.yesterday;
				}

				return Localize.formatDate(date, 2, 0, false);
			}
			else if (reviewPeriod == ReviewPeriod.WEEK)
			{
				int week = Localize.GetWeek(date);
				// Formats as week number, a slash, and the year.
				return string.Format("{0}/{1}", week, date.Year);
			}
			else if (reviewPeriod == ReviewPeriod.MONTH)
			{
				return string.Format("{0}. {1}", Localize.GetMonthName(date, false), date.Year);
			}
			else
			{
				return date.Year.ToString();
			}
		}

		/// <summary>
		/// Names the comparison period: the same weekday one week earlier, the week seven days
		/// earlier, the same month of the previous year, or the previous year.
		/// </summary>
		protected virtual string getTitleComparisonColumn()
		{
			DateTime date = string.IsNullOrEmpty(startDate) ? app.AppSettings.GastroToday : Localize.parseApiDate(startDate);

			if (reviewPeriod == ReviewPeriod.DAY)
			{
				return Localize.formatDate(date.AddDays(-7), 2, 0, false);
			}
			else if (reviewPeriod == ReviewPeriod.WEEK)
			{
				date = date.AddDays(-7);
				// The year comes from the shifted date, so week 1 compares against a week of the
				// previous year.
				int week = Localize.GetWeek(date);
				return string.Format("{0}/{1}", week, date.Year);
			}
			else if (reviewPeriod == ReviewPeriod.MONTH)
			{
				return string.Format("{0}. {1}", Localize.GetMonthName(date, false), date.Year - 1);
			}
			else
			{
				return (date.Year - 1).ToString();
			}
		}

        /// <summary>
        /// The handlers are detached before the base teardown so the grid no longer calls back into
        /// this page.
        /// </summary>
        public override void DidRemove()
        {
            if (Tiles.Count() > 0)
            {
                ((ColumnChartGridTile)Tiles[0]).DataGrid.SelectionChanged -= DataGrid_SelectionChanged;
                ((ColumnChartGridTile)Tiles[0]).DataGrid.SelectionChanging -= DataGrid_SelectionChanging;
			}
            base.DidRemove();
        }

        public override void WillShow()
        {
            base.WillShow();
            // If the grid lost its rows while the chart still has records, reassigning Records
            // fills the grid again when the page reappears.
            if(viewModel != null && viewModel.IsChartVisible && viewModel.GridRows.Count == 0 && viewModel.ChartRecords.Count > 0)
            {
                viewModel.Records = viewModel.ChartRecords;
            }
        }
    }

    /// <summary>
    /// Shows invoice counts for the period and its comparison period, plus receipts as sales.
    /// </summary>
    public class InvoicesPeriodPage : ColumnChartGridBasePage
    {
        public InvoicesPeriodPage(int pageIndex) : base("InvoicesPeriodPage", pageIndex)
		{
			this.captionFirstLine = AppResources.invoices;
		}

		protected override Columns CreateColumns()
		{
			Columns columns = base.CreateColumns();

			// The two count columns use the primary and comparison titles as headers and "F0"
			// formatting, so they show no decimals.
			columns.Add(ChartGridViewModel.CreateGridColumn(getTitlePrimaryColumn(), "First", "F0", TextAlignment.Center, 0, false, false));
			columns.Add(ChartGridViewModel.CreateGridColumn(getTitleComparisonColumn(), "Second", "F0", TextAlignment.Center, 0, false, false));
			columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.sales, "Third", null, TextAlignment.End, 4, true, false));

			return columns;
		}

		protected override ChartGridViewModel.Record CreateRecord(SaleRecord data, SaleRecord compareData)
		{
            ChartGridViewModel.Record record = base.CreateRecord(data, compareData);

			record.First = data.invoices;
            // Without a comparison record, Second is left as the record constructor set it.
            if(compareData != null)
            {
                record.Second = compareData.invoices;
            }
			record.Third = data.receipts;

			return record;
		}
    }
}
