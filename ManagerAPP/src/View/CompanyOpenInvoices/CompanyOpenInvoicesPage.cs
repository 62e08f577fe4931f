/*
 * Shows open sales per licensed site as a bar chart and a sortable grid on one tile, and opens an
 * open invoices page for a site when its row is tapped. On first show, or after removal, WillShow
 * builds the menu bar, the action bar and an empty tile. DidShow then shows a busy overlay once
 * and calls RefreshData, which fills a site name map on its first call, fetches open sales on a
 * background task, drops records whose siteid is the company marker and passes the list to
 * UpdateModel. UpdateModel sorts by sales, puts the records that fit into the chart and puts all
 * of them into the grid. The selectionMade flag blocks further row selection while the page
 * navigates, and WillShow clears it when the page comes back from hidden.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManagerAPP.Model;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;
using ManagerAPP.GlobalizationHandler.Languages;
using System.Threading.Tasks;
using Syncfusion.SfBusyIndicator.XForms;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Uniforms.Misc;

namespace ManagerAPP
{
	internal class CompanyOpenInvoicesPage : BasePage
	{
		private App app;
		protected ChartGridViewModel viewModel;
		private CompanyMenuBarViewModel menuBarViewModel;
		private List<ActionButtonModel> actions;
		/// <summary>
		/// Index 1 is the refresh button, the second entry built by InitActionBar; this returns
		/// null before InitActionBar runs and after DidRemove.
		/// </summary>
		private ActionButtonModel actionRefresh { get { return actions == null ? null : actions[1]; } }
		private bool loadData = true;
		private bool selectionMade;
		private int chartXLength = 15;
		private int gridXLength = 18;
		private Dictionary<string, string> sites;
		
        public CompanyOpenInvoicesPage() : base("CompanyOpenInvoicesPage")
        {
			app = (App) Application.Current;
            // Widens the truncation lengths on screens wider than 320: at width 480, the chart
            // gets 15 + 160/20 = 23 characters and the grid gets 18 + 160/10 = 34.
            chartXLength += Math.Max(0, ((int)ScreenUtils.ScreenSize.Width - 320) / 20);
            gridXLength += Math.Max(0, ((int) ScreenUtils.ScreenSize.Width - 320) / 10);
        }

		public override void WillShow()
		{
			// Resetting the selected site to the company marker undoes the per-site value set when
			// a row was tapped. It also gives InitMenuBar the company value.
			app.AppSettings.SelectedSite = "__company__";
            
            switch (PageState)
            {
                case PageLifecyleState.Init:
                case PageLifecyleState.Removed:
                    InitMenuBar();
                    InitActionBar();
                    ActionBar.IsVisible = true;
                    // Passing null builds the tile, columns and handlers with empty data before
                    // the first load.
                    UpdateModel(null);
                    break;
                case PageLifecyleState.Hidden:
                    // Returning from the site page makes row selection possible again.
                    selectionMade = false;
                    break;
            }

			base.WillShow();
		}

        public override void DidShow()
		{
            base.DidShow();
            if (loadData)
			{
				ShowOverlay(new SfBusyIndicator { TextColor = AppColor.TINT, Duration = 5, AnimationType = AnimationTypes.EllipticalPulse, ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64), ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64) });
                // Cleared before refreshing, so later shows don't reload; after that, only the
                // refresh button reloads.
                loadData = false;
                RefreshData();
			}
		}

		private void InitMenuBar()
		{
			if (menuBarViewModel != null)
			{
				// The old menu view model is disposed before it is replaced.
				menuBarViewModel.Dispose();
			}
            menuBarViewModel = new CompanyMenuBarViewModel(AppResources.openSales, app.AppSettings.SelectedSite);
			MenuBar.BindingContext = menuBarViewModel;
		}

		private void InitActionBar()
		{
			#region Action Bar

			actions = new List<ActionButtonModel>
			{
				new ActionButtonModel(0, AppResources.action_home, ImageSource.FromFile("action_back.png"), ShowPreviousPage, null, true),
                new ActionButtonModel(1, Localize.GetString("action_refresh", null), ImageSource.FromFile("action_refresh.png"), Refresh, ImageSource.FromFile("action_refresh_disabled.png"), true)
			};
			ActionBar.AddActionButtons(actions);
			#endregion
		}
		private void ShowPreviousPage(ActionButtonModel action)
		{
			Navigation.PopModalAsync();
		}

		private async void Refresh(ActionButtonModel action)
		{
		    Logger.T("TEST", "Enter Refresh ...");
			// Disabled so that repeated taps can't start overlapping loads; RefreshData enables it
			// again. UpdateModel(null) empties the chart and grid while the load runs.
			actionRefresh.IsEnabled = false;
			UpdateModel(null);
			await RefreshData();
			Logger.T("TEST", "... leave Refresh");
		}

		public async Task RefreshData()
		{
		    Logger.T("TEST", "Enter RefreshData ...");
            // The map is filled only on the first call and then reused. Dictionary.Add throws if
            // two sites share a sitetoken.
            if(sites == null)
			{
				sites = new Dictionary<string, string>();
				foreach(Site site in await app.dataProvider.GetLicencedSites())
				{
					sites.Add(site.sitetoken, site.site);
				}
			}
            // GetOpenSales runs on a thread pool task, so the UI thread stays free while it works.
            IEnumerable<OpenSaleRecord> data = await Task.Run(() => app.dataProvider.GetOpenSales());
			await HideOverlay(false);
            UpdateModel(data.Where(r => r.siteid != "__company__").ToList());
			if (actionRefresh != null) actionRefresh.IsEnabled = true;
			Logger.T("TEST", "... leave RefreshData");
		}
#region Set data for chart/grid

		public override void DidRemove()
		{
			// Unsubscribing keeps the grid from calling back into this page after removal.
			if (Tiles.Count() > 0)
			{
                ((CompanyOpenInvoicesTile)Tiles[0]).DataGrid.SelectionChanged -= DataGrid_SelectionChanged;
                ((CompanyOpenInvoicesTile)Tiles[0]).DataGrid.SelectionChanging -= DataGrid_SelectionChanging;
                ((CompanyOpenInvoicesTile)Tiles[0]).DataGrid.SortColumnsChanged -= DataGrid_SortColumnsChanged;
				selectionMade = false;
			}
			base.DidRemove();
			menuBarViewModel.Dispose();
			// With actions null, actionRefresh returns null and RefreshData skips enabling the
			// button again.
			actions = null;
		}

		public void UpdateModel(List<OpenSaleRecord> data)
		{
			if(viewModel == null)
			{
				// Created once and reused by every refresh; it is also the binding context of the
				// tile.
				viewModel = new ChartGridViewModel(-1);
				viewModel.ChartXPath = "Xchart";
			}

			if(data == null)
			{
			    viewModel.ChartRecords = null;
			    viewModel.Records = null;
				viewModel.IsChartVisible = false;
			}

			// The tile, its columns and its event handlers are set up only once, so the handlers
			// are attached only once.
			if (Tiles.Count() == 0)
            {
                AddTile(new CompanyOpenInvoicesTile(), TilePosition.Center);
                ((CompanyOpenInvoicesTile)Tiles[0]).DataGrid.SelectionChanged += DataGrid_SelectionChanged;
                ((CompanyOpenInvoicesTile)Tiles[0]).DataGrid.SelectionChanging += DataGrid_SelectionChanging;
                ((CompanyOpenInvoicesTile)Tiles[0]).DataGrid.SortColumnsChanged += DataGrid_SortColumnsChanged;
				viewModel.IsSecondChartSeriesVisible = false;
				viewModel.GridColumns = CreateColumns();
				for(int i=0; i< viewModel.GridColumns.Count; i++)
				{
                    ((CompanyOpenInvoicesTile)Tiles[0]).DataGrid.Columns.Add(viewModel.GridColumns.ElementAt(i));
				}
                Tiles [0].BindingContext = viewModel;
                ((CompanyOpenInvoicesTile)Tiles[0]).DataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.Single;
			}
            ((CompanyOpenInvoicesTile)Tiles[0]).DataGrid.SortColumnDescriptions.Clear();
            // The default sort is applied again on every update, so a column sort the user chose
            // is replaced.
            ChartGridViewModel.SetGridDefaultSorting(((CompanyOpenInvoicesTile)Tiles[0]).DataGrid, nameof(ChartGridViewModel.Record.First), Syncfusion.Data.ListSortDirection.Descending);

            if (data != null)
                {
                List<ChartGridViewModel.Record> records = new List<ChartGridViewModel.Record>();
				// Sorted by sales, highest first, so the Take below keeps the largest values for
				// the chart.
				data.Sort((r1, r2) => (r1.sales == r2.sales) ? 0 : (r1.sales > r2.sales) ? -1 : 1);
                viewModel.IsChartVisible = data.Count > 0;

                for (int i=0; i < data.Count; i++)
				{
					ChartGridViewModel.Record record = CreateRecord(data[i]);
					if(record != null)
						records.Add(record);
				}
                // One bar per 20 units of chart height, minus one, with at least 8. A height of
                // 300 gives round(15) - 1 = 14 bars. A height of 100 gives 4, which is raised to
                // 8, and so does a height of 0 before layout.
                int chartBarCount = Math.Max(8, (int) Math.Round(((CompanyOpenInvoicesTile)Tiles[0]).Chart.Bounds.Height / 20) - 1);
                // After Reverse, the smallest of the kept records comes first and the largest
                // comes last; the grid keeps the full list.
                viewModel.ChartRecords = records.Take(Math.Min(chartBarCount, records.Count)).Reverse().ToList();
                viewModel.Records = records;
			}			
		}

        /// <summary>
        /// Data grid sort columns changed event handler.
        /// </summary>
        /// <param name="sender">Data Grid.</param>
        /// <param name="e">Event arguments.</param>
        private void DataGrid_SortColumnsChanged(object sender, DataGridSortColumnsChangedEventArgs e)
        {
            if (e.AddedItems.Count() > 0 && viewModel != null)
            {
                int chartBarCount = Math.Max(8, (int) Math.Round(((CompanyOpenInvoicesTile)Tiles[0]).Chart.Bounds.Height / 20) - 1);
                // The chart follows the newest grid sort, using the first added sort column and
                // the same bar count formula as UpdateModel.
                viewModel.ChartRecords = ChartGridViewModel.SortBarChartRecords(viewModel.Records, e.AddedItems.ElementAt(0).ColumnName, e.AddedItems.ElementAt(0).SortDirection, chartBarCount);
            }
        }

        /// <summary>
        /// Data grid selection changing event handler.
        /// Cancels selection if user already clicked on another row for navigating to page.
        /// </summary>
        /// <param name="sender">Data Grid.</param>
        /// <param name="e">Event arguments.</param>
        private void DataGrid_SelectionChanging(object sender, GridSelectionChangingEventArgs e)
		{
			// While a navigation is pending, any new selection is rejected.
			e.Cancel = selectionMade;
		}

		/// <summary>
		/// Data grid selection changed event handler.
		/// Shows menus of last selected row.
		/// </summary>
		/// <param name="sender">Data Grid.</param>
		/// <param name="e">Event arguments.</param>
		protected async void DataGrid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
		{
			SfDataGrid dataGrid = (SfDataGrid)sender;

			if(e.AddedItems.Count > 0 && !selectionMade)
			{
                ChartGridViewModel.Record record = (ChartGridViewModel.Record)dataGrid.SelectedItem;
				// Xvalue is the siteid that CreateRecord passes in, so only site rows lead to
				// navigation.
				if(record != null && record.Xvalue is string)
				{
					selectionMade = true;

					// The selected site is set to the tapped row's siteid before the site page is
					// pushed.
					app.AppSettings.SelectedSite = (string) record.Xvalue;

                    await Navigation.PushModalAsync(new OpenInvoicesPage(AppResources.openSales));
				}
			}
			// Switching the mode to None and back to Single clears the highlight, with or without
			// navigation, so the same row can be tapped again later.
			dataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.None;
			dataGrid.SelectedItem = null;
			dataGrid.SelectedIndex = -1;
			dataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.Single;
		}
        /// <summary>
        /// Create the data grid columns.
        /// </summary>
        /// <returns>Data Grid columns.</returns>
        private Columns CreateColumns()
        {
            Columns columns = new Columns();
            columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.site, nameof(ChartGridViewModel.Record.Xtext), null, TextAlignment.Start, 4, false, false));            
            columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.sales, nameof(ChartGridViewModel.Record.First), null, TextAlignment.End, 0, true, false));
            columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.invoices, nameof(ChartGridViewModel.Record.Second), "F0", TextAlignment.Center, 0, false, false));
            // The site column takes the width the two fixed-width number columns leave over.
            columns[0].ColumnSizer =ColumnSizer.LastColumnFill;
            columns[1].Width = 100;
            columns[2].Width = 80;
            return columns;
        }

		private ChartGridViewModel.Record CreateRecord(OpenSaleRecord data)
		{
            string fullName;
			// A siteid missing from the licensed map gives null, and UpdateModel drops that row.
			if(sites.TryGetValue(data.siteid, out fullName))
			{
				// The same full name is cut to the grid length for the grid text and to the
				// shorter chart length for the chart text.
				return new ChartGridViewModel.Record(data.siteid, TruncateMiddle(fullName, gridXLength), TruncateMiddle(fullName, chartXLength))
				{
					First = data.sales,
					Second = data.invoices
				};
			}
			return null;
		}

		private string TruncateMiddle(string name, int maxLength)
		{
            if (name.Length <= maxLength)
                return name;
			// Keeps (maxLength-2)/2 characters from the start and (maxLength-3)/2 from the end.
			// With maxLength 10 and a 20-character name, that is 4 + 3 + 3 = 10 characters. With
			// 15, it is 6 + 3 + 6 = 15.
			return string.Format("{0}...{1}", name.Substring(0, (maxLength-2) / 2), name.Substring(name.Length - (maxLength-3) / 2));
        }	
#endregion
    }
}
