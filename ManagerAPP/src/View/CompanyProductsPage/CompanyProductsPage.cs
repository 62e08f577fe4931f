/*
 * Shows the company's product figures as three stacked tiles: a graph, a top ten list and a list
 * of watched favorite products. DataUpdater and UpdateData read the local database for today,
 * yesterday, and seven and eight days back, then hand the results to the tiles on the main thread.
 * The two older dates only feed trend and previous-position values. Refreshes run at construction,
 * on the topflop message and when the watch list setting changes, and DidRemove detaches both
 * subscriptions. Tapping the favorites tile loads the company product list and opens a modal
 * editor with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Xamarin.Forms;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.SfChart.XForms;
using Plugin.Connectivity;
using System.ComponentModel;
using ManagerAPP.Model;
using ManagerAPP.GlobalizationHandler.Languages;
using ManagerAPP.Messages;
using ManagerAPP.Products;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;
using System.Threading.Tasks;
using Acr.UserDialogs;
using ManagerAPP.Model.ObvivoDTO.Sales;

namespace ManagerAPP
{
    internal class CompanyProductsPage : BasePage
    {
        const string TAG = "FAVPLUS";

        App app = (App)Xamarin.Forms.Application.Current;

        List<PluDetail> listOfProducts = new List<PluDetail>();
        ProgressDialogView progressDialog;

        private CompanyProductsGraphView tileGraph;
        private CompanyProductsListView tileTops;
        private CompanyProductsListView tileFlops;

        /// <summary>
        /// Guards FlipPage so a flip requested during a running fade animation is ignored.
        /// </summary>
        private bool flipIsRunning = false;

        /// <summary>
        /// Watch list size the flop tile was last sized for. The value -1 means it has never been
        /// sized, which WillShow uses to size it on first display.
        /// </summary>
        private int currPluWatchListCount = -1;

        //#####################################################################
        // constructors

        public CompanyProductsPage() : base("ProductsPage")
        {
            Content.BackgroundColor = AppColor.S100;

            MenuBar.BindingContext = new CompanyMenuBarViewModel("mbCompanyTodayOverview");

            // The position values chain so the tiles stack without gaps: 0.0 + 0.45 = 0.45, 0.45 +
            // 0.34 = 0.79, and 0.79 + 0.21 reaches 1.0.
            AddTile(tileGraph = new CompanyProductsGraphView(FlipPage), 0.45, 0.0);
            AddTile(tileTops = new CompanyProductsListView(AppResources.fav_top_products_today, AppResources.fav_top_products_yesterday, false), 0.34, 0.45);
            AddTile(tileFlops = new CompanyProductsListView(AppResources.favorite_products_today, AppResources.favorite_products_yesterday, true), 0.21, 0.79);

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += async (s, e) =>
            {
                // Without a connection no fetch is started; the user only gets a short toast.
                if (CrossConnectivity.Current.IsConnected)
                {
                    // Each tap gets its own token. The overlay's cancel action cancels it, so a
                    // result arriving later is not shown.
                    var cancellationtoken = new CancellationTokenSource();
                    //big loading screen         
                    progressDialog = new ProgressDialogView(async () =>
                    {
                        cancellationtoken.Cancel();
                        await HideOverlay();
                    });
                    progressDialog.SetProgressText(AppResources.collectingdata);
                    ShowOverlay(progressDialog, Color.Transparent);
                    //big loading screen end

                    //data call
                    listOfProducts = await GetCompanyProducts(cancellationtoken.Token);
                    //data call end
                    if (!cancellationtoken.IsCancellationRequested)
                    {
                        // Only a fetch that was not cancelled opens the editor; a cancelled fetch
                        // just closes the overlay.
                        await HideOverlay();
                        if (listOfProducts != null) await ((App)Xamarin.Forms.Application.Current).PushPageModalAsync(new FavoriteProductManagerPage(listOfProducts));
                    }
                    else await HideOverlay();
                }
                else
                {
                    await HideOverlay();
                    // The resource text holds a literal backslash-n, which is turned into a real
                    // line break for the toast.
                    UserDialogs.Instance.Toast(AppResources.com_err_server_not_reachable.Replace("\\n", "\n"), TimeSpan.FromSeconds(2));
                }
            };

            // The title and the config control of the favorites tile share one recognizer, so both
            // open the editor.
            tileFlops.TITLE_CONTROLLER.GestureRecognizers.Add(tapGestureRecognizer);
            tileFlops.CONFIG_CONTROLLER.GestureRecognizers.Add(tapGestureRecognizer);
            tileFlops.CONFIG_CONTROLLER.Opacity = 1.0;

            // A message without data refreshes all four dates. A message carrying a DateTime
            // refreshes only that date, and UpdateData ignores any other date.
            MessagingCenter.Subscribe<DataAvailableMessage>(this, "topflop", sender =>
            {
                if (sender.data == null)
                {
                    DataUpdater();
                } else
                {
                    UpdateData((DateTime)sender.data);
                }
            });
            (Xamarin.Forms.Application.Current as App).AppSettings.PropertyChanged += AppSettings_PropertyChanged;

            // get plu sales from web service and update plu flop view
            Task.Run(() =>
            {
                // Runs off the main thread because UpdateData reads the database; the tile updates
                // are marshaled back inside UpdateData.
                DataUpdater();
            });
        }

        private void AppSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Setting changes may arrive on any thread, so they are handled on the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (e.PropertyName == "AppCurrency")
                {
                    Logger.I("TEST", "appCurrency changed !!!!");

                    // update view
                    var bc = tileGraph.BindingContext as CompanyProductsGraphViewModel;
                    // Clearing and restoring the same context makes the graph rebind, so amounts
                    // are shown again in the new currency.
                    tileGraph.BindingContext = null;
                    tileGraph.BindingContext = bc;

                    tileTops.RefreshData();
                    tileFlops.RefreshData();
                }
                else if (e.PropertyName == "PluWatchList")
                {
                    // The flop tile is resized for the new list size before fresh data is loaded
                    // for it.
                    UpdateFlopTile();

                    // get plu sales from web service and update plu flop view
                    Task.Run(() =>
                    {
                        DataUpdater();
                    });
                }
            });
        }

        //#####################################################################
        // methods

        private void FlipPage()
        {
            var bc = tileGraph.BindingContext as CompanyProductsGraphViewModel;

            // Acts only when no flip is running and the graph model reports the flip page as
            // visible.
            if (!flipIsRunning)
            {
                if (bc.IsFlipPageVisible)
                {
                    flipIsRunning = true;
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // Fades to 0.1 over 250 ms, flips all three tiles while faded, then fades
                        // back over 350 ms. RotationY is reset to 0, and the flag is cleared only
                        // at the end.
                        await MainContent.FadeTo(0.1, 250);

                        tileGraph.FlipPage();
                        tileTops.FlipPage();
                        tileFlops.FlipPage();

                        MainContent.Opacity = 0.1;
                        await MainContent.FadeTo(1, 350);

                        MainContent.RotationY = 0;

                        flipIsRunning = false;
                    });
                }
            }
        }

        public void DataUpdater()
        {
            // Today and yesterday fill the dashboard values; 7 and 8 days back supply the
            // comparison data for trends and previous positions.
            UpdateData(app.AppSettings.GastroToday);
            UpdateData(app.AppSettings.GastroToday.AddDays(-1));
            UpdateData(app.AppSettings.GastroToday.AddDays(-7));
            UpdateData(app.AppSettings.GastroToday.AddDays(-8));
        }

        private void UpdateData(DateTime date)
        {
            // Without a company store no tile is updated for any date.
            var store = app.dataProvider.GetCompanyStore();
            if (store == null)
            {
                return;
            }

            // Drops the time of day so the comparisons below match by calendar day.
            date = date.Date;

            // update dashboard (1) and value/trend (2) fields
            if (date == app.AppSettings.GastroToday || date == app.AppSettings.GastroToday.AddDays(-1))
            {
                // (1) dashboard
                IEnumerable<DbTopFlopPluSale> tops = null;
                // Both the day's summed sale and its top/flop rows are needed. If either is
                // missing, tops stays null and the tiles receive null or zero values.
                var sale = app.DataBase.GetSumSalePerStoreAndDate(store.sitetoken, Localize.formatApiDate(date));
                var topflops = app.DataBase.GetTopFlopPluSales(date);
                if (topflops == null || topflops.Count() == 0 || sale == null)
                {
                    Logger.D(TAG, string.Format("updating top/flops: days=-{0} no data (ignored)", app.AppSettings.GastroToday.Subtract(date).Days));
                } else
                {
                    // Positions 1 to 10 form the top list; the graph still receives all rows
                    // through topflops.
                    tops = topflops.Where(r => r.pos > 0 && r.pos < 11);
                }

                // (2) value/trend
                var favs = GetFavoritePluSales(date);

                // Database reads happen on the calling thread. Only the tile updates run on the
                // main thread, and they are skipped if the page was removed in the meantime.
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (this.PageState != PageLifecyleState.Removed)
                    {                        
                        Logger.D(TAG, string.Format("updating top/flops: days=-{0}", app.AppSettings.GastroToday.Subtract(date).Days));
                        tileGraph.UpdateModel(sale, topflops, date);
                        // A missing sale passes 0 as the total amount to both list tiles.
                        tileTops.UpdateModel(tops, sale == null ? 0 : sale.salesAmount, date);
                        tileFlops.UpdateModel(favs, sale == null ? 0 : sale.salesAmount, date);
                    }
                });
            }

            // update trends only
            if (date == app.AppSettings.GastroToday.AddDays(-7) || date == app.AppSettings.GastroToday.AddDays(-8))
            {
                // (1) dashboard
                IEnumerable<DbTopFlopPluSale> tops = null;                
                // No summed sale is read for the comparison dates. The rows only update the top
                // list's previous positions and each favorite's trend.
                var topflops = app.DataBase.GetTopFlopPluSales(date);
                if (topflops == null || topflops.Count() == 0)
                {
                    Logger.D(TAG, string.Format("updating top/flops: days=-{0} no data (ignored)", app.AppSettings.GastroToday.Subtract(date).Days));
                }
                else
                {
                    tops = topflops.Where(r => r.pos > 0 && r.pos < 11);
                }

                // (2) value/trend
                var flops = GetFavoritePluSales(date);

                Device.BeginInvokeOnMainThread(() =>
                {
                    if (this.PageState != PageLifecyleState.Removed)
                    {
                        Logger.D(TAG, string.Format("updating top/flops: days=-{0}", app.AppSettings.GastroToday.Subtract(date).Days));

                        // Without top rows the previous positions stay unchanged, but favorite
                        // trends are updated in every case.
                        if (tops != null)
                        {
                            tileTops.UpdatePrevPositions(tops, date);
                        }
                        tileFlops.UpdateFavProductTrends(flops, date);
                    }
                });
            }
        }

        /// <summary>
        /// Returns one entry per watch list item, in watch list order. An empty watch list yields
        /// an empty list without reading the database.
        /// </summary>
        private List<DbFavoritePluSale> GetFavoritePluSales(DateTime date)
        {
            var watchlist = app.AppSettings.PluWatchList;
            if (watchlist.Count == 0)
            {
                return new List<DbFavoritePluSale>(0);
            }

            // assure data completeness, missing fav plu will get artificially created
            var favs = app.DataBase.GetFavoritePluSales(date);

            var pluFlops = new List<DbFavoritePluSale>(watchlist.Count);
            foreach (var fav in watchlist)
            {
                // Takes the first sale with the same PLU number. A watched PLU without a sale gets
                // a placeholder for this date built from its number and name, so the tile has a
                // row for every favorite.
                DbFavoritePluSale favSale = favs
                    .Where(f => f.pluno == fav.pluno)
                    .FirstOrDefault();
                if (favSale == null)
                {
                    favSale = new DbFavoritePluSale(1000, date, fav.pluno, fav.pluname, 0.0, -1.0);
                }
                pluFlops.Add(favSale);
            }

            return pluFlops;
        }

        public async Task<List<PluDetail>> GetCompanyProducts(CancellationToken? cancellationToken = null)
        {
            // Requested with user-initiated priority. A null result becomes an empty list, so this
            // method never returns null.
            var products = await ((App)Xamarin.Forms.Application.Current).dataProvider.QueryCompanyPLU(cancellationToken, Fusillade.Priority.UserInitiated);

            if (products != null)
            {
                return products.ToList();
            }
            else
            {
                return new List<PluDetail>();
            }
        }

        public override void WillShow()
        {
            base.WillShow();

            // Sizes the flop tile on first display only; after that, sizing follows watch list
            // changes.
            if (currPluWatchListCount == -1)
            {
                UpdateFlopTile();
            }
        }

        public override void DidShow()
        {
            base.DidShow();
        }

        public override void DidRemove()
        {
            base.DidRemove();
            // Detaches both subscriptions made in the constructor so they stop calling into this
            // page after removal.
            MessagingCenter.Unsubscribe<DataAvailableMessage>(this, "topflop");
            (Xamarin.Forms.Application.Current as App).AppSettings.PropertyChanged -= AppSettings_PropertyChanged;
        }

        private void UpdateFlopTile()
        {
            // Runs only when the watch list size differs from the size last applied.
            if (app.AppSettings.PluWatchList.Count() != currPluWatchListCount)
            {
                double titleHeight = 30.0;
                currPluWatchListCount = app.AppSettings.PluWatchList.Count();
                // An empty list calls SetSortOrder(1, Descending) on the flop tile and keeps only
                // the 30-unit title height.
                if (currPluWatchListCount == 0)
                {
                    ((CompanyProductsListView)Tiles[2]).SetSortOrder(1, SortOrder.Descending);
                }
                else
                {
                    // Adds 27 per favorite plus one extra row: 3 favorites give 30 + 27 * 4 = 138.
                    titleHeight += 27 * (currPluWatchListCount + 1);
                }

                double realHeight = MainContent.Height - MainContent.Padding.Top - MainContent.Padding.Bottom;
                // Converts the height into a fraction of the usable content height, adds 0.005 and
                // rounds to two places. With 500 usable, 138 / 500 + 0.005 = 0.281 rounds to 0.28,
                // which the cap then lowers to 0.27.
                double relSecondTileHeight = (titleHeight / realHeight) + 0.005;
                relSecondTileHeight = Math.Round(relSecondTileHeight, 2);

                if (relSecondTileHeight > 0.27)
                {
                    relSecondTileHeight = 0.27;
                }

                // The top list gets the rest of the 0.55 below the graph, and the flop tile fills
                // to the bottom. With 0.27, the top tile gets 0.28 at 0.45 and the flop tile 0.27
                // at 0.73.
                UpdateTile((ContentView)Tiles[1], 0.55 - relSecondTileHeight, 0.45);
                UpdateTile((ContentView)Tiles[2], relSecondTileHeight, 1.0 - relSecondTileHeight);
            }
        }
    }
}
