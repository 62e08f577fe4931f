/*
 * Shows product sales for the selected site and day or week as a bar chart and a sortable grid,
 * and opens a product detail page when a grid row is tapped. A change to the selected date range
 * in the app settings, the action bar buttons or a refresh clear the model through UpdateModel and
 * start RefreshData. RefreshData runs a PluSalesHelper query on a background task, and the helper
 * reports back through QueryPluSalesProgress and QueryPluSalesResult, which fill the model again.
 * The fields pluSalesHelper and progressDialogView mark the current query: the result callback
 * clears them, and a newer RefreshData replaces them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Syncfusion.Data;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.SfBusyIndicator.XForms;
using Uniforms.Misc;
using Xamarin.Forms;
using Acr.UserDialogs;
using ManagerAPP.Model;
using ManagerAPP.GlobalizationHandler.Languages;

namespace ManagerAPP
{
	/// <summary>
	/// Acts as the PluSalesListener for its own PluSalesHelper queries, so the helper's progress
	/// and result callbacks arrive on this page.
	/// </summary>
	class ProductsPage : BasePage, PluSalesListener
	{
        private App app;
		protected ChartGridViewModel viewModel;
        /// <summary>
        /// API-format date of the data currently shown, set by UpdateModel and read by the caption
        /// builders and the weekday popup; null or empty is treated as today.
        /// </summary>
        protected string startDate = null;
        private CompanyMenuBarViewModel menuBarViewModel;

        private PluSalesHelper pluSalesHelper = null;
        private ProgressDialogView progressDialogView = null;

        /// <summary>
        /// Starts true so the first DidShow loads data; set again when the date range changes while
        /// the page is not showing.
        /// </summary>
        private bool loadData = true;

        protected ReviewPeriod reviewPeriod = ReviewPeriod.DAY;

        private List<ActionButtonModel> actions = null;
        /// <summary>
        /// These getters map list positions 1 to 4 to the buttons built in InitActionBar; they
        /// return null before InitActionBar and after DidRemove, so callers check for null.
        /// </summary>
        private ActionButtonModel actionBackTimePeriod { get { return (actions == null ? null : actions[1]); } }
        private ActionButtonModel actionForthTimePeriod { get { return (actions == null ? null : actions[2]); } }
        private ActionButtonModel actionSelectTimePeriod { get { return (actions == null ? null : actions[3]); } }
        private ActionButtonModel actionRefresh { get { return (actions == null ? null : actions[4]); } }

        /// <summary>
        /// Base label lengths for chart and grid text, widened in the constructor on screens wider
        /// than 320.
        /// </summary>
        private int chartXLength = 15;
        private int gridXLength = 18;

        /// <summary>
        /// True while a product detail page has been pushed, so further row taps are refused until
        /// the page is shown again from Hidden.
        /// </summary>
        private bool selectionMade = false;

        public ProductsPage() : base("ProductsPage")
		{
            app = (App)Application.Current;
            app.AppSettings.PropertyChanged += OnAppSettingsChanged;
            // For a width of 400: (400 - 320) / 20 = 4 gives a chart length of 19, and 80 / 10 = 8
            // gives a grid length of 26; narrower screens add 0 through Math.Max.
            chartXLength += Math.Max(0, ((int)ScreenUtils.ScreenSize.Width - 320) / 20);
            gridXLength += Math.Max(0, ((int)ScreenUtils.ScreenSize.Width - 320) / 10);
        }

        /// <summary>
        /// Reacts only to SelectedDateRange and marshals to the main thread because the model and
        /// buttons are UI-bound.
        /// </summary>
        private void OnAppSettingsChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "SelectedDateRange")
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    if (actionBackTimePeriod != null) actionBackTimePeriod.IsEnabled = false;
                    // Clears the displayed data at once so stale figures are not shown for the new
                    // range.
                    UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);
                    // When the page is hidden the load is deferred to the next DidShow through
                    // loadData.
                    if (PageState == PageLifecyleState.Showing)
                    {
                        await RefreshData();
                    }
                    else loadData = true;
                });
            }
        }

        public override void WillShow()
        {
            // Coming back from a pushed page, setting BindingContext to null and back forces the
            // tile's bindings to be re-evaluated.
            if (PageState == PageLifecyleState.Hidden)
            {
                if (Tiles.Count() > 0)
                {
                    var obj = Tiles[0].BindingContext;
                    Tiles[0].BindingContext = null;
                    Tiles[0].BindingContext = obj;
                }
                selectionMade = false;
            }
            else if (PageState == PageLifecyleState.Init)
            {
                InitMenuBar();
                InitActionBar();
                ActionBar.IsVisible = true;

                // Device.OnPlatform takes the iOS, Android and Windows Phone values in that order,
                // so the view box is smaller on Android.
                ShowOnTop(new SfBusyIndicator
                {
                    TextColor = AppColor.TINT,
                    Duration = 5,
                    AnimationType = AnimationTypes.Gear,
                    ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64),
                    ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64)
                }, new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional);
                // With null data this creates the tile, columns and captions before any data
                // arrives.
                UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);

            }
            base.WillShow();
        }
        public override void DidShow()
        {
            base.DidShow();
            // Loads only once per request; OnAppSettingsChanged sets loadData again for a hidden
            // page.
            if (loadData)
            {
                loadData = false;
                RefreshData();
            }
        }

        private void InitMenuBar()
        {
            // The previous menu bar model is disposed before it is replaced so it does not stay
            // attached.
            if (menuBarViewModel != null) menuBarViewModel.Dispose();
            menuBarViewModel = new CompanyMenuBarViewModel("????????", app.AppSettings.SelectedSite);
            MenuBar.BindingContext = menuBarViewModel;
        }

        private void InitActionBar()
        {
            // Button order matters: the getters above read positions 1 to 4, and the two
            // time-period buttons start disabled until QueryPluSalesResult enables them.
            actions = new List<ActionButtonModel>
            {
                new ActionButtonModel(0, AppResources.sales,
                    ImageSource.FromFile("action_back.png"), ShowPreviousPage),
                new ActionButtonModel(1, AppResources.week,
                    ImageSource.FromFile("action_back_time_period.png"), ShowPreviousTimePeriod,
                    ImageSource.FromFile("action_back_time_period_disabled.png"), false),
                new ActionButtonModel(2, AppResources.day,
                    ImageSource.FromFile("action_forth_time_period.png"), ShowWeekdayPopup,
                    ImageSource.FromFile("action_forth_time_period_disabled.png"), false),
                new ActionButtonModel(4, Localize.GetString("action_timeperiod", null),
                    ImageSource.FromFile("action_select_time_period.png"), ShowTimePeriodPopupMenu,
                    ImageSource.FromFile("action_select_time_period_disabled.png")),
                new ActionButtonModel(5, Localize.GetString("action_refresh", null),
                    ImageSource.FromFile("action_refresh.png"), Refresh,
                    ImageSource.FromFile("action_refresh_disabled.png"))
            };
            ActionBar.AddActionButtons(actions);
        }

        private void ShowPreviousPage(ActionButtonModel action)
        {
            Navigation.PopModalAsync();
        }

        void ShowPreviousTimePeriod(ActionButtonModel action)
        {
            var currentPeriod = app.AppSettings.SelectedReviewPeriod;
            // Only a daily view can step back to the week; changing the setting triggers
            // OnAppSettingsChanged, which reloads.
            if (currentPeriod == ReviewPeriod.DAY)
            {
                actionBackTimePeriod.IsEnabled = false;
                app.AppSettings.SetSelectedDateRange(app.AppSettings.SelectedStartDate, ReviewPeriod.WEEK);
            }
        }

        /// <summary>
        /// Offers the days from Monday up to Sunday of the week holding startDate, stopping at
        /// GastroToday. For a Wednesday start, with GastroToday on that Wednesday, only Monday to
        /// Wednesday are offered.
        /// </summary>
        async void ShowWeekdayPopup(ActionButtonModel action)
        {
            actionForthTimePeriod.IsEnabled = false;

            var weekdays = new List<string>(7);
            DateTime startDate = Localize.parseApiDate(this.startDate);
            // Walks back to the Monday of the week that holds the current start date.
            while (startDate.DayOfWeek != DayOfWeek.Monday)
            {
                startDate = startDate.AddDays(-1);
            }
            for (var i = 0; i < 7; i++)
            {
                if (startDate.AddDays(i) > app.AppSettings.GastroToday) break;
                weekdays.Add(Localize.GetWeekdayName(startDate.AddDays(i), true));
            }
            var answer = await UserDialogs.Instance.ActionSheetAsync(AppResources.weekday, AppResources.cancel, null, null, weekdays.ToArray());
            if (answer != null && answer != AppResources.cancel)
            {
                // The picked name's index in the list is its offset from Monday.
                var selectedFirst = Localize.formatApiDate(startDate.AddDays(weekdays.IndexOf(answer)));
                app.AppSettings.SetSelectedDateRange(selectedFirst, ReviewPeriod.DAY);
            }
            else
            {
                // On cancel the button is enabled again; after a choice it stays disabled until
                // QueryPluSalesResult sets it for the daily view.
                actionForthTimePeriod.IsEnabled = true;
            }
        }

        private void ShowTimePeriodPopupMenu(ActionButtonModel action)
        {
            // After a choice the button stays disabled until the reload's result enables it;
            // PopupMenu_Closed enables it only on cancel.
            var popupMenu = new ReviewPeriodPopupMenu(2);
            var viewModel = new ReviewPeriodPopupMenuModel();
            viewModel.Closed += PopupMenu_Closed;
            popupMenu.BindingContext = viewModel;
            // Bottom padding equal to the action bar height leaves the action bar uncovered by the
            // popup.
            popupMenu.Padding = new Thickness(0, 0, 0, app.TopPage.ActionBar.Height);
            actionSelectTimePeriod.IsEnabled = false;
            app.TopPage.ShowOverlay(popupMenu, Color.Black, 0.5);
        }

        /// <summary>
        /// Unsubscribes on close so each popup model is handled once.
        /// </summary>
        void PopupMenu_Closed(System.Object sender, System.EventArgs args)
        {
            ((ReviewPeriodPopupMenuModel)sender).Closed -= PopupMenu_Closed;
            actionSelectTimePeriod.IsEnabled = ((ReviewPeriodPopupMenuModel)sender).IsCanceled;
        }

        private async void Refresh(ActionButtonModel action)
        {
            Logger.T("TEST", "Enter Refresh ...");

            // Stays disabled until QueryPluSalesResult enables it again.
            actionRefresh.IsEnabled = false;
            UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);
            // Yields so the cleared model can render before the overlay is shown.
            await Task.Yield();
            ShowOverlay(new SfBusyIndicator
            {
                TextColor = AppColor.TINT,
                Duration = 5,
                AnimationType = AnimationTypes.Gear,
                ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64),
                ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64)
            }, new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional);
            // Not awaited; the overlay and results are handled through the listener callbacks.
            RefreshData();

            Logger.T("TEST", "... leave Refresh");
        }

        public async Task RefreshData()
        {
            Logger.T("TEST", "Enter RefreshData ...");

            // The range is read from the app settings, not from this page's fields, so the query
            // always follows the current selection.
            var startdate = app.AppSettings.SelectedStartDate;
            var reviewPeriod = app.AppSettings.SelectedReviewPeriod;
            var site = app.AppSettings.SelectedSite;

            // Any query still running is cancelled before a new helper takes its place as the
            // current query.
            if (pluSalesHelper != null) pluSalesHelper.cancel();
            pluSalesHelper = new PluSalesHelper(this);
            // The dialog's cancel action cancels whichever helper is current when it is pressed.
            progressDialogView = new ProgressDialogView(() =>
            {
                if (pluSalesHelper != null) pluSalesHelper.cancel();
            });

            ShowOverlay(new SfBusyIndicator
            {
                TextColor = AppColor.TINT,
                Duration = 5,
                AnimationType = AnimationTypes.Gear,
                ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64),
                ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64)
            }, new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional);
            await Task.Yield();
            // Locals hold this call's helper and dialog, so the background task and the check
            // after the delay refer to them even if the fields change.
            var mypdv = progressDialogView;
            var myqsh = pluSalesHelper;
            Task.Run(() =>
            {
                // Runs on the thread pool; progress and result come back through
                // QueryPluSalesProgress and QueryPluSalesResult.
                myqsh.QueryPluSales(site, null, startdate, reviewPeriod);
            });

            // dirty hack: do not show progress process dialog for short operations
            await Task.Delay(1000);
            // If the result has arrived (fields set to null) or a newer RefreshData replaced them,
            // the busy indicator is left as is; otherwise it is swapped for the progress dialog.
            if (pluSalesHelper == myqsh && progressDialogView == mypdv)
            {
                HideOverlay(false);
                ShowOverlay(progressDialogView, Color.Black, 0.5);
            }

            Logger.T("TEST", "... leave RefreshData");
        }

        /// <summary>
        /// Unhooks the grid, settings and menu bar handlers and cancels a pending query so no
        /// callback works on a removed page.
        /// </summary>
        public override void DidRemove()
        {
            if (Tiles.Count() > 0)
            {
                ((ProductsTile)Tiles[0]).DataGrid.SelectionChanged -= DataGrid_SelectionChanged;
                ((ProductsTile)Tiles[0]).DataGrid.SelectionChanging -= DataGrid_SelectionChanging;
                ((ProductsTile)Tiles[0]).DataGrid.SortColumnsChanged -= DataGrid_SortColumnsChanged;
                selectionMade = false;
            }
            base.DidRemove();
            app.AppSettings.PropertyChanged -= OnAppSettingsChanged;
            menuBarViewModel.Dispose();
            actions = null;

            if (pluSalesHelper != null)
            {
                pluSalesHelper.cancel();
                pluSalesHelper = null;
                progressDialogView = null;
            }
        }

        public void QueryPluSalesProgress(int finished, int remaining)
        {
            // Callbacks can still arrive after removal, so they return early.
            if (PageState == PageLifecyleState.Removed) return;
            Logger.D("UI", String.Format("QueryPluSalesProgress: {0} {1}", finished, remaining));
            if (progressDialogView != null)
            {
                // Percent of finished parts: 3 finished and 1 remaining gives 75.
                progressDialogView.SetPercentComplete((int)(100.0 * finished / (finished + remaining)));
            }
        }

        public void QueryPluSalesResult(DataResult.Status status, string siteid, string pluid, string startdate, ReviewPeriod reviewPeriod, List<PluSaleRecord> data)
        {
            if (PageState == PageLifecyleState.Removed) return;

            Logger.T("TEST", "enter QueryPluSalesResult ...");

            if (progressDialogView != null) progressDialogView.SetPercentComplete(100);
            // Clearing both fields marks the query as done, which the one-second check in
            // RefreshData relies on.
            progressDialogView = null;
            pluSalesHelper = null;

            // Back to week is offered only for a daily view and picking a weekday only for a
            // weekly view.
            if (actionBackTimePeriod != null) actionBackTimePeriod.IsEnabled = reviewPeriod == ReviewPeriod.DAY;
            if (actionRefresh != null) actionRefresh.IsEnabled = true;
            if (actionSelectTimePeriod != null) actionSelectTimePeriod.IsEnabled = true;
            if (actionForthTimePeriod != null) actionForthTimePeriod.IsEnabled = (reviewPeriod == ReviewPeriod.WEEK);

            if (status == DataResult.Status.Ok)
            {
                UpdateModel(startdate, reviewPeriod, data);

            }
            else
            {
                // On failure the model is cleared and the mapped error text is shown.
                UpdateModel(startdate, reviewPeriod, null, SecondLevelControlPage.MapDataResultStatus2ErrorText(status));
            }
            HideOverlay(false);

            Logger.T("TEST", "... exit QueryPluSalesResult");
        }

        /// <summary>
        /// Null data clears records and chart and sets errorText; the first call also builds the
        /// tile and columns. Every call resets grid sorting to sales descending, stores the range
        /// and sets captions; with data it builds grid and chart records.
        /// </summary>
        public void UpdateModel(string startdate, ReviewPeriod reviewPeriod, List<PluSaleRecord> data, String errorText = null)
        {
            if (viewModel == null)
            {
                // Created lazily so the first call, with or without data, has a model to bind.
                viewModel = new ChartGridViewModel(-1);
                viewModel.ChartXPath = "Xchart";
            }
            if (data == null)
            {
                viewModel.ChartRecords = null;
                viewModel.Records = null;
                viewModel.IsChartVisible = false;
                viewModel.ErrorText = errorText;
            }

            // The tile is built once; its event handlers are removed again in DidRemove.
            if (Tiles.Count() == 0)
            {
                AddTile(new ProductsTile(), TilePosition.Center);

                ((ProductsTile)Tiles[0]).DataGrid.SelectionChanged += DataGrid_SelectionChanged;
                ((ProductsTile)Tiles[0]).DataGrid.SelectionChanging += DataGrid_SelectionChanging;
                ((ProductsTile)Tiles[0]).DataGrid.SortColumnsChanged += DataGrid_SortColumnsChanged;

                viewModel.IsSecondChartSeriesVisible = false;
                viewModel.GridColumns = CreateColumns();
                for (var i = 0; i < viewModel.GridColumns.Count; i++)
                {
                    ((ProductsTile)Tiles[0]).DataGrid.Columns.Add(viewModel.GridColumns.ElementAt(i));
                }
                viewModel.ErrorText = errorText;
                Tiles[0].BindingContext = viewModel;

                ((ProductsTile)Tiles[0]).DataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.None;
            }

            ((ProductsTile)Tiles[0]).DataGrid.SortColumnDescriptions.Clear();
            ChartGridViewModel.SetGridDefaultSorting(((ProductsTile)Tiles[0]).DataGrid, "First",
                Device.OnPlatform<Syncfusion.Data.ListSortDirection>(Syncfusion.Data.ListSortDirection.Descending, Syncfusion.Data.ListSortDirection.Descending,
                    Syncfusion.Data.ListSortDirection.Descending));

            startDate = startdate;
            this.reviewPeriod = reviewPeriod;
            if (reviewPeriod == ReviewPeriod.DAY)
            {
                viewModel.CaptionFirstLine = AppResources.ProductsPage_headline_title_daily;
            }
            else
            {
                viewModel.CaptionFirstLine = AppResources.ProductsPage_headline_title_weekly;
            }
            viewModel.CaptionSecondLine = getCaptionSecondLine();
            if (data != null)
            {
                var records = new List<ChartGridViewModel.Record>();
                // Sorts by sales descending in place, so 50, 120, 80 become 120, 80, 50.
                data.Sort((r1, r2) => r1.sales == r2.sales ? 0: r1.sales > r2.sales ? -1 : 1);
                viewModel.ErrorText = errorText;
                // An empty result hides the chart but still binds an empty record list.
                viewModel.IsChartVisible = (data.Count > 0);
                for (var i = 0; i < data.Count; i++)
                {
                    records.Add(CreateRecord(data[i]));
                }
                // About one bar per 20 units of chart height less one, never fewer than 8: a
                // height of 300 gives 14, a height of 0 gives 8.
                var recordsOnChart = Math.Max(8, -1 + (int)Math.Round(((ProductsTile)Tiles[0]).Chart.Bounds.Height / 20));
                // Takes the top records and reverses them, so the largest sale comes last in the
                // chart list.
                viewModel.ChartRecords = records.Take(Math.Min(recordsOnChart, records.Count)).Reverse().ToList();
                viewModel.Records = records;
            }
        }

        /// <summary>
        /// Keeps the chart in step with the grid's new first sort column, using the same bar count
        /// as UpdateModel.
        /// </summary>
        private void DataGrid_SortColumnsChanged(object sender, DataGridSortColumnsChangedEventArgs e)
        {
            if (e.AddedItems.Count() > 0 && viewModel != null)
            {
                var recordsOnChart = Math.Max(8, -1 + (int)Math.Round(((ProductsTile)Tiles[0]).Chart.Bounds.Height / 20));
                viewModel.ChartRecords = ChartGridViewModel.SortBarChartRecords(
                    viewModel.Records, e.AddedItems.ElementAt(0).ColumnName,
                    e.AddedItems.ElementAt(0).SortDirection, recordsOnChart);
            }
        }

        private void DataGrid_SelectionChanging(object sender, GridSelectionChangingEventArgs e)
        {
            // Refuses a new selection while a detail page has been opened.
            e.Cancel = selectionMade;
        }

        protected async void DataGrid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            var dataGrid = (SfDataGrid)sender;

            if (e.AddedItems.Count > 0 && !selectionMade)
            {
                // Only records whose Xvalue is a string (the product number) open a detail page.
                var record = (ChartGridViewModel.Record)dataGrid.SelectedItem;
                if (record != null && record.Xvalue is string)
                {
                    // Passes every product's number and full name so the detail page has the whole
                    // list.
                    var chartData = new List<KeyValuePair<string, string>>(viewModel.Records.Count);
                    foreach (var r in viewModel.Records)
                    {
                        chartData.Add(new KeyValuePair<string, string>((string)r.Xvalue, r.ThirdAsString));
                    }

                    // Set before the push so taps made during navigation are refused.
                    selectionMade = true;
                    await Navigation.PushModalAsync(new ProductPage((string)record.Xvalue, record.ThirdAsString, chartData));
                }
            }
            // Clears the selection so the same row can be tapped again later.
            dataGrid.SelectedIndex = -1;
        }

        private Columns CreateColumns()
        {
            var columns = new Columns();
            columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.product, "Xtext", null, TextAlignment.Start, 4, false, false));
            columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.sales, "First", null, TextAlignment.End, 0, true, false));
            columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.quantity, "Second", "F0", TextAlignment.Center, 0, false, false));
            // The product column takes the remaining width; the sales and quantity columns have
            // fixed widths.
            columns[0].ColumnSizer = ColumnSizer.Star;
            columns[1].Width = 100;
            columns[2].Width = 80;
            return columns;
        }

        private ChartGridViewModel.Record CreateRecord(PluSaleRecord data)
        {
            // Xvalue is the product number; grid and chart texts are the name truncated to each
            // length, and ThirdAsString keeps the full name.
            return new ChartGridViewModel.Record(data.pluno, TruncateMiddle(data.pluname, gridXLength),
                       TruncateMiddle(data.pluname, chartXLength)) { First = data.sales, Second = data.quantity, ThirdAsString = data.pluname };
        }

        /// <summary>
        /// Keeps the start and end of a long name. With maxLength 18 and a 25-character name it
        /// keeps 8 leading and 7 trailing characters around "...", 18 in all.
        /// </summary>
        String TruncateMiddle(string name, int maxLength)
        {
            if (name.Length <= maxLength) return name;
            return String.Format("{0}...{1}", name.Substring(0, (maxLength - 2) / 2),
                name.Substring(name.Length - (maxLength - 3) / 2));
        }

        protected virtual string getCaptionSecondLine()
        {
            // Chosen by the period stored in UpdateModel, which runs before this in that method.
            if (reviewPeriod == ReviewPeriod.DAY) return getDayCaptionSecondLine();
            return getWeekCaptionSecondLine();
        }

        protected virtual string getDayCaptionSecondLine()
        {
            // An empty date or today's date in API format reads as today, and the day before reads
            // as yesterday.
            if (String.IsNullOrEmpty(startDate) || startDate == Localize.formatApiDate(app.AppSettings.GastroNow)) 
                return AppResources.ProductsPage_headline_today;
            if (startDate == Localize.formatApiDate(app.AppSettings.GastroNow.AddDays(-1)))
                return AppResources.ProductsPage_headline_yesterday;
            var date = Localize.parseApiDate(startDate);
            // Dates in GastroNow's year and older ones differ only in the first formatDate
            // argument.
            if (date.Year == app.AppSettings.GastroNow.Year)
                return String.Format(AppResources.ProductsPage_headline_day, Localize.formatDate(date, 0, 2, false));
            return String.Format(AppResources.ProductsPage_headline_day, Localize.formatDate(date, 2, 2, false));
        }

        protected virtual string getWeekCaptionSecondLine()
        {
            DateTime firstDate;
            if (String.IsNullOrEmpty(startDate))
                firstDate = app.AppSettings.GastroToday;
            else
                firstDate = Localize.parseApiDate(startDate);
            // Aligns to the Monday of the shown week.
            while (firstDate.DayOfWeek != DayOfWeek.Monday) {
                firstDate = firstDate.AddDays(-1);
            }
            // Days from that Monday to GastroToday: a Monday 3 days back is the current week, 10
            // days back is last week, and 14 or more shows the week number and its
            // Monday-to-Sunday dates.
            var restDays = app.AppSettings.GastroToday.Subtract(firstDate).TotalDays;
            if (restDays < 7)
                return AppResources.ProductsPage_headline_currweek;
            if (restDays < 14)
                return AppResources.ProductsPage_headline_lastweek;
            return String.Format(AppResources.ProductsPage_headline_week, Localize.GetWeek(firstDate), Localize.formatDate(firstDate, 1, 0, false), Localize.formatDate(firstDate.AddDays(6), 1, 0, false));
        }
    }

}
