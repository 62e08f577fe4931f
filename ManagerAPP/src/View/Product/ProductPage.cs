/*
 * Shows one product's sales and quantity for a single day or week in a chart-and-grid tile, and
 * lets the user switch product, period or date. On the first show, WillShow builds the menu bar,
 * the action bar and an empty model, and DidShow starts the first RefreshData. RefreshData runs a
 * PluSalesHelper query on a background task; the helper reports back through QueryPluSalesProgress
 * and QueryPluSalesResult, which fill the model and then load the list of other products for the
 * product picker. A change of the app-wide SelectedDateRange setting, whether from the action bar
 * or from picking a grid row, rebuilds the model and reloads the data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.SfBusyIndicator.XForms;
using Acr.UserDialogs;
using ManagerAPP.GlobalizationHandler.Languages;
using ManagerAPP.Model;
using System.ComponentModel;
using System.Text;

namespace ManagerAPP
{
	/// <summary>
	/// Implements PluSalesListener through QueryPluSalesProgress and QueryPluSalesResult, which the
	/// PluSalesHelper created in RefreshData calls.
	/// </summary>
	internal class ProductPage : BasePage, PluSalesListener
	{
		private App app;

		/// <summary>
		/// The period and start date the grid columns were last built for; UpdateModel compares new
		/// values against these to decide whether to rebuild the tile.
		/// </summary>
		protected ReviewPeriod reviewPeriod = ReviewPeriod.DAY;
		/// <summary>
		/// Created lazily by UpdateModel and bound to the first tile.
		/// </summary>
		protected ChartGridViewModel viewModel;
		protected string startDate;

		private CompanyMenuBarViewModel menuBarViewModel;
		private PluSalesHelper pluSalesHelper;
		private ProgressDialogView progressDialogView;

		private List<ActionButtonModel> actions;
		/// <summary>
		/// These accessors pick buttons by their position in the list built by InitActionBar, not
		/// by the Actions constants. They return null before InitActionBar runs and after
		/// DidRemove, which is why callers check for null.
		/// </summary>
		private ActionButtonModel actionBackTimePeriod { get { return actions != null ? actions[1] : null; } }
		private ActionButtonModel actionSelectProduct { get { return actions != null ? actions[2] : null; } }
		private ActionButtonModel actionSelectTimePeriod { get { return actions != null ? actions[3] : null; } }
		private ActionButtonModel actionRefresh { get { return actions != null ? actions[4] : null; } }

		private string pluno;
		private string pluname = "";
		/// <summary>
		/// Other products offered in the product action sheet, keyed by product number with the
		/// name as value. LoadProductsList fills it, leaving out the current product.
		/// </summary>
		private List<KeyValuePair<string, string>> plus;
		/// <summary>
		/// Optional product list from the caller, used whenever the shown range covers GastroToday.
		/// </summary>
		private List<KeyValuePair<string, string>> plusToday;
		private string backTitle;

		/// <summary>
		/// Makes DidShow start only the first load; later reloads come from the buttons or from
		/// settings changes.
		/// </summary>
		private bool loadData = true;


		/// <summary>
		/// The settings subscription made here is removed in DidRemove.
		/// </summary>
		public ProductPage(string pluno, string pluname, List<KeyValuePair<string, string>> plusToday = null, string backTitle = null) : base("ProductPage")
		{
			app = (App)Xamarin.Forms.Application.Current;
			app.AppSettings.PropertyChanged += OnAppSettingsChanged;

			this.backTitle = backTitle;
			this.pluno = pluno;
			this.pluname = pluname;
			plus = new List<KeyValuePair<string, string>>();
			this.plusToday = plusToday;
		}

		private void OnAppSettingsChanged(object sender, PropertyChangedEventArgs args)
		{
			// Other settings properties are ignored; the handler runs on the main thread because
			// it changes buttons and the bound model.
			if (args.PropertyName == "SelectedDateRange")
			{
				Device.BeginInvokeOnMainThread(async () =>
                {
					// Stays off until QueryPluSalesResult enables it for day results.
					if (actionBackTimePeriod != null)
					{
						actionBackTimePeriod.IsEnabled = false;
					}

					UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);
					await RefreshData();
				});
			}
		}

		public override void WillShow()
		{
			// Only the first show builds the bars and tile, so showing the page again keeps its
			// state.
			if (PageState == PageLifecyleState.Init)
			{
				InitMenuBar();

				InitActionBar();
				ActionBar.IsVisible = true;

				//Show Busy Indicator here (QueryPlu is already show the Busyindicator)
				ShowOnTop(new SfBusyIndicator
				{
					TextColor = AppColor.TINT,
					Duration = 5,
					AnimationType = AnimationTypes.Cupertino,
					ViewBoxWidth = Device.OnPlatform(64, 32, 64),
					ViewBoxHeight = Device.OnPlatform(64, 32, 64)
				}, new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional);

				// With null data this builds the tile, columns and captions and hides the chart,
				// before any data arrives.
				UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);

			}

			base.WillShow();
		}

		public override void DidShow()
		{
			base.DidShow();

			if ( loadData )
			{
				// Cleared before the call so a second DidShow cannot start another load.
				loadData = false;
				RefreshData();
			}
		}

		private void InitMenuBar()
		{
			// The Call is from a Tile there is a Crash, Call the InitMenuBar more than one Time
			if (menuBarViewModel != null) menuBarViewModel.Dispose();

			menuBarViewModel = new CompanyMenuBarViewModel(AppResources.TabBarProducts, app.AppSettings.SelectedSite);
			MenuBar.BindingContext = menuBarViewModel;
		}

		private void InitActionBar()
		{
			// The order of this list fixes the indices the accessor properties use. The
			// back-time-period and product buttons get a trailing false argument;
			// QueryPluSalesResult and LoadProductsList later set their IsEnabled.
			actions = new List<ActionButtonModel>
			{
				new ActionButtonModel(Actions.Back, backTitle ?? AppResources.products, ImageSource.FromFile("action_back.png"), ShowPreviousPage),
				new ActionButtonModel(Actions.BackTimePeriod, AppResources.week, ImageSource.FromFile("action_back_time_period.png"), ShowPreviousTimePeriod, ImageSource.FromFile("action_back_time_period_disabled.png"), false),
				new ActionButtonModel(Actions.NavProduct, AppResources.product, ImageSource.FromFile("action_select_product.png"), ShowSelectProductPopup, ImageSource.FromFile("action_select_product_disabled.png"), false),
				new ActionButtonModel(Actions.NavTimePeriod, Localize.GetString("action_timeperiod"), ImageSource.FromFile("action_select_time_period.png"), ShowTimePeriodPopupMenu, ImageSource.FromFile("action_select_time_period_disabled.png")),
				new ActionButtonModel(Actions.Refresh, Localize.GetString("action_refresh"), ImageSource.FromFile("action_refresh.png"), Refresh, ImageSource.FromFile("action_refresh_disabled.png"))
			};
			ActionBar.AddActionButtons(actions);
		}


		/// <summary>
		/// Ids passed to each ActionButtonModel.
		/// </summary>
		public class Actions
		{
			public const int Back = 0;
			public const int BackTimePeriod = 1;
			public const int NavProduct = 2;
			public const int NavTimePeriod = 4;
			public const int Refresh = 5;
		}

		private void ShowPreviousPage(ActionButtonModel action)
		{
			this.Navigation.PopModalAsync();
		}

		private void ShowPreviousTimePeriod(ActionButtonModel action)
		{
			// Acts only in DAY mode: it keeps the start date and moves to the next ReviewPeriod
			// value. The resulting SelectedDateRange change is what OnAppSettingsChanged listens
			// for to reload.
			var selectedPeriod = app.AppSettings.SelectedReviewPeriod;
			if (selectedPeriod == ReviewPeriod.DAY)
			{
				actionBackTimePeriod.IsEnabled = false;
				app.AppSettings.SetSelectedDateRange(app.AppSettings.SelectedStartDate, selectedPeriod + 1);
			}
		}

		private async void ShowSelectProductPopup(ActionButtonModel action)
		{
			// Kept off while the sheet is open; it is turned back on when the sheet is cancelled,
			// or by LoadProductsList after the new product's data loads.
			actionSelectProduct.IsEnabled = false;

			// The sheet shows names only, so the choice is mapped back by name; if two products
			// share a name, FirstOrDefault takes the first.
			var pluList = plus.Where(p => p.Key != pluno).Select(p => p.Value).ToArray();
			var plu = await UserDialogs.Instance.ActionSheetAsync(AppResources.product, AppResources.cancel, null, null, pluList);
			if (plu != null && plu != AppResources.cancel)
			{
				var pluKV = plus.FirstOrDefault(p => p.Value == plu);
				this.pluno = pluKV.Key;
				this.pluname = pluKV.Value;
				UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);
				// Yielding lets the cleared model render before the busy overlay goes on top.
				await Task.Yield();
				ShowOverlay(new SfBusyIndicator
				{
					TextColor = AppColor.TINT,
					Duration = 5,
					AnimationType = AnimationTypes.Cupertino,
					ViewBoxWidth = Device.OnPlatform(64, 32, 64),
					ViewBoxHeight = Device.OnPlatform(64, 32, 64)
				}, new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional);
				RefreshData();
			}
			else
			{
				actionSelectProduct.IsEnabled = true;
			}
		}

		private void ShowTimePeriodPopupMenu(ActionButtonModel action)
		{
			var timePeriodPopupMenu = new ReviewPeriodPopupMenu(2);
			var model = new ReviewPeriodPopupMenuModel();
			model.Closed += PopupMenu_Closed;
			timePeriodPopupMenu.BindingContext = model;
			// Bottom padding equal to the action bar height keeps the action bar uncovered by the
			// popup.
			timePeriodPopupMenu.Padding = new Thickness(0, 0, 0, app.TopPage.ActionBar.Height);
			actionSelectTimePeriod.IsEnabled = false;

			app.TopPage.ShowOverlay(timePeriodPopupMenu, Color.Black, 0.5);
		}

		private void PopupMenu_Closed(object sender, EventArgs args)
		{
			var model = (ReviewPeriodPopupMenuModel) sender;
			// Unhooks the handler so each popup model holds no reference to the page. The button
			// comes back at once only on cancel; otherwise the period change reloads and
			// QueryPluSalesResult re-enables it.
			model.Closed -= PopupMenu_Closed;

			actionSelectTimePeriod.IsEnabled = model.IsCanceled;
		}

		private async void Refresh(ActionButtonModel action)
		{
			Logger.T("TEST", "Enter Refresh ...");

			// Re-enabled by QueryPluSalesResult.
			actionRefresh.IsEnabled = false;
			UpdateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null);

			await Task.Yield();
			ShowOverlay(new SfBusyIndicator
			{
				TextColor = AppColor.TINT,
				Duration = 5,
				AnimationType = AnimationTypes.Cupertino,
				ViewBoxWidth = Device.OnPlatform(64, 32, 64),
				ViewBoxHeight = Device.OnPlatform(64, 32, 64)
			}, new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional);

			RefreshData();

			Logger.T("TEST", "... leave Refresh");
		}

		/// <summary>
		/// Reads the selected site, date and period from the settings when called, so a reload
		/// always follows the current selection. The product comes from the pluno field.
		/// </summary>
		public async Task RefreshData()
		{
			Logger.T("TEST", "Enter RefreshData ...");

			string startdate = app.AppSettings.SelectedStartDate;
			ReviewPeriod reviewPeriod = app.AppSettings.SelectedReviewPeriod;
			string site = app.AppSettings.SelectedSite;

			// Any running query is cancelled before a new helper replaces it. The progress
			// dialog's cancel action cancels whichever helper is current at that moment.
			if (pluSalesHelper != null)
				pluSalesHelper.cancel();
			pluSalesHelper = new PluSalesHelper(this);
			if(actionSelectProduct != null)
			{
				actionSelectProduct.IsEnabled = false;
			}
			progressDialogView = new ProgressDialogView(() =>
			{
				if (pluSalesHelper != null)
					pluSalesHelper.cancel();
			});

			ShowOverlay(new SfBusyIndicator
			{
				TextColor = AppColor.TINT,
				Duration = 5,
				AnimationType = AnimationTypes.Cupertino,
				ViewBoxWidth = Device.OnPlatform(64, 32, 64),
				ViewBoxHeight = Device.OnPlatform(64, 32, 64)
			}, new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional);

			await Task.Yield();
			// Local copies let the check after the one-second delay tell whether the query is
			// still running. QueryPluSalesResult sets both fields to null, and a newer RefreshData
			// replaces them. For example, if the result arrives after 400 ms the comparison fails,
			// so the busy indicator is never swapped for the progress dialog.
			var mypdv = progressDialogView;
			var myqsh = pluSalesHelper;
			// Not awaited; the outcome arrives only through the listener callbacks.
			Task.Run(() => { myqsh.QueryPluSales(site, pluno, startdate, reviewPeriod); });
			await Task.Delay(1000);
			if (pluSalesHelper == myqsh && progressDialogView == mypdv)
			{
				HideOverlay(false);
				ShowOverlay(progressDialogView, Color.Black, 0.5);
			}

			Logger.T("TEST", "... leave RefreshData");
		}

		/// <summary>
		/// Undoes what the page set up: grid event handlers, the settings subscription and the menu
		/// bar model. Setting actions to null makes every button accessor return null. Any running
		/// query is cancelled.
		/// </summary>
		public override void DidRemove()
		{
			if (Tiles.Count() > 0)
			{
				((ColumnChartGridTile) Tiles[0]).DataGrid.SelectionChanged -= DataGrid_SelectionChanged;
				((ColumnChartGridTile) Tiles[0]).DataGrid.SelectionChanging -= DataGrid_SelectionChanging;
			}

			base.DidRemove();

			app.AppSettings.PropertyChanged -= OnAppSettingsChanged;
			menuBarViewModel.Dispose();
			actions = null;

			if ( pluSalesHelper != null )
			{
				pluSalesHelper.cancel();
				pluSalesHelper = null;
				progressDialogView = null;
			}
		}

		public void QueryPluSalesProgress(int finished, int remaining)
		{
			// Callbacks that arrive after removal are dropped.
			if (PageState == PageLifecyleState.Removed) return;

			Logger.D("UI", $"QueryPluSalesProgress: {finished} {remaining}");

			if ( progressDialogView != null )
			{
				// Percentage of finished parts, e.g. finished 3 and remaining 1 gives 75.
				progressDialogView.SetPercentComplete((int)(100.0 * finished / (finished + remaining)));
			}
		}

		public void QueryPluSalesResult(DataResult.Status status, string siteid, string pluid, string startdate, ReviewPeriod reviewPeriod, List<PluSaleRecord> data)
		{
			if (PageState == PageLifecyleState.Removed) return;

			Logger.T("TEST", "enter QueryPluSalesResult ...");

			if (progressDialogView != null)
			{
				progressDialogView.SetPercentComplete(100);
			}
			// Clearing both fields marks the query as done, which RefreshData's delayed check
			// relies on.
			progressDialogView = null;
			pluSalesHelper = null;

			if (actionBackTimePeriod != null)
			{
				// Going back to a wider period is offered only after a day result.
				actionBackTimePeriod.IsEnabled = reviewPeriod == ReviewPeriod.DAY;
			}
            if (actionRefresh != null)
			{
				actionRefresh.IsEnabled = true;
			}
            if(actionSelectTimePeriod != null)
			{
				actionSelectTimePeriod.IsEnabled = true;
			}

			// On failure the model is cleared and shows the error text mapped from the status.
			if (status == DataResult.Status.Ok)
			{
				UpdateModel(startdate, reviewPeriod, data);
			}
			else
			{
				UpdateModel(startDate, reviewPeriod, null, SecondLevelControlPage.MapDataResultStatus2ErrorText(status));
			}

			HideOverlay(false);

			// Not awaited; it works on the page's startDate field, which UpdateModel has just set.
			LoadProductsList(siteid, pluid, startDate, reviewPeriod);

			Logger.T("TEST", "... exit QueryPluSalesResult");

		}

		/// <summary>
		/// With null data, the records are cleared, the chart is hidden and the error text is set.
		/// The grid columns, sorting and selection mode are rebuilt only when the date or period
		/// differs from the last build. Captions are recomputed on every call, and records are
		/// built only when data is given.
		/// </summary>
		public void UpdateModel(string startdate, ReviewPeriod reviewPeriod, List<PluSaleRecord> data, string errorText = null)
		{
			if (viewModel == null)
			{
				viewModel = new ChartGridViewModel(-1);
			}
			if ( data == null )
			{
				viewModel.Records = null;
				viewModel.IsChartVisible = false;
				viewModel.ErrorText = errorText;
			}

			viewModel.IsSecondChartSeriesVisible = false;

			// startDate starts out null, so the first call always creates the tile and columns.
			if (startDate != startdate || this.reviewPeriod != reviewPeriod)
			{
				if (Tiles.Count() == 0)
				{
					AddTile(new ColumnChartGridTile(), TilePosition.Center);
					((ColumnChartGridTile)Tiles[0]).DataGrid.SelectionChanged += DataGrid_SelectionChanged;
					((ColumnChartGridTile)Tiles[0]).DataGrid.SelectionChanging += DataGrid_SelectionChanging;
				}

				// remove binding due to performance improvement
				((ColumnChartGridTile)Tiles[0]).BindingContext = null;

				((ColumnChartGridTile)Tiles[0]).DataGrid.Columns.Clear();
				((ColumnChartGridTile)Tiles[0]).DataGrid.SortColumnDescriptions.Clear();
				((ColumnChartGridTile)Tiles[0]).DataGrid.SortComparers.Clear();

				// Stored before CreateColumns runs because it reads the reviewPeriod field.
				startDate = startdate;
				this.reviewPeriod = reviewPeriod;
				viewModel.GridColumns = CreateColumns();
				for (int i = 0; i < viewModel.GridColumns.Count; i++)
				{
					((ColumnChartGridTile)Tiles[0]).DataGrid.Columns.Add(viewModel.GridColumns.ElementAt(i));
				}

				// The first column (time of day or weekday) is sorted ascending with the DateTime
				// comparer.
				var gridColumn = viewModel.GridColumns.ElementAt(0).MappingName;
				((ColumnChartGridTile)Tiles[0]).DataGrid.SortComparers.Add(new Syncfusion.Data.SortComparer { PropertyName = gridColumn, Comparer = new Helper.DateTimeComparer() });
				ChartGridViewModel.SetGridDefaultSorting(((ColumnChartGridTile)Tiles[0]).DataGrid, gridColumn, Syncfusion.Data.ListSortDirection.Ascending);

				viewModel.IsChartAnimation = true;
				viewModel.ErrorText = errorText;
				((ColumnChartGridTile)Tiles[0]).BindingContext = viewModel;

				// Only non-day periods allow picking a row, which drills down to that day.
				if (reviewPeriod != ReviewPeriod.DAY)
				{
					((ColumnChartGridTile)Tiles[0]).DataGrid.SelectionMode = SelectionMode.SingleDeselect;
				}
				else
				{
					((ColumnChartGridTile)Tiles[0]).DataGrid.SelectionMode = SelectionMode.None;
				}
			}

			if (reviewPeriod == ReviewPeriod.DAY)
			{
				viewModel.CaptionFirstLine = string.Format("{0}\n{1}", AppResources.ProductPage_headline_title_daily, pluname);
			}
			else
			{
				viewModel.CaptionFirstLine = string.Format("{0}\n{1}", AppResources.ProductPage_headline_title_weekly, pluname);
			}
			// Depends on the startDate and reviewPeriod fields, which are already updated above.
			viewModel.CaptionSecondLine = getCaptionSecondLine();

			if ( data != null )
			{
				var list = new List<ChartGridViewModel.Record>();
				for (var i = 0; i < data.Count; i++)
				{
					list.Add(CreateRecord(data[i]));
				}
				viewModel.IsChartAnimation = true;
				viewModel.IsChartVisible = true;
				viewModel.Records = list;
				viewModel.ErrorText = errorText;
			}
		}

		/// <summary>
		/// Builds the date range for the product query. For WEEK it steps back to Monday and ends
		/// six days later; for example, a Thursday gives that week's Monday through Sunday. Returns
		/// at once unless the page is showing.
		/// </summary>
		private async Task LoadProductsList( string site, string plu, string date, ReviewPeriod period )
		{
			if (PageState != PageLifecyleState.Showing) return;

			DateTime calcDate = Localize.parseApiDate(date);
			var startDate = calcDate;
			var endDate = calcDate;
			if (period == ReviewPeriod.WEEK)
			{
				while (calcDate.DayOfWeek != DayOfWeek.Monday)
					calcDate = calcDate.AddDays(-1);
				startDate = calcDate;
				endDate = calcDate.AddDays(6);
			}

			// Cleared first, so any early exit below leaves an empty picker list.
			plus.Clear();

			IEnumerable<KeyValuePair<string, string>> loadedPlus;

			// A single day equal to GastroToday takes plusToday and skips the query.
			if (startDate == endDate && calcDate == app.AppSettings.GastroToday && plusToday != null)
			{
				loadedPlus = plusToday;
			}
			else
			{
				loadedPlus = await Task.Run(() =>
				{
					return app.dataProvider.QueryCompanyPLU(site, startDate, endDate);
				});
				// When the range contains GastroToday the caller's list is merged in. When the
				// query returns nothing, plusToday is used as a fallback.
				if (plusToday != null && app.AppSettings.GastroToday >= startDate && app.AppSettings.GastroToday <= endDate)
				{
					loadedPlus = loadedPlus.Union(plusToday);
				}
				else if (loadedPlus.Count() == 0 && plusToday != null)
				{
					loadedPlus = plusToday;
				}
			}

			// The list is used only if nothing changed during the background query (page state,
			// site, product, date, period), and only if it is not empty.
			if (PageState == PageLifecyleState.Showing && 
				site == app.AppSettings.SelectedSite &&
				pluno == plu &&
				this.startDate == date &&
				reviewPeriod == period && 
				loadedPlus.Count() > 0 )
			{
				plus = loadedPlus.Where(p => p.Key != pluno).ToList();
				plus.Sort((p1, p2) => p1.Value.CompareTo(p2.Value));
			}

			// The button is updated on the main thread; it is enabled only when there are other
			// products to pick.
			Device.BeginInvokeOnMainThread(
				() =>
				{
					if (actionSelectProduct != null)
					{
						actionSelectProduct.IsEnabled = plus.Count > 0;
					}
				});
		}

		protected void DataGrid_SelectionChanging(object sender, GridSelectionChangingEventArgs e)
		{
			// A deselection has no added items, so nothing is checked.
			if (e.AddedItems.Count == 0)
			{
				return;
			}

			var model = (ChartGridViewModel.Record)e.AddedItems[0];
			if (model.Xvalue is DateTime)
			{
				// Cancels the pick in DAY mode (reviewPeriod <= DAY), or when the row's date lies
				// after GastroToday.
				e.Cancel = reviewPeriod <= ReviewPeriod.DAY || ((DateTime)model.Xvalue).CompareTo(app.AppSettings.GastroToday) > 0;
			}
		}

		/// <summary>
		/// Drills down to the picked day: the date range becomes that date with the next lower
		/// ReviewPeriod, and the settings change handler then reloads.
		/// </summary>
		protected void DataGrid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
		{
			SfDataGrid grid = (SfDataGrid)sender;
			if (e.AddedItems.Count > 0)
			{
				var model = (ChartGridViewModel.Record) grid.SelectedItem;
				if (model.Xvalue is DateTime)
				{
					((App) Xamarin.Forms.Application.Current).AppSettings
						.SetSelectedDateRange(Localize.formatApiDate((DateTime) model.Xvalue), reviewPeriod - 1);
				}
			}
		}

		private Columns CreateColumns()
		{
			var columns = new Columns();

			// The first column depends on the period; for any other period the grid has only the
			// sales and quantity columns.
			if (reviewPeriod == ReviewPeriod.DAY)
				columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.timeOfDay, "Xtext",null, TextAlignment.Center));
			else if (reviewPeriod == ReviewPeriod.WEEK)
				columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.day, "Xtext", null, TextAlignment.Start, 4));

			// Sales are shown right-aligned and quantity is formatted as a whole number ("F0").
			columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.sales, "First", null, TextAlignment.End, 0, true));
			columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.quantity, "Second", "F0", TextAlignment.Center));

			return columns;
		}

		private ChartGridViewModel.Record CreateRecord(PluSaleRecord data)
		{
			var record = new ChartGridViewModel.Record(data.date, Localize.GetWeekdayName(data.date, true));

			if (reviewPeriod == ReviewPeriod.DAY)
			{
				// In DAY mode the label is the hour shifted by GastroDayBreak; e.g. 02:00 with a
				// break of 4 shows as "06:00".
				record.Xchart = record.Xtext = data.date.AddHours(app.AppSettings.GastroDayBreak).ToString("HH:00");
			}
			else
			{
				// In week mode the chart label is the weekday name followed by a dot, while the
				// grid keeps the name passed to the constructor.
				record.Xchart = Localize.GetWeekdayName(data.date, false) + ".";
			}

			record.First = data.sales;
			record.Second = data.quantity;

			return record;
		}

		/// <summary>
		/// Picks the day or week subtitle from the current period; both are virtual for subclasses.
		/// </summary>
		protected virtual string getCaptionSecondLine()
		{
			if (reviewPeriod == ReviewPeriod.DAY)
			{
				return getDayCaptionSecondLine();
			}
			return getWeekCaptionSecondLine();
		}
		protected virtual string getDayCaptionSecondLine()
		{
			// Empty startDate counts as today. Otherwise the subtitle is today, yesterday, or the
			// date itself, in Full format within GastroNow's year and Short format for other
			// years.
			if (string.IsNullOrEmpty(startDate) || startDate == Localize.formatApiDate(app.AppSettings.GastroNow))
			{
				return AppResources.SalesPeriodPage_headline_today;
			}
			if (startDate == Localize.formatApiDate(app.AppSettings.GastroNow.AddDays(-1)))
			{
				return AppResources.SalesPeriodPage_headline_yesterday;
			}
			var calcDate = Localize.parseApiDate(startDate);
			if (calcDate.Year == app.AppSettings.GastroNow.Year)
			{
				return string.Format(AppResources.SalesPeriodPage_headline_day, Localize.formatDate(calcDate, Localize.DateFormat.Full, Localize.DateClippingOption.ClipYear, false));
			}
			else
			{
				return string.Format(AppResources.SalesPeriodPage_headline_day, Localize.formatDate(calcDate, Localize.DateFormat.Short, Localize.DateClippingOption.ClipYear, false));
			}
		}
		protected virtual string getWeekCaptionSecondLine()
		{
			DateTime startDate;
			if (string.IsNullOrEmpty(this.startDate))
			{
				startDate = app.AppSettings.GastroToday;
			}
			else
			{
				startDate = Localize.parseApiDate(this.startDate);
			}
			// Moves back to Monday so the day difference below measures whole weeks.
			while (startDate.DayOfWeek != DayOfWeek.Monday)
				startDate = startDate.AddDays(-1);

			// Counts days from that Monday to GastroToday. For example, GastroToday on a Wednesday
			// gives 2 for the same week's Monday (current week) and 9 for the previous Monday
			// (previous week). Anything older shows the week number and the Monday-to-Sunday
			// dates.
			double diffDays = app.AppSettings.GastroToday.Subtract(startDate).TotalDays;
			if (diffDays < 7)
			{
				return AppResources.SalesPeriodPage_headline_currWeek;
			}
			else if (diffDays < 14)
			{
				return AppResources.SalesPeriodPage_headline_prevWeek;
			}
			else
			{
				return string.Format(AppResources.ProductsPage_headline_week, Localize.GetWeek(startDate), Localize.formatDate(startDate, Localize.DateFormat.Normal), Localize.formatDate(startDate.AddDays(6), Localize.DateFormat.Normal));
			}
		}

	}
}
