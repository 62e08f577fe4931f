/*
 * Shows one day's hourly sales for the licensed sites in a grid and a stacked column chart, with a
 * projection for the rest of the day. Refresh clears the views, records the requested date and
 * starts UpdateData on a worker thread. UpdateData builds each site's cumulative hourly figures
 * through GetSiteSales and GetSiteHourSales, sums them across sites, derives a trend percentage
 * and hands the list back to the main thread. The date field is shared between the two threads so
 * that a result whose date no longer matches is dropped. InitializeView must run, through
 * TileAttached, before Refresh, because Refresh expects the grid columns and its List<Sales>
 * source to exist.
 */
using Syncfusion.Data;
using Syncfusion.SfChart.XForms;
using Syncfusion.SfDataGrid.XForms;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ManagerAPP.GlobalizationHandler.Languages;
using System.Threading.Tasks;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;
using ManagerAPP.Model;
using static ManagerAPP.Localize;

namespace ManagerAPP.Prognoses
{
    public partial class PrognosesTile : ContentView, ITile, IPageLifecycle, IPageRemoved
    {
        App app;

        /// <summary>
        /// Last list shown, or null until the first Refresh; DidShow treats null as "nothing loaded
        /// yet".
        /// </summary>
        List<Sales> prognoses;

        /// <summary>
        /// Date most recently requested; UpdateData compares against it on the main thread to
        /// discard results for an older request.
        /// </summary>
        DateTime date;

        public PrognosesTile()
        {
            app = (App)Application.Current;

            InitializeComponent();

            dataGrid.HeaderRowHeight = 30;
        }

        private void InitializeView()
        {
            // The first column header shows the day itself rather than a caption, and Refresh
            // rewrites it for each new date.
            GridColumn column = ChartGridViewModel.CreateGridColumn(Localize.formatDate(app.AppSettings.GastroToday, DateFormat.Day), "HourAsLabel", null, TextAlignment.Center);
            column.Width = 52;
            column.ColumnSizer = ColumnSizer.None;
            dataGrid.Columns.Add(column);

            column = ChartGridViewModel.CreateGridColumn(AppResources.sales, "CurrentAsString", null, TextAlignment.End);
            column.ColumnSizer = ColumnSizer.Star;
            dataGrid.Columns.Add(column);

            column = ChartGridViewModel.CreateGridColumn(AppResources.PrognosesPage_col_prognosis, "TrendAsString", null, TextAlignment.End);
            column.ColumnSizer = ColumnSizer.Star;
            dataGrid.Columns.Add(column);

            column = ChartGridViewModel.CreateGridColumn(AppResources.total, "TotalAsString", null, TextAlignment.End);
            column.ColumnSizer = ColumnSizer.Star;
            dataGrid.Columns.Add(column);

            column = ChartGridViewModel.CreateGridColumn(AppResources.PrognosesPage_col_trend, "TrendPercentAsString", null, TextAlignment.End);
            column.Width = 52;
            column.ColumnSizer = ColumnSizer.None;
            dataGrid.Columns.Add(column);

            // Refresh casts ItemsSource back to List<Sales>, so the source must stay a
            // List<Sales>.
            dataGrid.ItemsSource = new List<Sales>();
            dataGrid.GridStyle = new ChartGridViewModel.CustomDataGridStyle();

            // The three series stack, per hour, the values exposed by Sales as ChartY0, ChartY1
            // and ChartY2.
            StackingColumnSeries currentSeries = new StackingColumnSeries
            {
                XBindingPath = nameof(Sales.ChartXValue),
                YBindingPath = nameof(Sales.ChartY0),
                EnableAnimation = true,
            };
            StackingColumnSeries trendSeries = new StackingColumnSeries
            {
                XBindingPath = nameof(Sales.ChartXValue),
                YBindingPath = nameof(Sales.ChartY1),
                EnableAnimation = true,
            };
            StackingColumnSeries prognosisSeries = new StackingColumnSeries
            {
                XBindingPath = nameof(Sales.ChartXValue),
                YBindingPath = nameof(Sales.ChartY2),
                EnableAnimation = true,
            };
            ColumnSeries lineSeries = new ColumnSeries
            {
                XBindingPath = nameof(Sales.ChartXValue),
                EnableAnimation = true,
            };
            // The four custom brushes are used for the series in the order they are added.
            chart.ColorModel.Palette = ChartColorPalette.Custom;
            chart.ColorModel.CustomBrushes = new List<Color>() { AppColor.P01, AppColor.P06, AppColor.P02, AppColor.S100 };
            (chart.PrimaryAxis as NumericalAxis).Interval = 1;
            chart.PrimaryAxis.LabelsIntersectAction = AxisLabelsIntersectAction.MultipleRows;
            chart.PrimaryAxis.LabelCreated += PrimaryAxis_LabelCreated;
            (chart.SecondaryAxis as NumericalAxis).RangePadding = NumericalPadding.Additional;
            chart.Series.Add(currentSeries);
            chart.Series.Add(trendSeries);
            chart.Series.Add(prognosisSeries);
        }

        private void PrimaryAxis_LabelCreated(object sender, ChartAxisLabelEventArgs e)
        {
            // Chart positions count hours from the start of the business day, so the label shifts
            // by the day-break hour and wraps at 24; with a break of 6, position 20 gives "02:00".
            e.LabelContent = string.Format("{0:D2}:00", ((int) e.Position + app.AppSettings.GastroDayBreak) % 24);
        }

        public void TileAttached(BasePage page)
        {
            InitializeView();
        }

        public void TileDetached(BasePage page)
        {
            // Resetting the date makes any UpdateData still running discard its result.
            date = DateTime.MinValue;
        }

        public void Refresh(DateTime date)
        {
            // On the first call the views are still empty, so only the list is created; later
            // calls hide the chart and detach all series before loading.
            if (prognoses == null)
            {
                prognoses = new List<Sales>(0);
            }
            else
            {
                chart.IsVisible = false;
                foreach (ChartSeries item in chart.Series)
                {
                    item.ItemsSource = null;
                }

                dataGrid.Columns.First().HeaderText = Localize.formatDate(date, DateFormat.Day);
                // The grid source is replaced and its sorting cleared only when it holds rows.
                if ((dataGrid.ItemsSource as List<Sales>).Count() > 0)
                {
                    dataGrid.ItemsSource = new List<Sales>(0);
                    dataGrid.SortColumnDescriptions.Clear();
                }
            }
            this.date = date;

            // The busy overlay appears only for past or other days; UpdateData hides it on every
            // path that reaches the end or finds no company site.
            if (date != app.AppSettings.GastroToday)
            {
                Syncfusion.SfBusyIndicator.XForms.SfBusyIndicator busyIndicator = new Syncfusion.SfBusyIndicator.XForms.SfBusyIndicator
                {
                    TextColor = AppColor.TINT,
                    Duration = 5.0f,
                    AnimationType = Syncfusion.SfBusyIndicator.XForms.AnimationTypes.BallPulse,
                    ViewBoxHeight = Device.OnPlatform(64, 32, 64),
                    ViewBoxWidth = Device.OnPlatform(64, 32, 64),
                };
                app.TopPage.ShowOverlay(busyIndicator, new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional, Color.Transparent);
            }
            // Data is queried off the UI thread; UpdateData marshals all view updates back through
            // Device.BeginInvokeOnMainThread.
            Task.Run(() => UpdateData(date));
        }

        private async void UpdateData(DateTime date)
        {
            // MaxValue means "no sync cut-off": every hour's receipts count. For today it is
            // replaced by the last sync time, if known.
            DateTime syncTime = DateTime.MaxValue;

            Site companySite = app.dataProvider.GetCompanyStore();
            if (companySite == null)
            {
                Device.BeginInvokeOnMainThread(async () => await app.TopPage.HideOverlay(false));
                return;
            }

            // For today, hours at or after the sync hour are treated as not yet sold and are
            // projected instead.
            if (date == app.AppSettings.GastroToday)
            {
                SumSale sumSale = app.dataProvider.GetSumSale(companySite.sitetoken, Localize.formatApiDate(date));
                if (sumSale != null)
                {
                    syncTime = sumSale.lastSync;
                }
            }
            else
            {
                // Both days are queried for the company site and awaited; their results are not
                // used here.
                Task<DaySalesResult> task1 = app.dataProvider.QueryDaySales(companySite.sitetoken, Localize.formatApiDate(date));
                Task<DaySalesResult> task2 = app.dataProvider.QueryDaySales(companySite.sitetoken, Localize.formatApiDate(date.AddDays(-7)));
                await task1.ConfigureAwait(false);
                await task2.ConfigureAwait(false);
            }

            // first and last track the earliest and latest hour that any site returned data for;
            // -1 means none.
            int first = -1;
            int last = -1;

            Sales[] sales = new Sales[24];
            for (int i = 0; i < sales.Length; i++)
            {
                sales[i] = new Sales(i);
            }

            IEnumerable<Site> childSites = await app.dataProvider.GetLicencedSites().ConfigureAwait(false);

            foreach (Site site in childSites)
            {
                // The company entry is skipped so its totals are not added on top of the
                // individual sites.
                if (site.sitetoken == "__company__")
                {
                    continue;
                }

                Sales[] storeSales = await GetSiteSales(site.sitetoken, date, syncTime);
                Sales start = null;
                // Site figures are cumulative, so after a site's last hour its final values are
                // carried forward into later hours through start, keeping the sums cumulative;
                // before its first hour nothing is added.
                for (int i = 0; i < sales.Length; i++)
                {
                    if (storeSales[i] != null)
                    {
                        if (first == -1 || i < first)
                        {
                            first = i;
                        }

                        if (last == -1 || i > last)
                        {
                            last = i;
                        }

                        start = storeSales[i];
                    }

                    if (start != null)
                    {
                        sales[i].Current += start.Current;
                        sales[i].Invoices += start.Invoices;
                        sales[i].Prediction += start.Prediction;
                        sales[i].Previous += start.Previous;
                        sales[i].Trend += start.Trend;
                    }
                }
            }

            // With no data anywhere, first stays -1, the list is empty and the loop does not run.
            List<Sales> prognoses = new List<Sales>(first == -1 ? 0 : last - first + 1);
            for (int i = first; first != -1 && i <= last; i++)
            {
                Sales sale = sales[i];

                // 1000 marks a trend that cannot be computed because the projected total or last
                // week's full-day total is zero.
                double trend = 1000;
                if (sale.Current + sale.Trend != 0 && sales[last].Previous != 0)
                {
                    // Projected day total (sales so far plus remaining trend) against last week's
                    // day total at the last hour; for example (600 + 1200) / 1500 gives 20.
                    trend = ((sale.Current + sale.Trend) / sales[last].Previous - 1) * 100;
                    // Values under 10 percent in magnitude keep one decimal, larger ones none;
                    // values above 999 are capped at 999.
                    trend = Math.Round(trend, Math.Abs(trend) < 10 ? 1 : 0);
                    if (trend > 999)
                    {
                        trend = 999;
                    }
                }
                sale.TrendPercent = trend;

                prognoses.Add(sale);
            }

            Device.BeginInvokeOnMainThread(async () =>
            {
                await app.TopPage.HideOverlay(false);

                // A newer Refresh or a detach changed the date while this ran, so this result is
                // dropped after the overlay is hidden.
                if (this.date != date)
                {
                    return;
                }

                this.prognoses = prognoses;

                dataGrid.ItemsSource = prognoses;
                dataGrid.SortColumnDescriptions.Clear();
                dataGrid.SortComparers.Clear();
                // The hour label column sorts with SalesComparer instead of by its text.
                dataGrid.SortComparers.Add(new Syncfusion.Data.SortComparer
                {
                    PropertyName = "HourAsLabel",
                    Comparer = new SalesComparer(),
                });
                ChartGridViewModel.SetGridDefaultSorting(dataGrid, "HourAsLabel", ListSortDirection.Ascending);

                // The axis range spans only the hours with data, padded so the first and last
                // columns are not clipped.
                if (prognoses.Count > 0)
                { 
                    (chart.PrimaryAxis as NumericalAxis).Minimum = prognoses.First().Hour - 0.2;
                    (chart.PrimaryAxis as NumericalAxis).Maximum = prognoses.Last().Hour + 1.2;

                    chart.IsVisible = true;
                }

                foreach (ChartSeries item in chart.Series)
                {
                    item.ItemsSource = prognoses;
                }
            });
        }

        /// <summary>
        /// Returns 24 slots indexed by hour; only the hours from the first to the last with data on
        /// either day are filled, and all values are running totals.
        /// </summary>
        private async Task<Sales[]> GetSiteSales(string siteid, DateTime date, DateTime syncTime)
        {
            Sales[] sales = new Sales[24];
            SaleRecord[] daySales = await GetSiteHourSales(siteid, date);
            SaleRecord[] lastWeekSales = await GetSiteHourSales(siteid, date.AddDays(-7));

            int start = 0;
            // start is the first hour with data on the date or one week earlier; if there is none
            // it ends at 24 and the loops below do nothing.
            for (; start < 24 && daySales[start] == null && lastWeekSales[start] == null; start++) ;
            int end = 23;
            for (; end >= start && daySales[end] == null && lastWeekSales[end] == null; end--) ;
            for (int i = start; i <= end && start < 24; i++)
            {
                sales[i] = new Sales(i);

                // Running totals are carried from the previous hour before this hour's receipts
                // are added.
                if (i > 0 && sales[i - 1] != null)
                {
                    sales[i].Current = sales[i - 1].Current;
                    sales[i].Previous = sales[i - 1].Previous;
                    sales[i].Invoices = sales[i - 1].Invoices;
                }

                if (lastWeekSales[i] != null)
                {
                    sales[i].Previous += lastWeekSales[i].receipts;
                }

                if (daySales[i] != null)
                {
                    // Receipts at or after the sync hour are left out so they fall into the
                    // projected part instead.
                    if (syncTime == DateTime.MaxValue || i < syncTime.Hour)
                    {
                        sales[i].Current += daySales[i].receipts;
                        sales[i].Invoices += daySales[i].invoices;
                    }
                }
            }

            // -10 means no hour before the sync cut-off has been seen yet.
            double factor = -10;
            double trend = 0.0;
            for (int i = start; i <= end && start < 24; i++)
            {
                if (syncTime == DateTime.MaxValue || i < syncTime.Hour)
                {
                    factor = 10;
                    // The ratio of today's to last week's running totals is used only with at
                    // least 10 invoices and a positive previous total; otherwise, and when capped,
                    // the factor is 10, which the code below applies as 1.
                    if (sales[i].Invoices >= 10 && sales[i].Previous > 0)
                    {
                        factor = sales[i].Current / sales[i].Previous;
                    }
                    if (factor > 10)
                    {
                        factor = 10;
                    }

                    // Remaining trend is last week's sales from this hour to the end, scaled by
                    // the ratio; e.g. 600 against 500 gives 1.2, and (1500 - 500) * 1.2 is 1200.
                    trend = (sales[end].Previous - sales[i].Previous) * (factor != 10 ? factor : 1);

                    sales[i].Trend = trend;
                }
                else
                {
                    // With no earlier sold hour, the trend is last week's full total, unscaled.
                    if (factor == -10)
                    {
                        factor = 10;
                        trend = sales[end].Previous;
                    }

                    sales[i].Trend = trend;

                    // Prediction accumulates last week's sales for this single hour, the
                    // difference of running totals, scaled by the last factor.
                    sales[i].Prediction = (i == start ? 0 : sales[i - 1].Prediction) + (sales[i].Previous - (i == start ? 0 : sales[i - 1].Previous)) * (factor != 10 ? factor : 1);
                }
            }

            return sales;
        }

        private async Task<SaleRecord[]> GetSiteHourSales(string siteid, DateTime date)
        {
            // Each slot holds the record whose start time falls in that hour; a later record for
            // the same hour replaces an earlier one.
            SaleRecord[] sales = new SaleRecord[24];

            DaySalesResult result = await app.dataProvider.QueryDaySales(siteid, Localize.formatApiDate(date));
            // If the query does not succeed, every slot stays null and the site contributes
            // nothing for that day.
            if (result.status == DataResult.Status.Ok)
            {
                foreach (SaleRecord sale in result.sales)
                {
                    sales[sale.startdate.Hour] = sale;
                }
            }

            return sales;
        }

        #region Page Lifecicle

        public void WillShow()
        {

        }

        public void DidShow()
        {
            // The first display loads today; later displays keep the data already shown.
            if (prognoses == null)
            {
                Refresh(app.AppSettings.GastroToday);
            }
        }

        public void WillHide()
        {

        }

        public void DidHide()
        {

        }

        public void DidRemove()
        {

        }

        #endregion
    }
}
