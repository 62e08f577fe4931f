/*
 * Shows open sales per entry as a bar chart and a sortable grid, both bound to one
 * ChartGridViewModel. On first show, WillShow builds the menu bar, the action bar and an empty
 * tile, and DidShow starts a single load. RefreshData fetches records off the UI thread, and
 * UpdateModel sorts them by sales: the grid gets all of them and the chart gets as many of the top
 * ones as fit. Sorting the grid re-picks the chart bars through the SortColumnsChanged handler,
 * which DidRemove detaches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ManagerAPP.GlobalizationHandler.Languages;
using ManagerAPP.Model;
using Syncfusion.Data;
using Syncfusion.SfDataGrid.XForms;
using Uniforms.Misc;
using Xamarin.Forms;

namespace ManagerAPP
{
    class OpenInvoicesPage : BasePage
    {
        App app;
        protected ChartGridViewModel viewModel;
        CompanyMenuBarViewModel menuBarViewModel;

        private List<ActionButtonModel> actions;
        /// <summary>
        /// Refresh is read by position 1, so the button order in InitActionBar matters; it is null
        /// before InitActionBar runs and after DidRemove.
        /// </summary>
        private ActionButtonModel actionRefresh { get { return actions != null ? actions[1] : null; } }

        /// <summary>
        /// Makes DidShow load data only on the first showing; later showings keep the current data.
        /// </summary>
        bool loadData = true;

        private string backTitle;
        private int chartXLength = 15;
        private int gridXLength = 18;

        public OpenInvoicesPage(string backTitle = null) : base("OpenInvoicesPage")
        {
            app = (App)Application.Current;
            this.backTitle = backTitle;
            // Widths above 320 add one chart character per 20 units and one grid character per 10;
            // at width 420, chartXLength = 15 + 5 = 20 and gridXLength = 18 + 10 = 28.
            chartXLength += Math.Max(0, (int)ScreenUtils.ScreenSize.Width - 320) / 20;
            gridXLength += Math.Max(0, (int)ScreenUtils.ScreenSize.Width - 320) / 10;
        }

        public override void WillShow()
        {
            if (PageState == PageLifecyleState.Init)
            {
                InitMenuBar();
                InitActionBar();
                ActionBar.IsVisible = true;
                // Creates the tile, columns and bindings with no data, so the grid exists before
                // the first fetch completes.
                UpdateModel(null);
            }
            base.WillShow();
        }

        public override void DidShow()
        {
            base.DidShow();
            if (loadData)
            {
                loadData = false;
                RefreshData();
            }
        }

        private void InitMenuBar()
        {
            if (menuBarViewModel != null)
            {
                menuBarViewModel.Dispose();
            }
            menuBarViewModel = new CompanyMenuBarViewModel("????????", app.AppSettings.SelectedSite);
            MenuBar.BindingContext = menuBarViewModel;
        }

        private void InitActionBar()
        {
            actions = new List<ActionButtonModel>()
            {
                new ActionButtonModel(0, backTitle != null ? backTitle : AppResources.action_home, ImageSource.FromFile("action_back.png"), ShowPreviousPage),
                new ActionButtonModel(1, Localize.GetString("action_refresh"), ImageSource.FromFile("action_refresh.png"), Refresh, ImageSource.FromFile("action_refresh_disabled.png"))
            };

            ActionBar.AddActionButtons(actions);
        }

        void ShowPreviousPage(ActionButtonModel action)
        {
            Navigation.PopModalAsync();
        }

        async void Refresh(ActionButtonModel action)
        {
            Logger.T("TEST", "Enter Refresh ...");
            // Stays disabled until RefreshData re-enables it, which blocks overlapping refreshes.
            actionRefresh.IsEnabled = false;

            if (viewModel != null)
            {
                // Empties the chart and grid while the reload runs.
                UpdateModel(null);
            }

            await RefreshData();
            Logger.T("TEST", "... leave Refresh");
        }

        public async Task RefreshData()
        {
            Logger.T("TEST", "Enter RefreshData ...");
            // Task.Run keeps the provider call off the UI thread; the steps after the await update
            // the view.
            IEnumerable<OpenSaleDetailRecord> data = await Task.Run(() => app.dataProvider.GetOpenSaleDetails(app.AppSettings.SelectedSite));

            await HideOverlay(false);

            UpdateModel(data.ToList());
            // actions is null once DidRemove has run, which can happen while the fetch is still
            // pending.
            if (actionRefresh != null)
            {
                actionRefresh.IsEnabled = true;
            }
            Logger.T("TEST", "... leave RefreshData");
        }

        public override void DidRemove()
        {
            // Unhooks the grid handler so the grid no longer references this page.
            if (Tiles.Count() > 0)
            {
                ((OpenInvoicesTile)Tiles[0]).DataGrid.SortColumnsChanged -= DataGrid_SortColumnsChanged;
            }

            base.DidRemove();
            menuBarViewModel.Dispose();
            actions = null;
        }

        public void UpdateModel(List<OpenSaleDetailRecord> data)
        {
            if (viewModel == null)
            {
                viewModel = new ChartGridViewModel(-1);
                viewModel.ChartXPath = "First";
                viewModel.FirstChartYPath = "Second";
            }

            if (data == null)
            {
                viewModel.ChartRecords = null;
                viewModel.Records = null;
                viewModel.IsChartVisible = false;
            }

            // Runs only on the first call; later calls only reset sorting and data.
            if (Tiles.Count() == 0)
            {
                AddTile(new OpenInvoicesTile(), TilePosition.Center);

                viewModel.IsSecondChartSeriesVisible = false;
                viewModel.GridColumns = CreateColumns();
                for (int i = 0; i < viewModel.GridColumns.Count; i++)
                {
                    ((OpenInvoicesTile)Tiles[0]).DataGrid.Columns.Add(viewModel.GridColumns.ElementAt(i));
                }

                Tiles[0].BindingContext = viewModel;
                ((OpenInvoicesTile)Tiles[0]).DataGrid.SelectionMode = Syncfusion.SfDataGrid.XForms.SelectionMode.Extended;
                ((OpenInvoicesTile)Tiles[0]).DataGrid.SortColumnsChanged += DataGrid_SortColumnsChanged;
            }

            ((OpenInvoicesTile)Tiles[0]).DataGrid.SortColumnDescriptions.Clear();
            // Each update restores the default sort, Second descending, which matches the order of
            // the records built below.
            ChartGridViewModel.SetGridDefaultSorting(((OpenInvoicesTile)Tiles[0]).DataGrid, "Second", ListSortDirection.Descending);

            if (data != null)
            {
                List<ChartGridViewModel.Record> records = new List<ChartGridViewModel.Record>();
                // Sorts in place by sales, highest first; equal sales compare as 0.
                data.Sort((r1, r2) => r1.sales == r2.sales ? 0 : r1.sales > r2.sales ? -1 : 1);
                viewModel.IsChartVisible = data.Count() > 0;
                for (int i = 0; i < data.Count; i++)
                {
                    ChartGridViewModel.Record record = CreateRecord(data[i]);
                    if (record != null)
                    {
                        records.Add(record);
                    }
                }
                // Allows one bar per 20 units of chart height, minus one, with a minimum of 8;
                // height 300 gives round(15) - 1 = 14 bars, and an unmeasured height of 0 gives 8.
                int numBarsPossible = Math.Max(8, -1 + (int)Math.Round(((OpenInvoicesTile)Tiles[0]).Chart.Bounds.Height / 20));
                // Takes the highest-sales records, then reverses them so the largest ends up last
                // in ChartRecords.
                viewModel.ChartRecords = records.Take(Math.Min(numBarsPossible, records.Count)).Reverse().ToList();
                viewModel.Records = records;
            }
        }

        void DataGrid_SortColumnsChanged(object sender, DataGridSortColumnsChangedEventArgs e)
        {
            // Reacts only when a sort column was added, so clearing the sort leaves the chart as
            // it is.
            if (e.AddedItems.Count() > 0 && viewModel != null)
            {
                int numBarsPossible = Math.Max(8, -1 + (int)Math.Round(((OpenInvoicesTile)Tiles[0]).Chart.Bounds.Height / 20));
                // Uses the same bar count formula as UpdateModel, so the chart size is consistent
                // after a re-sort.
                viewModel.ChartRecords = ChartGridViewModel.SortBarChartRecords(viewModel.Records, e.AddedItems.ElementAt(0).ColumnName, e.AddedItems.ElementAt(0).SortDirection, numBarsPossible);
            }
        }

        #region Grid Helpers

        private Columns CreateColumns()
        {
            Columns columns = new Columns();
            // Xtext holds the name truncated to gridXLength.
            columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.OpenSalesPage_ColName, "Xtext", null, TextAlignment.Start, 4, false, false));
            columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.OpenSalesPage_ColNumber, "First", "F0", TextAlignment.Center, 0, false, false));
            columns.Add(ChartGridViewModel.CreateGridColumn(AppResources.OpenSalesPage_ColSales, "Second", null, TextAlignment.End, 0, true, false));

            columns[0].ColumnSizer = ColumnSizer.Star;    // Name column as star, other columns with fixed width
            columns[1].Width = 80;
            columns[2].Width = 100;

            return columns;
        }

        private ChartGridViewModel.Record CreateRecord(OpenSaleDetailRecord data)
        {
            string name = data.name ?? "";
            // Passes the full name plus grid- and chart-length truncations; guestcheck is text
            // parsed with double.Parse in the current culture, which throws on non-numeric input.
            return new ChartGridViewModel.Record(name, TruncateMiddle(name, gridXLength), TruncateMiddle(name, chartXLength)) { First = double.Parse(data.guestcheck), Second = data.sales };
        }

        private string TruncateMiddle(string name, int maxLength)
        {
            if (name.Length <= maxLength)
            {
                return name;
            }
            else
            {
                // Keeps (maxLength-2)/2 leading and (maxLength-3)/2 trailing characters around
                // "..."; a 30-character name with maxLength 20 gives 9 + 3 + 8 = 20 characters.
                return $"{name.Substring(0, (maxLength - 2) / 2)}...{name.Substring(name.Length - (maxLength - 3) / 2)}";
            }
        }

        #endregion
    }
}
