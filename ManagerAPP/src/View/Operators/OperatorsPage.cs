/*
 * Shows per-clerk sales for one day or one week as a sorted grid and a bar chart. A load starts on
 * the first show, on a manual refresh, or when the selected date range changes in AppSettings.
 * UpdateModel first clears the view model. RefreshData then runs a ClerkSalesHelper query on a
 * background task, showing a spinner and later a progress dialog. The helper reports back through
 * the ClerkSalesListener methods, which re-enable the action buttons and fill the model. The
 * time-period buttons only change AppSettings, and the resulting SelectedDateRange notification
 * triggers the reload. Choosing a grid row opens a detail page for that clerk.
 */
using Acr.UserDialogs;
using ManagerAPP.GlobalizationHandler.Languages;
using ManagerAPP.Model;
using Syncfusion.SfBusyIndicator.XForms;
using Syncfusion.SfDataGrid.XForms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ManagerAPP
{
	class OperatorsPage : BasePage, ClerkSalesListener
	{
		private App app;

		/// <summary>
		/// Created lazily by UpdateModel and shared by the grid tile and the chart, so every load
		/// reuses the same instance.
		/// </summary>
		protected ChartGridViewModel viewModel;
		/// <summary>
		/// API-formatted start date of the data currently shown, set by UpdateModel and read by the
		/// weekday popup and the caption methods.
		/// </summary>
		protected string startDate;
		private CompanyMenuBarViewModel menuBarViewModel;
		private ClerkSalesHelper clerkSalesHelper;
		private ProgressDialogView progressDialogView;

		/// <summary>
		/// Null before InitActionBar and after DidRemove, which is why each getter below returns
		/// null then; the getters index by list position, not by the ids passed to
		/// ActionButtonModel.
		/// </summary>
		private List<ActionButtonModel> actions;
		private ActionButtonModel actionBackTimePeriod { get { return actions != null ? actions[1] : null; } }
		private ActionButtonModel actionForthTimePeriod { get { return actions != null ? actions[2] : null; } }
		private ActionButtonModel actionSelectTimePeriod { get { return actions != null ? actions[3] : null; } }
		private ActionButtonModel actionRefresh { get { return actions != null ? actions[4] : null; } }

		protected ReviewPeriod reviewPeriod = ReviewPeriod.DAY;

		private bool selectionMade = false;
		/// <summary>
		/// Starts true so the first DidShow loads data, and is set again when the date range
		/// changes while the page is not showing.
		/// </summary>
		private bool loadData = true;

		public OperatorsPage() : base("OperatorsPage")
		{
			app = (App)Application.Current;

			app.AppSettings.PropertyChanged += OnAppSettingsChanged;
		}

		private void OnAppSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
		{
			if (args.PropertyName == "SelectedDateRange")
			{
				// Marshals to the main thread because the handler changes button state and the
				// view model, whichever thread raised the event.
				Device.BeginInvokeOnMainThread(async () =>
				{
					if (actionBackTimePeriod != null) actionBackTimePeriod.IsEnabled = false;

					// Clears grid and chart at once (data is null) and updates the caption for the
					// new range before any query starts.
					UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);

					// A hidden page only marks the data stale, and its next DidShow performs the
					// reload.
					if (PageState == PageLifecyleState.Showing)
						await RefreshData();
					else
						loadData = true;
				});
			}
		}

		public override void WillShow()
		{
			if (PageState == PageLifecyleState.Init)
			{
				InitMenuBar();
				InitActionBar();
				ActionBar.IsVisible = true;

				// Busy indicator that covers the empty page until the first query result arrives.
				ShowOnTop(new SfBusyIndicator() { TextColor = AppColor.TINT, Duration = 5, AnimationType = AnimationTypes.Box, ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64), ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64) }, new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional);

				UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);
			}
			else if (PageState == PageLifecyleState.Hidden)
			{
				if (Tiles.Count() > 0)
				{
					//  re-set BindingContext of OperatorsTile
					var model = Tiles[0].BindingContext;
					// Setting the context to null and back makes the tile's bindings re-evaluate
					// after returning from the detail page.
					Tiles[0].BindingContext = null;
					Tiles[0].BindingContext = model;
				}

				// Re-allows row selection, which DataGrid_SelectionChanged blocked before
				// navigating away.
				selectionMade = false;
			}
			base.WillShow();
		}

		public override void DidShow()
		{
			base.DidShow();

			if (loadData)
			{
				loadData = false;
				// Not awaited, so DidShow returns while the query runs and the listener callbacks
				// finish the work.
				_ = RefreshData();
			}
		}

		private void InitMenuBar()
		{
			if (menuBarViewModel != null) menuBarViewModel.Dispose();

			menuBarViewModel = new CompanyMenuBarViewModel(Localize.GetString("filterbar_title_operators"), app.AppSettings.SelectedSite);

			MenuBar.BindingContext = menuBarViewModel;
		}

		private void InitActionBar()
		{
			// The order of this list must match the getters above: position 0 pops the page, 1
			// goes from day to week, 2 picks a weekday, 3 opens the period menu and 4 refreshes.
			actions = new List<ActionButtonModel>()
			{
				new ActionButtonModel(0, AppResources.sales, ImageSource.FromFile("action_back.png"), ShowPreviousPage, null, true),
				new ActionButtonModel(1, AppResources.week, ImageSource.FromFile("action_back_time_period.png"), ShowPreviousTimePeriod, ImageSource.FromFile("action_back_time_period_disabled.png"), false),  //  not available for weeks
				new ActionButtonModel(2, AppResources.day, ImageSource.FromFile("action_forth_time_period.png"), ShowWeekdayPopup, ImageSource.FromFile("action_forth_time_period_disabled.png"), false),  //  not available for days
				new ActionButtonModel(4, Localize.GetString("action_timeperiod"), ImageSource.FromFile("action_select_time_period.png"), ShowTimePeriodPopupMenu, ImageSource.FromFile("action_select_time_period_disabled.png"), true),
				new ActionButtonModel(5, Localize.GetString("action_refresh"), ImageSource.FromFile("action_refresh.png"), Refresh, ImageSource.FromFile("action_refresh_disabled.png"), true),
			};

			ActionBar.AddActionButtons(actions);
		}

		private void ShowPreviousPage(ActionButtonModel action)
		{
			Navigation.PopModalAsync();
		}

		private void ShowPreviousTimePeriod(ActionButtonModel action)
		{
			// Acts only on a day view; it moves the review period one enum step past DAY and keeps
			// the start date, and the button stays disabled until QueryClerkSalesResult sets it
			// again.
			var reviewPeriod = app.AppSettings.SelectedReviewPeriod;

			if (reviewPeriod == ReviewPeriod.DAY)
			{
				actionBackTimePeriod.IsEnabled = false;

				app.AppSettings.SetSelectedDateRange(app.AppSettings.SelectedStartDate, reviewPeriod + 1);
			}
		}

		private async void ShowWeekdayPopup(ActionButtonModel action)
		{
			actionForthTimePeriod.IsEnabled = false;

			// Builds the weekday names from Monday of the shown week up to GastroToday; for
			// example, if the week is the current one and today is Wednesday, only Mon, Tue and
			// Wed are offered.
			List<string> weekdays = new List<string>(7);
			var date = Localize.parseApiDate(startDate);

			//  find first day of that week
			while (date.DayOfWeek != DayOfWeek.Monday)
				date = date.AddDays(-1);

			for (int i = 0; i < 7 && date.AddDays(i) <= app.AppSettings.GastroToday; i++)
			{
				weekdays.Add(Localize.GetWeekdayName(date.AddDays(i), true));
			}

			var choice = await UserDialogs.Instance.ActionSheetAsync(AppResources.weekday, AppResources.cancel, null, null, weekdays.ToArray());

			if (choice != null && choice != AppResources.cancel)
			{
				// The chosen name's index in the list equals its day offset from Monday, since the
				// list starts at Monday and holds no repeats.
				var startDate = Localize.formatApiDate(date.AddDays(weekdays.IndexOf(choice)));

				app.AppSettings.SetSelectedDateRange(startDate, ReviewPeriod.DAY);
			}
			else
			{
				// On cancel or dismissal no reload happens, so the button must be re-enabled here.
				actionForthTimePeriod.IsEnabled = true;
			}
		}

		private void ShowTimePeriodPopupMenu(ActionButtonModel action)
		{
			var view = new ReviewPeriodPopupMenu(2);
			var model = new ReviewPeriodPopupMenuModel();
			model.Closed += PopupMenu_Closed;

			view.BindingContext = model;
			// Bottom padding equal to the action bar height keeps the overlay from covering the
			// action bar.
			view.Padding = new Thickness(0, 0, 0, app.TopPage.ActionBar.Height);

			actionSelectTimePeriod.IsEnabled = false;

			app.TopPage.ShowOverlay(view, Color.Black, 0.5);
		}

		private void PopupMenu_Closed(object sender, EventArgs args)
		{
			var model = (ReviewPeriodPopupMenuModel)sender;
			model.Closed -= PopupMenu_Closed;

			// A canceled menu re-enables the button at once; otherwise it stays disabled until the
			// triggered reload reports its result.
			actionSelectTimePeriod.IsEnabled = model.IsCanceled;
		}

		private async void Refresh(ActionButtonModel action)
		{
			Logger.T("TEST", "Enter Refresh ...");

			actionRefresh.IsEnabled = false;

			UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);

			// Yields once so the cleared grid is rendered before the overlay is placed.
			await Task.Yield();

			//  user triggered refersh, so clear window and show spinner
			ShowOverlay(new SfBusyIndicator() { TextColor = AppColor.TINT, Duration = 5, AnimationType = AnimationTypes.Box, ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64), ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64) }, new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional, Color.Transparent, 1.0, null);

			_ = RefreshData();

			Logger.T("TEST", "... leave Refresh");
		}

		public async Task RefreshData()
		{
			Logger.T("TEST", "Enter RefreshData ...");

			//  cache current params (filter / site / reviewPeriod / startDate might change while data is loaded, but should only be shown for the current ones)
			var startdate = app.AppSettings.SelectedStartDate;
			var reviewPeriod = app.AppSettings.SelectedReviewPeriod;
			var site = app.AppSettings.SelectedSite;  //  as used in QueryClerkSalesResult

			// Only one query is kept alive: any running helper is canceled before a new one
			// replaces it.
			if (clerkSalesHelper != null) clerkSalesHelper.cancel();
			clerkSalesHelper = new ClerkSalesHelper(this);
			// The cancel callback reads the field when pressed, so it cancels whichever helper is
			// current at that moment.
			progressDialogView = new ProgressDialogView(() =>
				{
					if (clerkSalesHelper != null) clerkSalesHelper.cancel();
				}
			);
			// ->

			//  clear window and show spinner
			ShowOverlay(
				new SfBusyIndicator()
				{
					TextColor = AppColor.TINT,
					Duration = 5,
					AnimationType = AnimationTypes.Box,
					ViewBoxHeight = Device.OnPlatform(64, 32, 64),
					ViewBoxWidth = Device.OnPlatform(64, 32, 64)
				},
				new Rectangle(0.5, 0.3, 64, 64),
				AbsoluteLayoutFlags.PositionProportional
			);

			await Task.Yield();
			// ->

			var mypdv = progressDialogView;
			// Snapshots used after the delay to tell whether this refresh is still the latest and
			// still pending.
			var myqsh = clerkSalesHelper;

			// Not awaited; the helper reports progress and the result through the listener methods
			// on this page.
			var task = Task.Run(() =>
			{
				//  query data
				myqsh.QueryClerksSale(
					site,
					null,
					startdate,
					reviewPeriod
				);
			});

			//  let spinner show for a little while
			await Task.Delay(1 * 1000);

			// If the result arrived within the second (both fields are then null) or a newer
			// refresh replaced them, the spinner is left alone; otherwise it is swapped for the
			// progress dialog.
			if (clerkSalesHelper == myqsh && progressDialogView == mypdv)
			{
				HideOverlay();
				ShowOverlay(progressDialogView, Color.Black, 0.5);
				// ->
			}

			Logger.T("TEST", "... leave RefreshData");
		}

		/**
		 * overriden to cleanup event handlers, otherwise the table wouldn't be garbage-collected and and still be active after popToRoot
		 */
		public override void DidRemove()
		{
			// Detaching the grid handlers lets the tile and page be collected after removal.
			if (Tiles.Count() > 0)
			{
				((OperatorsTile)Tiles[0]).DataGrid.SelectionChanged -= DataGrid_SelectionChanged;
				((OperatorsTile)Tiles[0]).DataGrid.SelectionChanging -= DataGrid_SelectionChanging;
				((OperatorsTile)Tiles[0]).DataGrid.SortColumnsChanged -= DataGrid_SortColumnsChanged;

				selectionMade = false;
			}

			base.DidRemove();

			app.AppSettings.PropertyChanged -= OnAppSettingsChanged;

			menuBarViewModel.Dispose();
			actions = null;

			// Cancels an outstanding query; any late callbacks also return early because the page
			// state is Removed.
			if (clerkSalesHelper != null)
			{
				clerkSalesHelper.cancel();
				clerkSalesHelper = null;
				progressDialogView = null;
			}
		}


		//  === implements ClerkSalesListener ===
		//----------------------------------------

		public void QueryClerkSalesProgress(int finished, int remaining)
		{
			// Ignores progress from a query that outlived the page.
			if (PageState == PageLifecyleState.Removed) return;

			Logger.D("UI", string.Format("QueryClerkSalesProgress: {0} {1}", finished, remaining));

			// Percent is finished over the total, for example 3 finished and 1 remaining gives 75.
			if (progressDialogView != null)
				progressDialogView.SetPercentComplete((int)((100.0 * finished) / (finished + remaining)));
		}

		public void QueryClerkSalesResult(DataResult.Status status, string siteid, string clerkid, string startdate, ReviewPeriod reviewPeriod, List<ClerkSaleRecord> data)
		{
			if (PageState == PageLifecyleState.Removed) return;

			Logger.T("TEST", "enter QueryClerkSalesResult ...");

			if (progressDialogView != null) progressDialogView.SetPercentComplete(100);
			// Clearing both fields also makes the check after the delay in RefreshData skip
			// showing the progress dialog.
			progressDialogView = null;
			clerkSalesHelper = null;

			// Going back to a week is offered only from a day view, and picking a weekday only
			// from a week view.
			if (actionBackTimePeriod != null) actionBackTimePeriod.IsEnabled = reviewPeriod == ReviewPeriod.DAY;
			if (actionRefresh != null) actionRefresh.IsEnabled = true;
			if (actionSelectTimePeriod != null) actionSelectTimePeriod.IsEnabled = true;
			if (actionForthTimePeriod != null) actionForthTimePeriod.IsEnabled = reviewPeriod == ReviewPeriod.WEEK;

			if (status == DataResult.Status.Ok)
			{
				UpdateModel(startdate, reviewPeriod, data);
			}
			else
			{
				// A failed query still updates the caption and shows the mapped error text instead
				// of data.
				var errorText = SecondLevelControlPage.MapDataResultStatus2ErrorText(status);

				UpdateModel(startdate, reviewPeriod, null, errorText);
			}

			// Removes the spinner or the progress dialog, whichever overlay is current.
			HideOverlay();

			Logger.T("TEST", "... exit QueryClerkSalesResult");
		}

		public void UpdateModel(string startdate, ReviewPeriod reviewPeriod, List<ClerkSaleRecord> data, string errorText = null)
		{
			if (viewModel == null)
			{
				//  doesn't use site isolation for clerkid
				viewModel = new ChartGridViewModel(-1);
				viewModel.ChartXPath = "Xvalue";
			}

			// With no data the chart is hidden and the records cleared, so stale values never show
			// under a new caption.
			if (data == null)
			{
				viewModel.ChartRecords = null;
				viewModel.Records = null;
				viewModel.IsChartVisible = false;
				viewModel.ErrorText = errorText;
			}

			// The first call builds the tile, hooks the grid events and adds the columns; later
			// calls only update the model.
			if (Tiles.Count() == 0)
			{
				AddTile(new OperatorsTile(), TilePosition.Center);

				((OperatorsTile)Tiles[0]).DataGrid.SelectionChanged += DataGrid_SelectionChanged;
				((OperatorsTile)Tiles[0]).DataGrid.SelectionChanging += DataGrid_SelectionChanging;
				((OperatorsTile)Tiles[0]).DataGrid.SortColumnsChanged += DataGrid_SortColumnsChanged;

				viewModel.IsSecondChartSeriesVisible = false;

				viewModel.GridColumns = CreateColumns();
				for (int i = 0; i < viewModel.GridColumns.Count; ++i)
				{
					((OperatorsTile)Tiles[0]).DataGrid.Columns.Add(viewModel.GridColumns.ElementAt(i));
				}

				viewModel.ErrorText = errorText;

				Tiles[0].BindingContext = viewModel;

				((OperatorsTile)Tiles[0]).DataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.Single;
			}

			// update caption
			startDate = startdate;
			this.reviewPeriod = reviewPeriod;

			if (reviewPeriod == ReviewPeriod.DAY)
				viewModel.CaptionFirstLine = AppResources.OperatorsPage_headline_title_daily;
			else
				viewModel.CaptionFirstLine = AppResources.OperatorsPage_headline_title_weekly;

			viewModel.CaptionSecondLine = getCaptionSecondLine();
			// ->

			//  reset sorting
			((OperatorsTile)Tiles[0]).DataGrid.SortColumnDescriptions.Clear();
			// Each load resets sorting to sales descending, dropping any column sort the user
			// chose.
			ChartGridViewModel.SetGridDefaultSorting(((OperatorsTile)Tiles[0]).DataGrid, nameof(ChartGridViewModel.Record.First), Syncfusion.Data.ListSortDirection.Descending);  //  sort by totals by default

			//  update chart and grid with history data
			if (data != null)
			{
				var records = new List<ChartGridViewModel.Record>();

				// Sorts the caller's list in place by receipts, largest first, so the chart takes
				// the top sellers.
				data.Sort((r1, r2) => r1.receipts == r2.receipts ? 0 : r1.receipts > r2.receipts ? -1 : 1);

				viewModel.ErrorText = errorText;
				viewModel.IsChartVisible = data.Count > 0;

				for (int i = 0; i < data.Count; ++i)
				{
					records.Add(CreateRecord(data[i]));
				}

				// About one bar per 20 units of chart height, minus one, but at least 8: a height
				// of 300 gives 14 bars, and a height of 100 gives 8.
				var barCount = Math.Max(8, -1 + (int)Math.Round(((OperatorsTile)Tiles[0]).Chart.Bounds.Height / 20));
				// Takes the top records and reverses them, so the largest comes last in the chart
				// series.
				viewModel.ChartRecords = records.Take(Math.Min(barCount, records.Count)).Reverse().ToList();
				viewModel.Records = records;
			}
		}

		private void DataGrid_SortColumnsChanged(object sender, DataGridSortColumnsChangedEventArgs e)
		{
			// Reacts only when a sort column is added, and rebuilds the chart from the first added
			// column with the same bar count rule as UpdateModel.
			if (e.AddedItems.Count() > 0 && viewModel != null)
			{
				var barCount = Math.Max(8, -1 + (int)Math.Round(((OperatorsTile)Tiles[0]).Chart.Bounds.Height / 20));
				viewModel.ChartRecords = ChartGridViewModel.SortBarChartRecords(viewModel.Records, e.AddedItems.ElementAt(0).ColumnName, e.AddedItems.ElementAt(0).SortDirection, barCount);
			}
		}

		private void DataGrid_SelectionChanging(object sender, GridSelectionChangingEventArgs e)
		{
			// Blocks further selection changes while a navigation to the detail page is pending.
			e.Cancel = selectionMade;
		}

		protected async void DataGrid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
		{
			var dataGrid = (SfDataGrid)sender;

			// The flag stops a second push from rapid taps; WillShow clears it when the page is
			// shown again.
			if (e.AddedItems.Count > 0 && !selectionMade)
			{
				selectionMade = true;

				var record = (ChartGridViewModel.Record)dataGrid.SelectedItem;
				if (record != null && record.Xtext != null)
				{
					await Navigation.PushModalAsync(new OperatorPage(record.Xtext));
				}
			}

			//  deselect to avoid "marked" color for item after back navigation for non-mvvm grid
			dataGrid.SelectedIndex = -1;
		}

		/// <summary>
		/// Three columns: the operator from Xvalue, sales from First, and invoice counts from
		/// Second with no decimals.
		/// </summary>
		private Columns CreateColumns()
		{
			var columns = new Columns();

			// first column -> operator
			columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.tag_operator, nameof(ChartGridViewModel.Record.Xvalue), null, TextAlignment.Start, 4, false));
			// <-

			// second column -> receipts
			columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.sales, nameof(ChartGridViewModel.Record.First), null, TextAlignment.End, 0, true));
			// <-

			// third column -> number of invoices
			columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.invoices, nameof(ChartGridViewModel.Record.Second), "F0", TextAlignment.Center, 0, false));
			// <-

			return columns;
		}

		private ChartGridViewModel.Record CreateRecord(ClerkSaleRecord data)
		{
			// A clerk id that is not numeric gets code 0; the id string itself is still passed to
			// the record.
			if (!int.TryParse(data.clerkid, out var code))
				code = 0;

			return new ChartGridViewModel.Record(code, data.clerkid)
			{
				First = data.receipts,
				Second = data.invoices,
			};
		}

		/// <summary>
		/// Picks the day or week caption from the review period set by UpdateModel.
		/// </summary>
		protected virtual string getCaptionSecondLine()
		{
			if (reviewPeriod == ReviewPeriod.DAY)
				return getDayCaptionSecondLine();
			else
				return getWeekCaptionSecondLine();
		}

		protected virtual string getDayCaptionSecondLine()
		{
			// Compares API-formatted strings, so an empty start date or today's date yields
			// "today".
			if (string.IsNullOrEmpty(startDate) || startDate == Localize.formatApiDate(app.AppSettings.GastroNow))
				return AppResources.OperatorsPage_headline_today;

			if (startDate == Localize.formatApiDate(app.AppSettings.GastroNow.AddDays(-1)))
				return AppResources.OperatorsPage_headline_yesterday;

			var date = Localize.parseApiDate(startDate);

			// Dates in another year use a different formatDate variant than dates in the current
			// year.
			if (date.Year == app.AppSettings.GastroNow.Year)
				return string.Format(AppResources.OperatorsPage_headline_day, Localize.formatDate(date, 0, 2, false));
			else
				return string.Format(AppResources.OperatorsPage_headline_day, Localize.formatDate(date, 2, 2, false));
		}

		protected virtual string getWeekCaptionSecondLine()
		{
			// Falls back to GastroToday when no start date is set, then steps back to that week's
			// Monday.
			var startdate = string.IsNullOrEmpty(startDate) ? app.AppSettings.GastroToday : Localize.parseApiDate(startDate);

			//  find first day of that week
			while (startdate.DayOfWeek != DayOfWeek.Monday)
				startdate = startdate.AddDays(-1);

			// Counts days from that Monday to today: if today is Wednesday, this week's Monday
			// gives 2 (current week) and last week's Monday gives 9 (last week).
			var daysAgo = app.AppSettings.GastroToday.Subtract(startdate).TotalDays;

			if (daysAgo < 7)
				return AppResources.OperatorsPage_headline_currweek;
			else if (daysAgo < 14)
				return AppResources.OperatorsPage_headline_lastweek;
			else
				return string.Format(AppResources.OperatorsPage_headline_week, Localize.GetWeek(startdate), Localize.formatDate(startdate, 1), Localize.formatDate(startdate.AddDays(6), 1));
		}
	}

}
