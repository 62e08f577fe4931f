/*
 * Shows one product's sales across all licensed sites of the company for a day or a week, as a bar
 * chart plus a sortable grid with one row per site. WillShow resets the selected site to the
 * company view and, on first show, builds the menu bar, action bar and an empty model; DidShow
 * then starts RefreshData. RefreshData loads the site names once and runs a PluSalesHelper query
 * in the background. The helper reports back through QueryPluSalesProgress and
 * QueryPluSalesResult, which re-enable the action buttons and fill the shared viewModel through
 * UpdateModel. Date-range changes in AppSettings reload the data, and tapping a grid row opens
 * ProductPage for that site.
 */
using Xamarin.Forms;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Acr.UserDialogs;
using ManagerAPP;
using ManagerAPP.Model;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;
using ManagerAPP.GlobalizationHandler.Languages;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.Data;
using Syncfusion.SfBusyIndicator.XForms;
using Uniforms.Misc;


namespace ManagerAPP
{
	class CompanyProductPage : BasePage, PluSalesListener
	{
        /// <summary>
        /// These accessors index into the list built by InitActionBar, where each button's id
        /// equals its position. They return null before the list exists and after DidRemove clears
        /// it, so late callbacks must null-check them.
        /// </summary>
        private ActionButtonModel actionBackTimePeriod { get { return actions == null ? null : actions[1]; } }
        private ActionButtonModel actionForthTimePeriod { get { return actions == null ? null : actions[2]; } }
        private ActionButtonModel actionSelectProduct { get { return actions == null ? null : actions[3]; } }
        private ActionButtonModel actionSelectTimePeriod { get { return actions == null ? null : actions[4]; } }
        private ActionButtonModel actionRefresh { get { return actions == null ? null : actions[5]; } }

		private App app;
		protected ChartGridViewModel viewModel;
		/// <summary>
		/// Both hold the period and start date last passed to UpdateModel. The caption methods and
		/// the weekday popup read these fields rather than AppSettings.
		/// </summary>
		protected ReviewPeriod reviewPeriod = ReviewPeriod.DAY;
        protected string startDate;
        private CompanyMenuBarViewModel menuBarViewModel;
        private PluSalesHelper pluSalesHelper;
        private ProgressDialogView progressDialogView;
        /// <summary>
        /// When true, the next DidShow calls RefreshData. It is set again when the date range
        /// changes while the page is not showing.
        /// </summary>
        private bool loadData = true;
        /// <summary>
        /// Maximum characters of a site name in chart labels and in grid cells; both are widened in
        /// the constructor.
        /// </summary>
        private int chartXLength = 15;
        private int gridXLength = 18;

        private List<ActionButtonModel> actions = null;
        /// <summary>
        /// Set once a row tap starts navigation, so further selections are cancelled until WillShow
        /// runs from the Hidden state.
        /// </summary>
        private bool selectionMade = false;
        private string pluno;
        private string pluname;
        /// <summary>
        /// Pairs of product number and name offered by the product popup; LoadProductsList sorts
        /// this list in place, and the same list object is handed on to ProductPage.
        /// </summary>
        private List<KeyValuePair<string, string>> plus;
        /// <summary>
        /// Maps sitetoken to site name; it is filled once by RefreshData and read by CreateRecord.
        /// </summary>
        private Dictionary <string, string> sites;

        /// <summary>
        /// Subscribes to AppSettings changes; DidRemove detaches the handler again.
        /// </summary>
        public CompanyProductPage(string pluno, string pluname, List<KeyValuePair<string, string>> plus) : base("CompanyProductPage")
        {
            app = (App)App.Current;
            app.AppSettings.PropertyChanged += OnAppSettingsChanged;
            this.pluno = pluno;
            this.pluname = pluname;
            this.plus = plus;
            // The width is cast to int before the integer division. For example, width 400 gives
            // (400-320)/20 = 4, so chartXLength becomes 19, and (400-320)/10 = 8, so gridXLength
            // becomes 26. Widths below 320 keep the defaults because Math.Max clamps the excess at
            // 0.
            chartXLength += Math.Max(0, (int)ScreenUtils.ScreenSize.Width - 320) / 20; // add one position per 20 width increase above 320 device independend units
            gridXLength += Math.Max(0, (int)ScreenUtils.ScreenSize.Width - 320) / 10; // add two positions per 20 width increase above 320 device independend units
        }

        /// <summary>
        /// Only the SelectedDateRange property triggers work. It is marshalled to the main thread
        /// because UpdateModel touches views. Passing null data with a null error clears the chart,
        /// grid and error label. If the page is not showing, loading is deferred to the next
        /// DidShow.
        /// </summary>
        private void OnAppSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "SelectedDateRange")
            {
                // Update chart,list,title,no-Data-Label after settings changed
                Device.BeginInvokeOnMainThread(async () =>
                {
                    // Update ActionBar
                    if (actionBackTimePeriod != null) actionBackTimePeriod.IsEnabled = false;

                    // Clear Data while loading
                    UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null, null);

                    // load Data
                    if (PageState == PageLifecyleState.Showing) await RefreshData();
                    else loadData = true;
                });
            }
        }

        /// <summary>
        /// Always switches back to the company-wide site, because DataGrid_SelectionChanged sets
        /// SelectedSite to a single site before pushing ProductPage.
        /// </summary>
        public override void WillShow()
        {
            // select overview of company (__company__)
            app.AppSettings.SelectedSite = "__company__";

            if(PageState == PageLifecyleState.Init){

                // Init and listen menubar
                InitMenuBar();

                // Init ActionBar
                InitActionBar();
                // Device.OnPlatform takes the iOS, Android and Windows Phone values in that order,
                // so the indicator's view box is 32 on Android and 64 elsewhere.
                ActionBar.IsVisible = true;

                // Show Loading indicator (only on ios and android)
                ShowOnTop(new SfBusyIndicator()
                {
                    TextColor = AppColor.TINT,
                    Duration = 5f,
                    AnimationType = AnimationTypes.SingleCircle,
                    ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64),
                    ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64),
                }, new Rectangle(0.5, 0.3, 64, 64));
                
                // Load Data
                UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);

            }else if (PageState == PageLifecyleState.Hidden){
                // renew ViewModel after coming to top
                if (Tiles.Count() > 0)
                {
                    // Setting the context to null and back forces every binding on the tile to
                    // re-read viewModel after another page was on top.
                    var tmp = Tiles[0].BindingContext;
                    Tiles[0].BindingContext = null;
                    Tiles[0].BindingContext = tmp;
                }
                selectionMade = false;
            }
            

            // Only creates the tile and caption with null data; the actual query waits for
            // DidShow.
            base.WillShow();
        }

        public override void DidShow()
        {
            base.DidShow();

            // The flag is cleared before the call, so a repeated DidShow does not start a second
            // query. RefreshData is not awaited.
            if (loadData)
            {
                loadData = false;
                RefreshData();
            }
        }

		void InitMenuBar()
		{
            // unbind event listener
            if (menuBarViewModel != null) menuBarViewModel.Dispose();
            
            // Any previous view model is disposed first so its listeners are unbound before the
            // replacement is bound.
            menuBarViewModel = new CompanyMenuBarViewModel(AppResources.no_shop_name, app.AppSettings.SelectedSite);
			MenuBar.BindingContext = menuBarViewModel;
		}

		/*
		 * Init Menu button in ActionBar
		 */
        void InitActionBar()
		{
            // Buttons 1 to 3 start disabled; QueryPluSalesResult and LoadProductsList enable them
            // depending on the period and the product list.
            actions = new List<ActionButtonModel>{
                new ActionButtonModel(0, AppResources.action_home, ImageSource.FromFile ("action_back.png"), ShowPreviousPage),
                new ActionButtonModel(1, AppResources.week, ImageSource.FromFile("action_back_time_period.png"), ShowPreviousTimePeriod, ImageSource.FromFile("action_back_time_period_disabled.png"), false),
                new ActionButtonModel(2, AppResources.day, ImageSource.FromFile("action_forth_time_period.png"), ShowWeekdayPopup, ImageSource.FromFile("action_forth_time_period_disabled.png"), false),
                new ActionButtonModel(3, AppResources.product, ImageSource.FromFile("action_select_product.png"), ShowSelectProductPopup, ImageSource.FromFile ("action_select_product_disabled.png"), false),
                new ActionButtonModel(4, Localize.GetString("action_timeperiod"), ImageSource.FromFile("action_select_time_period.png"), ShowTimePeriodPopupMenu, ImageSource.FromFile ("action_select_time_period_disabled.png"), true),
                new ActionButtonModel(5, Localize.GetString("action_refresh"), ImageSource.FromFile("action_refresh.png"), Refresh, ImageSource.FromFile ("action_refresh_disabled.png"), true)
			};
			ActionBar.AddActionButtons(actions);
		}

        private void ShowPreviousPage(ActionButtonModel action)
		{
			Navigation.PopModalAsync();
		}

        /// <summary>
        /// Acts only in DAY mode and moves to the ReviewPeriod member after DAY. The new date range
        /// raises OnAppSettingsChanged, which reloads the data. QueryPluSalesResult re-enables this
        /// button only when the result is for DAY.
        /// </summary>
        private void ShowPreviousTimePeriod(ActionButtonModel action)
		{
            var reviewPeriod = app.AppSettings.SelectedReviewPeriod;
            if (reviewPeriod == ReviewPeriod.DAY)
            {
                actionBackTimePeriod.IsEnabled = false;
                app.AppSettings.SetSelectedDateRange ( app.AppSettings.SelectedStartDate, reviewPeriod+1 );
            }
        }

        /// <summary>
        /// Walks back from the displayed startDate to its Monday and lists weekday names until
        /// today is passed. For example, if startDate and today are both a Wednesday, the list
        /// holds Monday, Tuesday and Wednesday. On cancel the button is re-enabled at once;
        /// otherwise only a WEEK result re-enables it.
        /// </summary>
        private async void ShowWeekdayPopup(ActionButtonModel action)
        {
            actionForthTimePeriod.IsEnabled = false;

            // get the monday of current week (for languages that start week on sunday = sunday/monday/.../saturday)
            // and prepare array with weekdays list
            List<string> weekdays = new List<string>(7);
            DateTime date = Localize.parseApiDate( startDate );
            while (date.DayOfWeek != DayOfWeek.Monday) date = date.AddDays(-1);
            for (int i=0;i<7 && ( date.AddDays(i) <= app.AppSettings.GastroToday );i++ )
            {
                weekdays.Add( Localize.GetWeekdayName( date.AddDays(i), true ) );
            }
            
            // build Popup for day selection
            string result = await UserDialogs.Instance.ActionSheetAsync(AppResources.weekday, AppResources.cancel, null, null, weekdays.ToArray() );


            // handle result
            if (result != null && result != AppResources.cancel)
            {
                // The list index of the chosen name equals its day offset from Monday, because the
                // names were added in order starting at offset 0.
                string newStartDate = Localize.formatApiDate( date.AddDays(weekdays.IndexOf(result)) );
                ReviewPeriod newReviewPeriod = ReviewPeriod.DAY;
                app.AppSettings.SetSelectedDateRange( newStartDate, newReviewPeriod );
            }
            else
            {
                actionForthTimePeriod.IsEnabled = true;
            }
        }

        /// <summary>
        /// The current product is left out of the choices. The chosen name is mapped back with
        /// FirstOrDefault by value, so if two products share a name, the first one in the list is
        /// taken.
        /// </summary>
        private async void ShowSelectProductPopup(ActionButtonModel action)
        {
            actionSelectProduct.IsEnabled = false;

            // build Popup for product selection
            string[] plus = this.plus.Where(p => p.Key != this.pluno).Select(p => p.Value).ToArray();
            string plu = await UserDialogs.Instance.ActionSheetAsync(AppResources.product, AppResources.cancel, null, null, plus);

            // handle result
            if (plu != null && plu != AppResources.cancel)
            {
                var newSelectedPlu = this.plus.FirstOrDefault(p => p.Value == plu);
                this.pluno = newSelectedPlu.Key;
                this.pluname = newSelectedPlu.Value;

                // Clear Data while loading
                UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);

                // Show Loading indicator before Query (otherwise query would block UI, because locally)
                // let UI update and render overlay... 
                await Task.Yield();
                // Task.Yield above lets the cleared grid render before this overlay and the query
                // start.
                ShowOverlay(new SfBusyIndicator()
                {
                    TextColor = AppColor.TINT,
                    Duration = 5f,
                    AnimationType = AnimationTypes.SingleCircle,
                    ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64),
                    ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64),
                }, new Rectangle(0.5, 0.3, 64, 64));

                // reload Data
                RefreshData();
            }
            else
            {
                actionSelectProduct.IsEnabled = true;
            }
        }

		/// <summary>
		/// The popup is placed on the top page's overlay, with bottom padding equal to the action
		/// bar height so the bar stays visible. The time-period button stays disabled while the
		/// popup is open.
		/// </summary>
		void ShowTimePeriodPopupMenu(ActionButtonModel action)
		{
			ContentView menu = new ReviewPeriodPopupMenu(2);

			ReviewPeriodPopupMenuModel model = new ReviewPeriodPopupMenuModel();
			model.Closed += PopupMenu_Closed;
			menu.BindingContext = model;
			menu.Padding = new Thickness(0.0, 0.0, 0.0, app.TopPage.ActionBar.Height);

			actionSelectTimePeriod.IsEnabled = false;

			app.TopPage.ShowOverlay(menu, Color.Black, 0.5);
		}

		/// <summary>
		/// Detaches the handler so each popup model is handled once. After a non-cancelled close
		/// the button stays disabled until QueryPluSalesResult re-enables it.
		/// </summary>
		private void PopupMenu_Closed(object sender, EventArgs args)
		{
			ReviewPeriodPopupMenuModel model = (ReviewPeriodPopupMenuModel)sender;
			model.Closed -= PopupMenu_Closed;

			actionSelectTimePeriod.IsEnabled = model.IsCanceled;
		}

		/// <summary>
		/// The refresh button stays disabled until QueryPluSalesResult. RefreshData is not awaited,
		/// so the leave message is logged before the query finishes.
		/// </summary>
		private async void Refresh(ActionButtonModel action)
		{
            Logger.T("TEST","Enter Refresh ...");
            actionRefresh.IsEnabled = false;

			// Clear Data while loading
			UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);

            // Show Loading indicator before Query (otherwise query would block UI, because locally)
            // let UI update and render overlay... 
            await Task.Yield();
            ShowOverlay(new SfBusyIndicator()
            {
                TextColor = AppColor.TINT,
                Duration = 5f,
                AnimationType = AnimationTypes.SingleCircle,
                ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64),
                ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64),
            }, new Rectangle(0.5, 0.3, 64, 64));

			RefreshData();
            Logger.T("TEST","... leave Refresh");
        }

        /// <summary>
        /// Copies the settings first so that later changes cannot alter the parameters of the
        /// running query. Any previous helper is cancelled before a new one with this page as
        /// listener replaces it.
        /// </summary>
        public async Task RefreshData()
        { 
            Logger.T("TEST","Enter RefreshData ...");
            // clone settings
            string startdate = app.AppSettings.SelectedStartDate;
            ReviewPeriod reviewPeriod = app.AppSettings.SelectedReviewPeriod;
            string site = app.AppSettings.SelectedSite;

            // get Sales
            if (pluSalesHelper != null) pluSalesHelper.cancel();
            pluSalesHelper = new PluSalesHelper(this); // if rotated and canceled: remember
            // The cancel callback reads the field when it fires, so it cancels whichever helper is
            // current at that moment.
            progressDialogView = new ProgressDialogView(() => {
                if (pluSalesHelper != null) pluSalesHelper.cancel();
            });

            ShowOverlay(new SfBusyIndicator()
            {
                TextColor = AppColor.TINT,
                Duration = 5f,
                AnimationType = AnimationTypes.SingleCircle,
                ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64),
                ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64),
            }, new Rectangle(0.5, 0.3, 64, 64));

            // let UI update and render overlay... (before remove overlay)
            await Task.Yield();
            // Captures the current helper and dialog so that, after the delay, the code can tell
            // whether a newer RefreshData call has replaced them or QueryPluSalesResult has
            // already nulled them.
            var myPdv = progressDialogView;
            var myQsh = pluSalesHelper;

            // query sites
            if (sites == null)
            {
                sites = new Dictionary<string, string>();
                // Sites are queried only once per page instance. A repeated sitetoken would make
                // Dictionary.Add throw.
                var sitelist = await app.dataProvider.GetLicencedSites();
                foreach (Site item in sitelist)
                {
                    sites.Add(item.sitetoken, item.site);
                }
            }

            // The query runs on the thread pool without being awaited; its results arrive only
            // through the listener callbacks.
            Task.Run(() =>
            {
                myQsh.QueryPluSales(site, pluno, startdate, reviewPeriod);
            });

            // Remove overlay after a second to prevent flickering
            await System.Threading.Tasks.Task.Delay(1000);

            // The check fails if a newer query started or if the result arrived within the second,
            // because QueryPluSalesResult sets both fields to null. In that case the busy overlay
            // is not replaced by the progress dialog.
            if (myQsh == pluSalesHelper && myPdv == progressDialogView)   // if this is still same query
            {
                HideOverlay(false);

                // add overlay to get notified of 'cancel' event
                ShowOverlay(progressDialogView, Color.Black, 0.5);
            }
            Logger.T("TEST","... leave RefreshData");
        }

        /// <summary>
        /// Detaches every handler attached in UpdateModel and the constructor, and clears actions
        /// so the button accessors return null. It then cancels any running query so no further
        /// results are processed.
        /// </summary>
        public override void DidRemove()
        {
            if (Tiles.Count() > 0)
            {
                var tile = (CompanyProductTile)this.Tiles[0];
                tile.DataGrid.SelectionChanged -= DataGrid_SelectionChanged;
                tile.DataGrid.SelectionChanging -= DataGrid_SelectionChanging;
                tile.DataGrid.SortColumnsChanged -= DataGrid_SortColumnsChanged;
                selectionMade = false;
            }

            base.DidRemove();

            app.AppSettings.PropertyChanged -= OnAppSettingsChanged;
            menuBarViewModel.Dispose();
            actions = null;

            // halt on-Query-progress
            if (pluSalesHelper != null)
            {
                pluSalesHelper.cancel();
                pluSalesHelper = null;
                progressDialogView = null;
            }
        }
        public void QueryPluSalesProgress(int finished, int remaining)
        {
            if (PageState == PageLifecyleState.Removed) return; // Sometimes after 'save' the Progress remains and generates NullPointer in Debug-Version

            Logger.D("UI","QueryPluSalesProgress: " + finished + " " + remaining);
            // For example, 3 finished and 1 remaining give 100.0*3/4 = 75 percent.
            if (progressDialogView != null) progressDialogView.SetPercentComplete( (int) (100.0 * finished / (finished + remaining)));
        }

        public void QueryPluSalesResult(DataResult.Status status, string siteid, string pluid, string startdate, ReviewPeriod reviewPeriod, List<ManagerAPP.Model.PluSaleRecord> data)
        {
            if (PageState == PageLifecyleState.Removed) return; // Sometimes after 'save' the Progress remains and generates NullPointer in Debug-Version

            Logger.T("TEST", "enter QueryPluSalesResult ...");
            // Nulling both references marks that no query is running, which RefreshData's
            // comparison relies on.
            if (progressDialogView != null) progressDialogView.SetPercentComplete(100);
            progressDialogView = null;
            pluSalesHelper = null;

            // Update ActionBar
            if (actionBackTimePeriod != null) actionBackTimePeriod.IsEnabled = reviewPeriod == ReviewPeriod.DAY;
            if (actionRefresh != null) actionRefresh.IsEnabled = true;
            if (actionSelectTimePeriod != null) actionSelectTimePeriod.IsEnabled = true;
            if (actionForthTimePeriod != null) actionForthTimePeriod.IsEnabled = reviewPeriod == ReviewPeriod.WEEK;

            if (status == DataResult.Status.Ok)
            {
                // Update chart and list
                UpdateModel(startdate, reviewPeriod, data);
            }
            else
            {
                // Update Error Label
                UpdateModel(startdate, reviewPeriod, null, SecondLevelControlPage.MapDataResultStatus2ErrorText(status));
            }

            HideOverlay(false);

            LoadProductsList(pluid, startDate, reviewPeriod);
            Logger.T("TEST", "... exit QueryPluSalesResult");
        }

        private void LoadProductsList(string plu, string date, ReviewPeriod period)
        {
            // Runs only while the page is showing, so the product button is not touched on a
            // hidden or removed page.
            if (PageState != PageLifecyleState.Showing) return;

            // eventually sort by name
            if (this.plus != null)
            {
                // Sorts by name so the product popup lists names alphabetically.
                this.plus.Sort((p1, p2) => p1.Value.CompareTo(p2.Value));
            }

            // enable product selection, if more than 1 plu exists. (1st one is always this plu)
            this.actionSelectProduct.IsEnabled = this.plus != null && this.plus.Where(p => p.Key != this.pluno).Count() > 0;
        }

		/// <summary>
		/// The view model and the tile are each created on the first call only, and later calls
		/// reuse them. With null data the chart and grid are emptied and errorText is shown. Each
		/// call resets the grid to sort by sales descending and rebuilds the caption from the given
		/// period and date.
		/// </summary>
		public void UpdateModel(string startdate, ReviewPeriod reviewPeriod, List<PluSaleRecord> data, string errorText = null)
		{
			// Create new Model for Chart if not done before
			if (viewModel == null)
			{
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

            if (Tiles.Count() == 0)     // Create GridView and Columns
			{
				AddTile( new CompanyProductTile(), TilePosition.Center);
				
				var tile = (CompanyProductTile)this.Tiles[0];
                tile.DataGrid.SelectionChanged += DataGrid_SelectionChanged;
                tile.DataGrid.SelectionChanging += DataGrid_SelectionChanging;
                tile.DataGrid.SortColumnsChanged += DataGrid_SortColumnsChanged;

                viewModel.IsSecondChartSeriesVisible = false;
				viewModel.GridColumns = CreateColumns();
                for (int i = 0; i < viewModel.GridColumns.Count; i++)
                {
                    tile.DataGrid.Columns.Add(viewModel.GridColumns.ElementAt(i));
                };

                // Show Error Text if nec.
                viewModel.ErrorText = errorText;

                // Set ViewModel to View
				tile.BindingContext = viewModel;

                // Single selection lets DataGrid_SelectionChanged read exactly one SelectedItem.
                tile.DataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.Single;

            }

            // Remove the existing sort order
            ((CompanyProductTile)Tiles[0]).DataGrid.SortColumnDescriptions.Clear();
            ChartGridViewModel.SetGridDefaultSorting(((CompanyProductTile)Tiles[0]).DataGrid, "First", ListSortDirection.Descending);

            // Create title
            this.startDate = startdate;
            this.reviewPeriod = reviewPeriod;

			if (reviewPeriod == ReviewPeriod.DAY)
			{
                viewModel.CaptionFirstLine = AppResources.ProductPage_headline_title_daily;
			}
			else
			{
                viewModel.CaptionFirstLine = AppResources.ProductPage_headline_title_weekly;
			}
            viewModel.CaptionExtraLine = pluname;
			viewModel.CaptionSecondLine = getCaptionSecondLine();

            // Create chart and list elements
			if (data != null)
			{
				List<ChartGridViewModel.Record> records = new List<ChartGridViewModel.Record>();

				// sort and make it unique and sorted
				data.Sort((r1, r2) => { return (r1.sales == r2.sales ? 0 : (r1.sales > r2.sales ? -1 : 1)); });

                // Remove Error Text if data available
                viewModel.ErrorText = errorText;
                viewModel.IsChartVisible = data.Count > 0;

				for (int i = 0; i < data.Count; i++)
				{
					ChartGridViewModel.Record record = CreateRecord(data[i]);
					// Records for sites missing from the sites map come back null and are dropped.
					if (record != null) records.Add(record);
				}

				// estimate x-axis width by y-range (get approx. how much place labels uses on x scale)
                int max = Math.Max(8, -1 + (int)Math.Round((((CompanyProductTile)Tiles[0]).Chart.Bounds.Height) / 20.0));
				// The top records by sales are reversed so the largest comes last in the chart
				// series; the grid keeps the full list.
				viewModel.ChartRecords = records.Take(Math.Min(max, records.Count)).Reverse().ToList();

				viewModel.Records = records;
			}
		}

        /// <summary>
        /// Rebuilds the chart from the newly added sort column and direction, using the same bar
        /// limit as UpdateModel. Removing a sort alone leaves the chart unchanged.
        /// </summary>
        private void DataGrid_SortColumnsChanged(object sender, DataGridSortColumnsChangedEventArgs e)
        {
            if (e.AddedItems.Count() > 0 && viewModel != null)
            {
                // estimate x-axis width by y-range (get approx. how much place labels uses on x scale)
                int max = Math.Max(8, -1 + (int)Math.Round((((CompanyProductTile)Tiles[0]).Chart.Bounds.Height) / 20.0));
                viewModel.ChartRecords = ChartGridViewModel.SortBarChartRecords(viewModel.Records, e.AddedItems.ElementAt(0).ColumnName,
                                                e.AddedItems.ElementAt(0).SortDirection, max);
            }
        }

        private void DataGrid_SelectionChanging (object sender, GridSelectionChangingEventArgs e)
        {
            // Blocks any new selection while a tap's navigation is in progress.
            e.Cancel = selectionMade;
        }

        /// <summary>
        /// A tap selects the row's Xvalue as the current site and opens ProductPage for the same
        /// product. selectionMade stays true until WillShow runs from the Hidden state. Resetting
        /// SelectedIndex clears the highlight so the same row can be tapped again.
        /// </summary>
        protected async void DataGrid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
        {
            var dataGrid = (SfDataGrid)sender;
            if (e.AddedItems.Count > 0 && !selectionMade)
            {
                selectionMade = true;
                ChartGridViewModel.Record record = (ChartGridViewModel.Record)dataGrid.SelectedItem;
                if (record != null && record.Xvalue is string)
                {
                    // Switch to selected site
                    app.AppSettings.SelectedSite = record.Xvalue as string;

                    // Show products of site
                    await Navigation.PushModalAsync(new ProductPage(pluno, pluname, plus, AppResources.product));
                }
            }
            dataGrid.SelectedIndex = -1;
        }

        Columns CreateColumns()
		{
			Columns columns = new Columns();

			// The column bound to First is the one UpdateModel sorts by default. The site column
			// sizes itself automatically, while the sales and quantity columns get fixed widths.
			columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.site, "Xtext", null, TextAlignment.Start, 4, false));
            columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.sales, "First", null, TextAlignment.End, 0, true ));
            columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.quantity, "Second", "F0", TextAlignment.Center, 0, false));

            columns[0].ColumnSizer = Syncfusion.SfDataGrid.XForms.ColumnSizer.Auto;
            columns[1].Width = 100;
            columns[2].Width = 80;

			return columns;
		}

		/// <summary>
		/// Returns null when siteid is not in the sites map, which UpdateModel skips. The grid text
		/// and chart text use different truncation lengths.
		/// </summary>
		ChartGridViewModel.Record CreateRecord(PluSaleRecord data)
		{
			// retrieve text
            string place;
            if (sites.TryGetValue(data.siteid, out place))
            {
                return new ChartGridViewModel.Record(data.siteid, TruncateMiddle(place, gridXLength), TruncateMiddle(place, chartXLength))
				{
					First = data.sales,
					Second = data.quantity
				};
			}
			return null;
		}

		/// <summary>
		/// Keeps (maxLength-2)/2 leading and (maxLength-3)/2 trailing characters around "...". For
		/// example, with maxLength 15 a 30-character name keeps 6 + 3 + 6 = 15 characters; with
		/// maxLength 18 it keeps 8 + 3 + 7 = 18.
		/// </summary>
		string TruncateMiddle ( string name, int maxLength )
		{
			if (name.Length <= maxLength) return name;

			return string.Format("{0}...{1}", name.Substring(0, (maxLength - 2) / 2), name.Substring(name.Length - (maxLength - 3) / 2));
		}

        /// <summary>
        /// Chooses the day or week caption from the period stored by UpdateModel.
        /// </summary>
        protected virtual string getCaptionSecondLine() {
            return reviewPeriod == ReviewPeriod.DAY ? getDayCaptionSecondLine() : getWeekCaptionSecondLine();
        }

        protected virtual string getDayCaptionSecondLine()
        {
            // An empty startDate counts as today. Yesterday gets its own text, and other dates are
            // formatted with a different format argument when their year differs from the current
            // year.
            if (string.IsNullOrEmpty(startDate) || startDate == Localize.formatApiDate(app.AppSettings.GastroNow)) 
                return AppResources.ProductsPage_headline_today;
            if (startDate == Localize.formatApiDate(app.AppSettings.GastroNow.AddDays(-1))) 
                return AppResources.ProductsPage_headline_yesterday;

            DateTime date = Localize.parseApiDate(startDate);
            if (date.Year == app.AppSettings.GastroNow.Year)
                return String.Format(AppResources.ProductsPage_headline_day, Localize.formatDate(date, 0, 2));
            else
                return String.Format(AppResources.ProductsPage_headline_day, Localize.formatDate(date, 2, 2));
        }

        /// <summary>
        /// Measures the days from the Monday of the displayed week to GastroToday. For example, if
        /// today is Thursday, this week's Monday gives 3, so the current-week text is used; last
        /// week's Monday gives 10, so the last-week text is used. From 14 days on, the week number
        /// and the Monday-to-Sunday range are shown.
        /// </summary>
        protected virtual string getWeekCaptionSecondLine()
        {
            DateTime start = string.IsNullOrEmpty(startDate) ? app.AppSettings.GastroToday : Localize.parseApiDate(startDate);
            while (start.DayOfWeek != DayOfWeek.Monday) start = start.AddDays(-1);

            double diffDays = app.AppSettings.GastroToday.Subtract( start ).TotalDays;
            if (diffDays < 7) return AppResources.ProductsPage_headline_currweek;
            if (diffDays < 14) return AppResources.ProductsPage_headline_lastweek;
            return String.Format(AppResources.ProductsPage_headline_week, Localize.GetWeek(start), Localize.formatDate(start, 1, 0), Localize.formatDate(start.AddDays(6), 1, 0));
        }
	}
}
