/*
 * Shows one operator's sales and invoice counts as a chart and grid, for either a day or a week,
 * and lets the user switch operator, period and date. Loading starts from DidShow, the Refresh
 * button, an operator change or a SelectedDateRange change in the app settings. Each of these goes
 * through UpdateModel to reset the view and then RefreshData, which runs a ClerkSalesHelper query
 * on a worker thread. The helper reports back through QueryClerkSalesProgress and
 * QueryClerkSalesResult. The result fills the model, re-enables the action buttons and reloads the
 * list of other operators for the selection popup. The fields startDate and reviewPeriod hold what
 * is on screen and decide when the grid must be rebuilt.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Syncfusion.SfBusyIndicator.XForms;
using Syncfusion.SfDataGrid.XForms;
using System.Linq;
using Syncfusion.Data;
using Acr.UserDialogs;
using System.Threading.Tasks;
using ManagerAPP.Model;
using ManagerAPP.Helper;
using ManagerAPP.GlobalizationHandler.Languages;

namespace ManagerAPP
{
    /// <summary>
    /// Receives the query callbacks as the ClerkSalesListener passed to each new ClerkSalesHelper.
    /// </summary>
    class OperatorPage: BasePage, ClerkSalesListener
    {
        private App app;

        /// <summary>
        /// Created on the first UpdateModel call and reused after that; it is bound to the single
        /// chart/grid tile.
        /// </summary>
        protected ChartGridViewModel viewModel;

        /// <summary>
        /// Date and period the tile was last built for. UpdateModel compares against them to decide
        /// whether to recreate the columns and sorting.
        /// </summary>
        protected string startDate;
        protected ReviewPeriod reviewPeriod = ReviewPeriod.DAY;

        private CompanyMenuBarViewModel menuBarViewModel;

        private ClerkSalesHelper clerkSalesHelper;
        private ProgressDialogView progressDialogView;

        /// <summary>
        /// The accessors below read fixed list positions set up in InitActionBar, not the buttons'
        /// numeric ids. After DidRemove sets the list to null they return null, which is why
        /// callers check them.
        /// </summary>
        private List<ActionButtonModel> actions;
        private ActionButtonModel actionBackTimePeriod { get { return actions != null ? actions[1] : null; } }
        private ActionButtonModel actionSelectOperator{ get { return actions != null ? actions[2] : null; } }
        private ActionButtonModel actionSelectTimePeriod { get { return actions != null ? actions[3] : null; } }
        private ActionButtonModel actionRefresh { get { return actions != null ? actions[4] : null; } }

        /// <summary>
        /// Operator currently shown; changed by the operator popup.
        /// </summary>
        private string clerkid;
        /// <summary>
        /// Other operators for the selection popup, filled by LoadOperatorsList without the current
        /// one.
        /// </summary>
        private List<string> clerks;
        /// <summary>
        /// Makes DidShow load data only on the first show.
        /// </summary>
        private bool loadData = true;

        //----------------------------------------------------------------------------------------
        public OperatorPage(string clerk)
            : base("OperatorPage")
        {
            app = (App)(Xamarin.Forms.Application.Current);
            // Unsubscribed again in DidRemove.
            app.AppSettings.PropertyChanged += OnAppSettingsChanged;

            clerkid = clerk;
            clerks = new List<string>();
        }

        //----------------------------------------------------------------------------------------
        private void OnAppSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            // Only a date range change triggers a reload; other settings properties are ignored.
            if(args.PropertyName == "SelectedDateRange")
            {
                // Marshals the button and model updates onto the UI thread. The back button stays
                // disabled until QueryClerkSalesResult sets it for the new period.
                Device.BeginInvokeOnMainThread(async () => {
                    if(actionBackTimePeriod != null)
                        actionBackTimePeriod.IsEnabled = false;
                    UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);
                    await RefreshData();
                });
            }
        }

        //----------------------------------------------------------------------------------------
        override public void WillShow()
        {
            // Bars, busy indicator and tile are built only once, while the page is still
            // initializing.
            if (PageState == PageLifecyleState.Init)
            {
                InitMenuBar();
                InitActionBar();
                ActionBar.IsVisible = true;
                ShowOnTop(new SfBusyIndicator()
                {
                    TextColor = AppColor.TINT,
                    Duration = 5,
                    AnimationType = AnimationTypes.Gear,
                    ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64),
                    ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64),
                }, new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional);
                // Sets up the tile and captions before any data arrives, so the grid shows empty
                // with headings.
                UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);
            }

            base.WillShow();
        }
        override public void DidShow()
        {
            base.DidShow();

            if (loadData)
            {
                loadData = false;
                // Not awaited; the load continues while the page finishes showing.
                RefreshData();
            }
        }


        //----------------------------------------------------------------------------------------
        private void InitMenuBar()
        {
            // Releases any earlier model before replacing it.
            if (menuBarViewModel != null)
                menuBarViewModel.Dispose();
            menuBarViewModel = new CompanyMenuBarViewModel("????????", app.AppSettings.SelectedSite);
            MenuBar.BindingContext = menuBarViewModel;
        }

        //----------------------------------------------------------------------------------------
        private void InitActionBar()
        {
           
            // Order matters: positions 1 to 4 are what actionBackTimePeriod, actionSelectOperator,
            // actionSelectTimePeriod and actionRefresh return. The back-period and operator
            // buttons start disabled and are enabled by query results.
            actions = new List<ActionButtonModel>
            {
                new ActionButtonModel(0, AppResources.operators, ImageSource.FromFile("action_back.png"), ShowPreviousPage),
                new ActionButtonModel(1, AppResources.week, ImageSource.FromFile("action_back_time_period.png"), ShowPreviousTimePeriod, ImageSource.FromFile("action_back_time_period_disabled.png"), false),
                new ActionButtonModel(2, AppResources.tag_operator, ImageSource.FromFile("action_select_operator.png"), ShowSelectOperatorPopup, ImageSource.FromFile("action_select_operator_disabled.png"), false),
                new ActionButtonModel(4, Localize.GetString("action_timeperiod"), ImageSource.FromFile("action_select_time_period.png"), ShowTimePeriodPopupMenu, ImageSource.FromFile("action_select_time_period_disabled.png")),
                new ActionButtonModel(5, Localize.GetString("action_refresh"), ImageSource.FromFile("action_refresh.png"), Refresh, ImageSource.FromFile("action_refresh_disabled.png")),
            };
            ActionBar.AddActionButtons(actions);
        }

        //----------------------------------------------------------------------------------------
        private void ShowPreviousPage(ActionButtonModel action)
        {
            Navigation.PopModalAsync();
        }

        private void ShowPreviousTimePeriod(ActionButtonModel action)
        {
            // Acts only while a day is shown. It steps to the next-higher ReviewPeriod value, the
            // reverse of the "reviewPeriod - 1" step in DataGrid_SelectionChanged. The resulting
            // settings change reloads through OnAppSettingsChanged.
            var period = app.AppSettings.SelectedReviewPeriod;
            if (period == ReviewPeriod.DAY)
            {
                actionBackTimePeriod.IsEnabled = false;
                app.AppSettings.SetSelectedDateRange(app.AppSettings.SelectedStartDate, period + 1);
            }
        }

        //----------------------------------------------------------------------------------------
        private async void ShowSelectOperatorPopup(ActionButtonModel action)
        {
            // Disabled while the sheet is open so it cannot be opened twice; re-enabled on cancel
            // or later by LoadOperatorsList.
            actionSelectOperator.IsEnabled = false;
            // Offers every known operator except the current one.
            string response = await UserDialogs.Instance.ActionSheetAsync(AppResources.tag_operator, AppResources.cancel, null, cancelToken:null,buttons:clerks.Except(new string[] {clerkid}).ToArray());
            if (response != null && response != AppResources.cancel)
            {
                clerkid = response;
                // Runs before the reload so the captions already show the newly chosen operator.
                UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);
                // Gives the UI loop a turn before the busy indicator is added.
                await Task.Yield();
                ShowOverlay(new SfBusyIndicator()
                {
                    TextColor = AppColor.TINT,
                    Duration = 5,
                    AnimationType = AnimationTypes.Gear,
                    ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64),
                    ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64),
                }, new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional);
                RefreshData();
            }
            else
            {
                actionSelectOperator.IsEnabled = true;
            }
        }

        private void ShowTimePeriodPopupMenu(ActionButtonModel action)
        {
            // The popup model's Closed event decides when the time-period button comes back.
            var popupMenu = new ReviewPeriodPopupMenu(2);
            var popupModel = new ReviewPeriodPopupMenuModel();
            popupModel.Closed += PopupMenu_Closed;
            popupMenu.BindingContext = popupModel;
            // Bottom padding equal to the action bar's height keeps the popup above the action
            // bar.
            popupMenu.Padding = new Thickness(0, 0, 0, app.TopPage.ActionBar.Height);
            actionSelectTimePeriod.IsEnabled = false;
            app.TopPage.ShowOverlay(popupMenu, Color.Black, 0.5);
        }
        private void PopupMenu_Closed(object sender, EventArgs args)
        {
            ((ReviewPeriodPopupMenuModel)sender).Closed -= PopupMenu_Closed;
            // Re-enabled only on cancel. After a real choice the button stays disabled until
            // QueryClerkSalesResult enables it again.
            actionSelectTimePeriod.IsEnabled = ((ReviewPeriodPopupMenuModel)sender).IsCanceled;
        }


        private async void Refresh(ActionButtonModel action)
        {
            Logger.T("TEST", "Enter Refresh ...");
            // Stays disabled until QueryClerkSalesResult re-enables it.
            actionRefresh.IsEnabled = false;
            UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);
            await Task.Yield();
            ShowOverlay(new SfBusyIndicator()
            {
                TextColor = AppColor.TINT,
                Duration = 5,
                AnimationType = AnimationTypes.Gear,
                ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64),
                ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64),
            }, new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional);
            // Not awaited, so "leave Refresh" is logged while the query may still be running.
            RefreshData();
            Logger.T("TEST", "... leave Refresh");
        }


        public async Task RefreshData()
        {
            Logger.T("TEST", "Enter RefreshData ...");
            string startdate = app.AppSettings.SelectedStartDate;
            var reviewPeriod = app.AppSettings.SelectedReviewPeriod;
            string site = app.AppSettings.SelectedSite;

            // A running query is cancelled so only the newest helper's results are expected.
            if (clerkSalesHelper != null)
                clerkSalesHelper.cancel();
            clerkSalesHelper = new ClerkSalesHelper(this);

            if (actionSelectOperator != null)
                actionSelectOperator.IsEnabled = false;
            // The dialog's callback cancels whichever helper the field holds when it fires.
            progressDialogView = new ProgressDialogView(() => {
                if(clerkSalesHelper != null)
                    clerkSalesHelper.cancel();
            });
            ShowOverlay(new SfBusyIndicator()
            {
                TextColor = AppColor.TINT,
                Duration = 5,
                AnimationType = AnimationTypes.Gear,
                ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64),
                ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64),
            }, new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional);
            // Lets the busy indicator render before the query starts.
            await Task.Yield();

            // Local copies keep the background query on this run's helper. Later they are compared
            // with the fields to tell whether this run is still current.
            var mypdv = progressDialogView;
            var myqsh = clerkSalesHelper;
            // Fire-and-forget: results arrive through the ClerkSalesListener callbacks, not
            // through this task.
            _ = Task.Run(() => { myqsh.QueryClerksSale(site, clerkid, startdate, reviewPeriod); });
            await Task.Delay(1000);
            // After one second, if no result has cleared the fields and no newer RefreshData has
            // replaced them, the busy indicator is swapped for the progress dialog. A query that
            // finishes within a second therefore never shows the dialog.
            if (clerkSalesHelper == myqsh && progressDialogView == mypdv) {
                HideOverlay(false);
                ShowOverlay(progressDialogView, Color.Black, 0.5);
            }
            Logger.T("TEST", "... leave RefreshData");
        }


        //----------------------------------------------------------------------------------------
        public override void DidRemove()
        {
            // Detaches the grid handlers added in UpdateModel when the tile was created.
            if (Tiles.Count() > 0)
            {
                (Tiles[0] as ColumnChartGridTile).DataGrid.SelectionChanged -= DataGrid_SelectionChanged;
                (Tiles[0] as ColumnChartGridTile).DataGrid.SelectionChanging -= DataGrid_SelectionChanging;
            }
            base.DidRemove();
            app.AppSettings.PropertyChanged -= OnAppSettingsChanged;
            menuBarViewModel.Dispose();
            // Makes the action accessors return null for any late callback.
            actions = null;
            if(clerkSalesHelper != null)
            {
                // Stops the running query; its callbacks also return early once the page state is
                // Removed.
                clerkSalesHelper.cancel();
                clerkSalesHelper = null;
                progressDialogView = null;
            }
        }


        public void QueryClerkSalesProgress(int finished, int remaining)
        {
            // Callbacks can still arrive after removal; they are dropped.
            if (PageState == PageLifecyleState.Removed)
                return;

            Logger.D("UI", $"QueryClerkSalesProgress: {finished} {remaining}");
            if (progressDialogView != null)
                progressDialogView.SetPercentComplete((int)(100d * finished / (finished + remaining)));
        }

        public void QueryClerkSalesResult(DataResult.Status status, string siteid, string clerkid, string startdate, ReviewPeriod reviewPeriod, List<ClerkSaleRecord> data)
        {
            if (PageState == PageLifecyleState.Removed)
                return;

            Logger.T("TEST", "enter QueryClerkSalesResult ...");
            if (progressDialogView != null)
                progressDialogView.SetPercentComplete(100);
            // Clearing both fields marks the query as finished, which also stops RefreshData's
            // delayed switch to the progress dialog.
            progressDialogView = null;
            clerkSalesHelper = null;

            if (actionBackTimePeriod != null)
                actionBackTimePeriod.IsEnabled = reviewPeriod == ReviewPeriod.DAY;
            if (actionRefresh != null)
                actionRefresh.IsEnabled = true;
            if (actionSelectTimePeriod != null)
                actionSelectTimePeriod.IsEnabled = true;

            // On success the returned date is shown. On failure the current startDate is kept and
            // only an error text is set.
            if (status == DataResult.Status.Ok)
                UpdateModel(startdate, reviewPeriod, data);
            else
                UpdateModel(this.startDate, reviewPeriod, null, errorText:SecondLevelControlPage.MapDataResultStatus2ErrorText(status));
            HideOverlay(false);
            // Passes the startDate field, which UpdateModel has just set on success. Not awaited.
            LoadOperatorsList(siteid, clerkid, startDate, reviewPeriod);
            Logger.T("TEST", "... exit QueryClerkSalesResult");
        }
        //----------------------------------------------------------------------------------------
        public void UpdateModel(string startdate, ReviewPeriod reviewPeriod, List<ClerkSaleRecord> data, string errorText=null)
        {
            // Created lazily with -1, on the first call from any path.
            if (viewModel == null)
            {
                viewModel = new ChartGridViewModel(-1);
            }

            // Without data the chart is hidden and records cleared; errorText (null unless given)
            // is shown in their place.
            if (data == null)
            {
                viewModel.Records = null;
                viewModel.IsChartVisible = false;
                viewModel.ErrorText = errorText;
            }
            viewModel.IsSecondChartSeriesVisible = false;

            // The tile is rebuilt only when the date or period differs from what is shown.
            // Operator changes and refreshes of the same range keep the columns and sorting.
            if (this.startDate != startdate || this.reviewPeriod != reviewPeriod)
            {
                // The tile and its selection handlers are added once; later rebuilds reuse it.
                if (Tiles.Count() == 0)
                {
                    AddTile(new ColumnChartGridTile(), TilePosition.Center);
                    (Tiles[0] as ColumnChartGridTile).DataGrid.SelectionChanged += DataGrid_SelectionChanged;
                    (Tiles[0] as ColumnChartGridTile).DataGrid.SelectionChanging += DataGrid_SelectionChanging;
                }
                // Unbinds the tile while columns, sorting and comparers are replaced.
                Tiles[0].BindingContext = null;

                (Tiles[0] as ColumnChartGridTile).DataGrid.Columns.Clear();
                (Tiles[0] as ColumnChartGridTile).DataGrid.SortColumnDescriptions.Clear();
                (Tiles[0] as ColumnChartGridTile).DataGrid.SortComparers.Clear();

                // Stored before CreateColumns, which reads the reviewPeriod field.
                this.startDate = startdate;
                this.reviewPeriod = reviewPeriod;

                viewModel.GridColumns = CreateColumns();
                for (int i = 0; i < viewModel.GridColumns.Count; i++)
                {
                    (Tiles[0] as ColumnChartGridTile).DataGrid.Columns.Add(viewModel.GridColumns.ElementAt(i));
                }

                // Sorts ascending on the first column with a DateTimeComparer registered for that
                // column.
                string sortcol = viewModel.GridColumns.ElementAt(0).MappingName;
                (Tiles[0] as ColumnChartGridTile).DataGrid.SortComparers.Add(new SortComparer() { PropertyName = sortcol, Comparer = new DateTimeComparer() });
                ChartGridViewModel.SetGridDefaultSorting((Tiles[0] as ColumnChartGridTile).DataGrid, sortcol, ListSortDirection.Ascending);

                viewModel.IsChartAnimation = true;
                viewModel.ErrorText = errorText;
                Tiles[0].BindingContext = viewModel;
                // Rows are selectable only for periods larger than a day; selecting a row opens
                // that day through DataGrid_SelectionChanged.
                if (reviewPeriod != ReviewPeriod.DAY)
                    (Tiles[0] as ColumnChartGridTile).DataGrid.SelectionMode = SelectionMode.SingleDeselect;
                else
                    (Tiles[0] as ColumnChartGridTile).DataGrid.SelectionMode = SelectionMode.None;
            }


            // Captions are refreshed on every call, so a new operator or date shows even when the
            // tile is not rebuilt.
            if (reviewPeriod == ReviewPeriod.DAY)
                viewModel.CaptionFirstLine = string.Format(AppResources.OperatorPage_headline_title_daily, clerkid);
            else
                viewModel.CaptionFirstLine = string.Format(AppResources.OperatorPage_headline_title_weekly, clerkid);
            viewModel.CaptionSecondLine = getCaptionSecondLine();

            if (data != null)
            {
                // Each ClerkSaleRecord becomes one chart/grid record, in the order received.
                var chartData = new List<ChartGridViewModel.Record>();
                for(int i=0; i<data.Count; i++)
                    chartData.Add(CreateRecord(data[i]));
                viewModel.IsChartAnimation = true;
                viewModel.IsChartVisible = true;
                viewModel.Records = chartData;
                viewModel.ErrorText = errorText;
            }
        }


        //----------------------------------------------------------------------------------------
        private async Task LoadOperatorsList(string site, string clerk, string date, ReviewPeriod period)
        {
            // Skipped unless the page is currently showing.
            if (PageState != PageLifecyleState.Showing)
                return;

            var start = Localize.parseApiDate(date);
            var startDate = start;
            var endDate = start;

            // For a week the range is widened to Monday through Sunday. A Wednesday date steps
            // back two days to Monday, and the end is Monday plus 6.
            if (period == ReviewPeriod.WEEK)
            {
                for (; start.DayOfWeek != DayOfWeek.Monday; start = start.AddDays(-1)) { }
                startDate = start;
                endDate = start.AddDays(6);
            }

            // Emptied before the fetch so the popup offers nothing stale while loading.
            clerks.Clear();

            // The fetch runs on a worker thread.
            var list = await Task.Run(() => app.dataProvider.GetClerks(site, startDate, endDate));

            // The list is used only if nothing changed during the fetch: same site, operator, date
            // and period, and the page still showing. Otherwise it is discarded and clerks stay
            // empty.
            if (PageState == PageLifecyleState.Showing && (site == app.AppSettings.SelectedSite) && (clerkid == clerk)
                    && (this.startDate == date) && (reviewPeriod == period) && (list.Count() > 0))
            {
                this.clerks = list.Except(new string[] { clerk }).ToList();
                // Numeric order: "9" sorts before "10" because 9 − 10 is negative. Any non-numeric
                // pair compares equal.
                clerks.Sort(delegate (string s1, string s2) {
                    try
                    {
                        return Int32.Parse(s1) - Int32.Parse(s2);
                    }
                    catch (Exception)
                    {
                        return 0;
                    }
                });
                // The operator button is enabled only when there is another operator to switch to.
                actionSelectOperator.IsEnabled = clerks.Count > 0;
            }
        }

        //----------------------------------------------------------------------------------------
        protected void DataGrid_SelectionChanging(object sender, GridSelectionChangingEventArgs e)
        {
            // Deselection adds no item and is always allowed.
            if (e.AddedItems.Count == 0)
                return;
            var item = (ChartGridViewModel.Record)e.AddedItems[0];
            if ((item.Xvalue is DateTime))
                e.Cancel = reviewPeriod <= ReviewPeriod.DAY || ((DateTime)item.Xvalue).CompareTo(app.AppSettings.GastroToday) > 0;
        }
        //----------------------------------------------------------------------------------------
        protected void DataGrid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            var grid = (SfDataGrid)sender;
            if (e.AddedItems.Count > 0)
            {
                var item = (ChartGridViewModel.Record)grid.SelectedItem;
                if ((item.Xvalue is DateTime))
                {
                    ((App)(Xamarin.Forms.Application.Current)).AppSettings.SetSelectedDateRange(Localize.formatApiDate((DateTime)item.Xvalue), reviewPeriod - 1);
                }
            }
        }


        //----------------------------------------------------------------------------------------
        private Columns CreateColumns()
        {
            var columns = new Columns();
            // The first column binds Xtext, headed by time of day for a day and by weekday for a
            // week. Any other period gets no such column, and UpdateModel's sort would then use
            // the sales column.
            if (reviewPeriod == ReviewPeriod.DAY)
                columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.timeOfDay, "Xtext", null, Xamarin.Forms.TextAlignment.Center));
            else if (reviewPeriod == ReviewPeriod.WEEK)
                columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.day, "Xtext", null, Xamarin.Forms.TextAlignment.Start, 4));
            columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.sales, "First", null, Xamarin.Forms.TextAlignment.End, 0, true));
            // Invoice counts are formatted with "F0", no decimal places.
            columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.invoices, "Second", "F0", Xamarin.Forms.TextAlignment.Center));
            return columns;
        }


        //----------------------------------------------------------------------------------------
        private ChartGridViewModel.Record CreateRecord(ClerkSaleRecord data)
        {
            // Xvalue keeps the raw start date, which the DateTimeComparer sort and the row
            // selection handlers rely on.
            var record = new ChartGridViewModel.Record(data.startdate, Localize.GetWeekdayName(data.startdate, true), null);
            if (reviewPeriod == ReviewPeriod.DAY)
            {
                // Hour label shifted by GastroDayBreak hours: a start time of 02:xx with a break
                // of 4 becomes "06:00".
                record.Xchart = record.Xtext = data.startdate.AddHours(app.AppSettings.GastroDayBreak).ToString("HH:00");
            }
            else
            {
                // For weeks the chart axis shows the short weekday name followed by a period.
                record.Xchart = Localize.GetWeekdayName(data.startdate, false) + ".";
            }
            // The sales column ("First") shows receipts and the invoices column ("Second") shows
            // invoices.
            record.First = data.receipts;
            record.Second = data.invoices;

            return record;
        }

        //----------------------------------------------------------------------------------------
        protected virtual string getCaptionSecondLine()
        {
            // Virtual so subclasses can change the second caption line; it picks by the stored
            // reviewPeriod.
            if (reviewPeriod == ReviewPeriod.DAY)
                return getDayCaptionSecondLine();
            else
                return getWeekCaptionSecondLine();
        }

        //----------------------------------------------------------------------------------------
        protected virtual string getDayCaptionSecondLine()
        {
            // An empty start date counts as today. Dates are compared as formatted API strings
            // against GastroNow and the day before.
            if (string.IsNullOrEmpty(startDate) || startDate == Localize.formatApiDate(app.AppSettings.GastroNow))
                return AppResources.SalesPeriodPage_headline_today;
            else if (startDate == Localize.formatApiDate(app.AppSettings.GastroNow.AddDays(-1.0)))
                return AppResources.SalesPeriodPage_headline_yesterday;
            else
            {
                var period = Localize.parseApiDate(startDate);
                // The date is formatted with different arguments when it falls outside GastroNow's
                // year.
                if (period.Year == app.AppSettings.GastroNow.Year)
                    return string.Format(AppResources.SalesPeriodPage_headline_day, Localize.formatDate(period, 0, 2, false));
                else
                    return string.Format(AppResources.SalesPeriodPage_headline_day, Localize.formatDate(period, 2, 2, false));
            }
        }

        //----------------------------------------------------------------------------------------
        protected virtual string getWeekCaptionSecondLine()
        {
            DateTime monday;
            // Without a start date the current gastro day is used.
            if (string.IsNullOrEmpty(startDate))
                monday = app.AppSettings.GastroToday;
            else
                monday = Localize.parseApiDate(startDate);

            // Walks back to the Monday of that week.
            for (; monday.DayOfWeek != DayOfWeek.Monday; monday = monday.AddDays(-1.0)) { }

            // Whole and partial days from that Monday to GastroToday: under 7 means the current
            // week, under 14 the previous one. For example, a Monday 10 days back gives the
            // previous week. Older weeks show the week number with the Monday and Sunday dates.
            double diff = app.AppSettings.GastroToday.Subtract(monday).TotalDays;
            if (diff < 7)
                return AppResources.SalesPeriodPage_headline_currWeek;
            else if (diff < 14)
                return AppResources.SalesPeriodPage_headline_prevWeek;
            else
                return string.Format(AppResources.OperatorsPage_headline_week, Localize.GetWeek(monday), Localize.formatDate(monday, 1, 0, false), Localize.formatDate(monday.AddDays(6), 1, 0, false));
        }
    }
}
