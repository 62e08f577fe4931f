/*
 * Shows the company's sites as a sortable list tile, with each row's figures switchable between
 * sales and open sales. When the tile is attached, it binds the list, builds the five action
 * buttons and subscribes to data messages and settings changes. DisplayStores loads the sites on a
 * worker thread and fills them with figures through UpdateStores. It then sorts them with SortList
 * and swaps them into the bound collection on the main thread. Clearing ItemsSource in
 * TileDetached makes any later or pending load step out early, and the list and sort choices
 * persist in AppSettings.
 */
using System;
using System.Net.Http;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Runtime.Serialization.Json;
using System.ComponentModel;
using Acr.UserDialogs;
using ManagerAPP.Model;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;
using ManagerAPP.GlobalizationHandler.Languages;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.Data;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ManagerAPP
{
    public partial class CompanyStoresView : ContentView, ITile, IPageLifecycle, IPageRemoved
    {
        private static readonly string TAG = "STORESCV";

        #region new members

        /// <summary>
        /// Cached application instance whose AppSettings and dataProvider every load, sort and
        /// navigation step reads.
        /// </summary>
        private App myApplication = (App)Application.Current;
        /// <summary>
        /// Set on the first WillShow so the FavoritePage event handler is hooked up only once,
        /// however often the tile is shown.
        /// </summary>
        private Boolean initialized;
        /// <summary>
        /// Collection bound to lstView; its contents are replaced and reordered only from the main
        /// thread in DisplayStores, or from UI handlers through SortList.
        /// </summary>
        private ObservableCollection<CompanyStoresViewModel> myStores { get; set; }
        /// <summary>
        /// Action buttons in the order InitActionBar creates them, which matches the Actions enum
        /// values; null until TileAttached runs.
        /// </summary>
        public List<ActionButtonModel> actions;

        #endregion new members

        /// <summary>
        /// Each accessor below returns a fixed index of actions and yields null before
        /// InitActionBar has built the list.
        /// </summary>
        private ActionButtonModel actionSortEntries
        {
            get
            {
                // Sort site entries
                if (actions != null)
                {
                    return actions[0];
                }
                return null;
            }
        }

        private ActionButtonModel actionShowSales
        {
            get
            {
                // Show Sales per site
                if (actions != null)
                {
                    return actions[1];
                }
                return null;
            }
        }

        private ActionButtonModel actionShowOpenSales
        {
            get
            {
                // Show Open Sales per site (open invoices)
                if (actions != null)
                {
                    return actions[2];
                }
                return null;
            }
        }

        private ActionButtonModel actionShowWeather
        {
            get
            {
                // Show Weather info per site
                if (actions != null)
                {
                    return actions[3];
                }
                return null;
            }
        }

        private ActionButtonModel actionRefresh
        {
            get
            {
                // Refresh Data (stores, sales per site, open invoices per site, weather info per site)
                if (actions != null)
                {
                    return actions[4];
                }
                return null;
            }
        }

        /// <summary>
        /// Only the empty collection is created here; it is not bound until TileAttached.
        /// </summary>
        public CompanyStoresView()
        {
            myStores = new ObservableCollection<CompanyStoresViewModel>();  // store the sites which should be displayed in the list
            InitializeComponent();
        }

        public void TileAttached(BasePage page)                         // called by BasePage if Tile is added to visual tree
        {

            // set the itemssource after the details section is loaded!!! -- otherwise it will not be displayed
            lstView.ItemsSource = myStores;
            // InitActionBar must run before AddActionButtons, since it creates the list being
            // handed to the page.
            InitActionBar();
            page.ActionBar.AddActionButtons(actions);
            page.ActionBar.IsVisible = true;

            // register to receive messages sent upon sales data available
            MessagingCenter.Subscribe<ManagerAPP.Messages.DataAvailableMessage>(this, "sites", async (sender) =>
            {
                DisplayStores();
            });
            // register to receive messages sent upon projection data available
            MessagingCenter.Subscribe<ManagerAPP.Messages.DataAvailableMessage>(this, "projections", (sender) =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await UpdateStores();
                    // Name sorts do not depend on the figures, so only value-based sorts (above
                    // NameDescending) need a re-sort after the update.
                    if (myApplication.AppSettings.SitesSortingOption > (int)SortingOption.NameDescending)
                    {
                        SortList();
                    }
                });
            });
            (Application.Current as App).AppSettings.PropertyChanged += AppSettings_PropertyChanged;
            // Runs the initial load off the UI thread because DisplayStores blocks on the site
            // query.
            Task.Run(() => DisplayStores());                                       // update displayed values
        }

        void AppSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a currency change triggers a reload, because the displayed amounts depend on
            // it; other setting changes are ignored here.
            if (e.PropertyName == nameof(AppSettings.AppCurrency))
            {
                Task.Run(() => DisplayStores());
            }
        }

        /// <summary>
        /// Each button's handler is passed in; Sales and OpenSales are created with a
        /// selected-state image so they act as a two-way toggle, and the selected one follows
        /// SitesListOption.
        /// </summary>
        private void InitActionBar()
        {
            // Sort site entries
            // Show Sales per site
            // Show Open Sales per site (open invoices)
            // Show Weather info per site
            // RefreshData (stores, sales per site, open invoices per site)

            actions = new List<ActionButtonModel>()
            {
                new ActionButtonModel((int)Actions.SortEntries, AppResources.action_sites_sort, ImageSource.FromFile("action_sort_name_asc.png"), ShowSortingOptions),
                new ActionButtonModel((int)Actions.ShowSales, AppResources.action_sites_show_sales, ImageSource.FromFile("action_show_sales.png"),  ShowSalesList, null, true, ImageSource.FromFile("is_selected_notifier.png")),
                new ActionButtonModel((int)Actions.ShowOpenSales, AppResources.action_sites_show_opensales, ImageSource.FromFile("action_show_opensales.png"), ShowOpenSalesList, ImageSource.FromFile("action_show_opensales_disabled.png"), true, ImageSource.FromFile("is_selected_notifier.png")),
                new ActionButtonModel((int)Actions.ShowWeather, AppResources.action_sites_show_weather, ImageSource.FromFile("action_show_weather.png"), ShowWeatherList, ImageSource.FromFile("action_show_weather_disabled.png"), false),
                new ActionButtonModel((int)Actions.RefreshData, AppResources.action_refresh, ImageSource.FromFile("action_refresh.png"), RefreshList, ImageSource.FromFile("action_refresh_disabled.png"))
            };

            // somehow set the preferences for Action Buttons
            actionShowSales.IsSelected = myApplication.AppSettings.SitesListOption == (int)ListOption.Sales;
            actionShowOpenSales.IsSelected = myApplication.AppSettings.SitesListOption == (int)ListOption.OpenSales;
            // Makes the sort button's icon reflect the stored sorting choice from the start.
            SetSortingIcon();
        }

        /// <summary>
        /// Offers a sort menu whose entries depend on the current list mode. The names and options
        /// arrays are parallel, so the chosen label's index picks the option.
        /// </summary>
        private async void ShowSortingOptions(ActionButtonModel button)
        {
            string[] names = null;
            SortingOption[] options = null;
            if (myApplication.AppSettings.SitesListOption == (int)ListOption.Sales)
            {
                names = new string[] { AppResources.SitesPage_SortNamesAsc, AppResources.SitesPage_SortNamesDesc, AppResources.SitesPage_Sales_SortAsc, AppResources.SitesPage_Sales_SortDesc, AppResources.SitesPage_TrendSales_SortAsc, AppResources.SitesPage_TrendSales_SortDesc, AppResources.SitesPage_Invoices_SortAsc, AppResources.SitesPage_Invoices_SortDesc, AppResources.SitesPage_TotalSales_SortAsc, AppResources.SitesPage_TotalSales_SortDesc };
                options = new SortingOption[] { SortingOption.NameAscending, SortingOption.NameDescending, SortingOption.SalesAscending, SortingOption.SalesDescending, SortingOption.PercentAscending, SortingOption.PercentDescending, SortingOption.InvoicesAscending, SortingOption.InvoicesDescending, SortingOption.TotalSalesAscending, SortingOption.TotalSalesDescending };
            }
            if (myApplication.AppSettings.SitesListOption == (int)ListOption.OpenSales)
            {
                // In open-sales mode the labels map onto different options: the open-sales labels
                // use SalesAscending/Descending, which CompareOpenSales reads from
                // OpenSaleRecord.sales, and the plain sales labels use TotalSales options, which
                // it reads from SaleRecord.salesAmount.
                names = new string[] { AppResources.SitesPage_SortNamesAsc, AppResources.SitesPage_SortNamesDesc, AppResources.SitesPage_OpenSales_SortAsc, AppResources.SitesPage_OpenSales_SortDesc, AppResources.SitesPage_Invoices_SortAsc, AppResources.SitesPage_Invoices_SortDesc, AppResources.SitesPage_Sales_SortAsc, AppResources.SitesPage_Sales_SortDesc };
                options = new SortingOption[] { SortingOption.NameAscending, SortingOption.NameDescending, SortingOption.SalesAscending, SortingOption.SalesDescending, SortingOption.InvoicesAscending, SortingOption.InvoicesDescending, SortingOption.TotalSalesAscending, SortingOption.TotalSalesDescending };
            }
            string results = await UserDialogs.Instance.ActionSheetAsync(AppResources.SitesPage_Sorting_Order, AppResources.cancel, null, null, names);
            // A null result or the cancel label leaves the settings untouched.
            if (results != null && results != AppResources.cancel)
            {
                // Falls back to NameAscending if the returned text matches no label.
                SortingOption settingValue = SortingOption.NameAscending;
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i] == results)
                    {
                        settingValue = options[i];
                        break;
                    }
                }
                // Choosing the current option again does nothing, so the list is neither re-sorted
                // nor scrolled.
                if (myApplication.AppSettings.SitesSortingOption != (int)settingValue)
                {
                    myApplication.AppSettings.SitesSortingOption = (int)settingValue;
                    SetSortingIcon();
                    SortList();
                    // After a new order is applied, the list scrolls back to its first entry.
                    lstView.ScrollTo(myStores.FirstOrDefault(), ScrollToPosition.Start, true);
                }
            }

        }
        /// <param name="sites">List of stores as given by the underlying ObservableCollection or as sorted above</param>
        private void SortList(List<CompanyStoresViewModel> sites = null)
        {
            bool update = sites == null;
            if (sites == null)
            {
                sites = myStores.ToList();
            }
            SortingOption soption = (SortingOption)myApplication.AppSettings.SitesSortingOption;
            ListOption loption = (ListOption)myApplication.AppSettings.SitesListOption;
            sites.Sort(
            (csvm1, csvm2) => {
                // Entries with equal hash codes count as equal straight away, without any value or
                // name comparison.
                if (csvm1.GetHashCode() == csvm2.GetHashCode())
                {
                    return 0;
                }
                int result = 0;
                // Options above NameDescending sort by a figure, and CompareOpenSales or
                // CompareSales is chosen by the current list mode.
                if (soption > SortingOption.NameDescending)
                {
                    // We sort by sales or open sales
                    if (loption == ListOption.OpenSales)
                    {
                        result = CompareOpenSales(csvm1, csvm2, soption);
                    } else {
                        result = CompareSales(csvm1, csvm2, soption);
                    }
                }
                // Equal figures fall back to the view model's own CompareTo, so ties come out in
                // name order; pure name sorts use CompareTo directly.
                if (result == 0 || soption <= SortingOption.NameDescending)
                {
                    result = csvm1.CompareTo(csvm2);
                }
                // Only NameDescending is inverted here; the value comparers already apply their
                // own direction.
                if (soption == SortingOption.NameDescending)
                {
                    return -result;
                }
                return result;
            });
            if (update)
            {
                // Walks the sorted copy and moves each item into its target slot, so positions
                // before i are already final. For example, with [B, A, C] sorted to [A, B, C], A
                // moves from 1 to 0 and then B and C are already in place.
                for (int i = 0; i < sites.Count; i++)
                {
                    int oldIndex = myStores.IndexOf(sites[i]);
                    if (oldIndex != i)
                    {
                        myStores.Move(oldIndex, i);
                    }
                }
            }
        }

        /// <summary>
        /// This ranks the CompanyStoresViewModels according to their open sales
        /// </summary>
        /// <returns>Which is greater.</returns>
        /// <param name="csvm1">The first VM.</param>
        /// <param name="csvm2">The second VM.</param>
        /// <param name="soption">Soption.</param>
        private int CompareOpenSales(CompanyStoresViewModel csvm1, CompanyStoresViewModel csvm2, SortingOption soption)
        {
            // an ascending setting must give less open sales -1
            // a descending setting must give more open sales -1
            // Sorting options are defined so that the option number is even if ascending and odd if descending
            bool ascending = ((int)soption) % 2 == 0;

            // Missing view models or records count as 0, so such sites sort as if their value were
            // zero.
            double val1 = 0.0;
            double val2 = 0.0;
            switch (soption)
            {
                // Open-sale amount, used for the open-sales labels offered in open-sales mode.
                case SortingOption.SalesAscending:
                case SortingOption.SalesDescending:
                    if (csvm1 != null && csvm1.OpenSaleRecord != null)
                    {
                        val1 = csvm1.OpenSaleRecord.sales;
                    }
                    if (csvm2 != null && csvm2.OpenSaleRecord != null)
                    {
                        val2 = csvm2.OpenSaleRecord.sales;
                    }
                    break;
                // In this mode the TotalSales options compare the regular sales amount without
                // projection, matching the plain sales labels offered there.
                case SortingOption.TotalSalesAscending:
                case SortingOption.TotalSalesDescending:
                    if (csvm1 != null && csvm1.SaleRecord != null)
                    {
                        val1 = csvm1.SaleRecord.salesAmount;
                    }
                    if (csvm2 != null && csvm2.SaleRecord != null)
                    {
                        val2 = csvm2.SaleRecord.salesAmount;
                    }
                    break;
                case SortingOption.InvoicesAscending:
                case SortingOption.InvoicesDescending:
                    if (csvm1 != null && csvm1.OpenSaleRecord != null)
                    {
                        val1 = csvm1.OpenSaleRecord.invoices;
                    }
                    if (csvm2 != null && csvm2.OpenSaleRecord != null)
                    {
                        val2 = csvm2.OpenSaleRecord.invoices;
                    }
                    break;
                default:
                // cases relating SortingOption.NameAscending and SortingOption.NameDescending are handled outside
                    break;
            }
            if (val1 == val2)
            {
                return 0;
            }
            // In ascending order the larger value sorts after the smaller; descending flips the
            // sign. For example, 5 vs 3 gives 1 ascending and -1 descending.
            if (ascending)
            {
                return val1 > val2 ? 1 : -1;
            } else
            {
                return val1 > val2 ? -1 : 1;
            }
        }

        /// <summary>
        /// This ranks the CompanyStoresViewModels according to different criteria
        /// </summary>
        /// <returns>Which is greater.</returns>
        /// <param name="csvm1">The first VM.</param>
        /// <param name="csvm2">The second VM.</param>
        /// <param name="soption">Soption.</param>
        private int CompareSales(CompanyStoresViewModel csvm1, CompanyStoresViewModel csvm2, SortingOption soption)
        {
            // an ascending setting must give less sales -1
            // a descending setting must give more sales -1
            // Sorting options are defined so that the option number is even if ascending and odd if descending
            bool ascending = ((int)soption) % 2 == 0;
            double val1 = 0.0;
            double val2 = 0.0;
            switch (soption)
            {
                case SortingOption.SalesAscending:
                case SortingOption.SalesDescending:
                    if (csvm1 != null && csvm1.SaleRecord != null)
                    {
                        val1 = csvm1.SaleRecord.salesAmount;
                    }
                    if (csvm2 != null && csvm2.SaleRecord != null)
                    {
                        val2 = csvm2.SaleRecord.salesAmount;
                    }
                    break;
                case SortingOption.TotalSalesAscending:
                case SortingOption.TotalSalesDescending:
                    if (csvm1 != null && csvm1.SaleRecord != null)
                    {
                        // Total is the realised sales amount plus its projection. For example, 800
                        // plus 200 gives 1000.
                        val1 = csvm1.SaleRecord.salesAmount + csvm1.SaleRecord.projection;
                    }
                    if (csvm2 != null && csvm2.SaleRecord != null)
                    {
                        val2 = csvm2.SaleRecord.salesAmount + csvm2.SaleRecord.projection;
                    }
                    break;
                case SortingOption.InvoicesAscending:
                case SortingOption.InvoicesDescending:
                    if (csvm1 != null && csvm1.SaleRecord != null)
                    {
                        val1 = csvm1.SaleRecord.invoicesCount;
                    }
                    if (csvm2 != null && csvm2.SaleRecord != null)
                    {
                        val2 = csvm2.SaleRecord.invoicesCount;
                    }
                    break;
                case SortingOption.PercentAscending:
                case SortingOption.PercentDescending:
                    // A site without a SaleRecord takes 2000 as its trend, which lands in the
                    // range of 1000 or more handled below.
                    val1 = val2 = 2000.0;
                    if (csvm1 != null && csvm1.SaleRecord != null)
                    {
                        val1 = csvm1.SaleRecord.trend;
                    }
                    if (csvm2 != null && csvm2.SaleRecord != null)
                    {
                        val2 = csvm2.SaleRecord.trend;
                    }
                    // In descending order, values of 1000 or more are negated so they sort last
                    // instead of first. For example, trends 5, 1200 and a missing one (2000)
                    // become 5, -1200 and -2000, ordered 5, -1200, -2000; in ascending order 1200
                    // and 2000 already come last.
                    if (val1 >= 1000.0 && soption == SortingOption.PercentDescending)
                    {
                        val1 = -val1;
                    }
                    if (val2 >= 1000.0 && soption == SortingOption.PercentDescending)
                    {
                        val2 = -val2;
                    }
                    break;
                default:
                // cases relating SortingOption.NameAscending and SortingOption.NameDescending are handled outside
                    break;
            }
            // Equal figures return 0 so SortList can break the tie by name.
            if (val1 == val2)
            {
                return 0;
            }
            if (ascending)
            {
                return val1 > val2 ? 1 : -1;
            } else
            {
                return val1 > val2 ? -1 : 1;
            }
        }

        /// <summary>
        /// Set new icon for the entries sorting order
        /// </summary>
        private void SetSortingIcon()
        {
            //set new sorting order & standard icon
            string iconFile;
            // Maps each of the ten options to its icon; any value outside the enum shows the
            // name-ascending icon.
            switch ((SortingOption)myApplication.AppSettings.SitesSortingOption)
            {
                case SortingOption.NameAscending:
                    iconFile = "action_sort_names_asc";
                    break;
                case SortingOption.NameDescending:
                    iconFile = "action_sort_names_des";
                    break;
                case SortingOption.SalesAscending:
                    iconFile = "action_sort_sales_asc";
                    break;
                case SortingOption.SalesDescending:
                    iconFile = "action_sort_sales_des";
                    break;
                case SortingOption.PercentAscending:
                    iconFile = "action_sort_percent_asc";
                    break;
                case SortingOption.PercentDescending:
                    iconFile = "action_sort_percent_des";
                    break;
                case SortingOption.InvoicesAscending:
                    iconFile = "action_sort_invoices_asc";
                    break;
                case SortingOption.InvoicesDescending:
                    iconFile = "action_sort_invoices_des";
                    break;
                case SortingOption.TotalSalesAscending:
                    iconFile = "action_sort_total_asc";
                    break;
                case SortingOption.TotalSalesDescending:
                    iconFile = "action_sort_total_des";
                    break;

                default:
                    iconFile = "action_sort_names_asc";
                    break;
            }
            // Assigning EnabledImage swaps the icon on the existing sort button in place.
            actionSortEntries.EnabledImage = ImageSource.FromFile(iconFile);
        }

        private void ShowSalesList(ActionButtonModel button)
        {
            // Acts only when switching modes; tapping the already selected button does nothing.
            // myStores is constructed in the constructor, so this check does not stop it in normal
            // use.
            if (!button.IsSelected && myStores != null)
            {
                //set new settings & standard icon
                myApplication.AppSettings.SitesListOption = (int)ListOption.Sales;
                button.IsSelected = true;
                actionShowOpenSales.IsSelected = false;
                foreach (CompanyStoresViewModel cvm in myStores)
                {
                    // Re-applies each row's stored record with the visible flag set, so rows show
                    // sales figures without reloading data.
                    cvm.SetSales(cvm.SaleRecord, true);
                }
                // Name orders do not change between modes, so only a figure-based sort is
                // re-applied.
                if (myApplication.AppSettings.SitesSortingOption > (int)SortingOption.NameDescending)
                {
                    SortList();
                }
            }
        }

        private void ShowOpenSalesList(ActionButtonModel button)
        {
            if (!button.IsSelected && myStores != null)
            {
                bool changedSortingOption = false;
                SortingOption soption = (SortingOption)myApplication.AppSettings.SitesSortingOption;
                // Only Name, Sales and Invoices sorts carry over to open-sales mode. Percent and
                // TotalSales settings are reset to NameAscending.
                if (soption != SortingOption.InvoicesAscending && soption != SortingOption.InvoicesDescending && soption != SortingOption.NameAscending && soption != SortingOption.NameDescending && soption != SortingOption.SalesAscending && soption != SortingOption.SalesDescending)
                {
                    // the last sorting option was a trend sorting which is unreasonable for open sales
                    // set a default sorting
                    soption = SortingOption.NameAscending;
                    changedSortingOption = true;
                }
                // Stores the list mode and the sorting option together in one call.
                myApplication.AppSettings.SetSitesOptions((int)ListOption.OpenSales, (int)soption);
                button.IsSelected = true;
                actionShowSales.IsSelected = false;

                foreach (CompanyStoresViewModel cvm in myStores)
                {
                    cvm.SetOpenSale(cvm.OpenSaleRecord, true);
                }
                // The icon is updated only when the sort was reset, since otherwise the stored
                // option is unchanged.
                if (changedSortingOption) { 
                    // we have experienced a switch from Sales to OpenSales
                    // thus we have to switch the Sorting icon, too
                    SetSortingIcon();
                }
                // A reset to NameAscending still re-sorts, because the current order came from a
                // figure-based sort.
                if (changedSortingOption || myApplication.AppSettings.SitesSortingOption > (int)SortingOption.NameDescending)
                { 
                    SortList();
                }
            }
        }

        private void ShowWeatherList(ActionButtonModel button)
        {
        }

        private void RefreshList(ActionButtonModel button)
        {
            // Same full reload as the initial one, started off the UI thread.
            Task.Run(() => DisplayStores());
        }

        #region ITile API

        /// <summary>
        /// Undoes every subscription made in TileAttached and WillShow. It assumes MainPage is a
        /// FavoritePage, because the cast throws otherwise.
        /// </summary>
        public void TileDetached(BasePage page)                 // called by BasePage: the Tile is removed from the visual tree
        {                                                       // cleanup as much memory as possible!!
            MessagingCenter.Unsubscribe<ManagerAPP.Messages.DataAvailableMessage>(this, "sites");
            MessagingCenter.Unsubscribe<ManagerAPP.Messages.DataAvailableMessage>(this, "projections");
            ((FavoritePage)(Application.Current.MainPage)).PagesUpdated -= Favpage_PagesUpdated;
            (Application.Current as App).AppSettings.PropertyChanged -= AppSettings_PropertyChanged;
            // free the memory
            lstView.ItemsSource = null;
        }

        /// <summary>
        /// Rebuilds the whole list: sites are fetched synchronously, turned into view models,
        /// filled with figures, sorted, and then swapped into myStores on the main thread.
        /// </summary>
        async void DisplayStores()
        {
            // A null ItemsSource means the tile is not attached or has been detached, so nothing
            // is loaded.
            if (lstView.ItemsSource == null)
            {
                return;
            }
            IEnumerable<Site> sites = myApplication.dataProvider.GetAllSites().Result;
            var storeModels = new List<CompanyStoresViewModel>(sites.Count());
            foreach (Site site in sites)
            {
                // Skips the "__company__" entry, which WillShow uses for the company-wide
                // open-sales check.
                if (site.sitetoken == "__company__")
                {
                    // skip the company 'site'
                    continue;
                }
                storeModels.Add(new CompanyStoresViewModel(site));
            }
            // With ConfigureAwait(false) the rest may run on a pool thread, so the UI collection
            // is only touched inside BeginInvokeOnMainThread below.
            await UpdateStores(storeModels.AsEnumerable()).ConfigureAwait(false);
            // Sorts the new local list rather than myStores, so the bound collection is rebuilt in
            // its final order.
            SortList(storeModels);
            Device.BeginInvokeOnMainThread(() =>
            {
                // Checked again because the tile may have been detached while the data was
                // loading.
                if (lstView.ItemsSource != null)
                {
                    myStores.Clear();
                    // Below the Basic licence level, only the first site after sorting is kept.
                    // For example, five sites are reduced to one.
                    if (myApplication.AppSettings.Licence < ContractType.Basic && storeModels.Count > 1)
                    {
                        storeModels.RemoveRange(1, (storeModels.Count - 1));
                    }
                    foreach (CompanyStoresViewModel sim in storeModels)
                    {
                        myStores.Add(sim);
                    }
                }
            });
            
        }

        /// <summary>
        /// Fills sales and open-sale figures into the given view models, or into myStores when none
        /// are given. Each record is matched to a site by its token.
        /// </summary>
        async Task UpdateStores(IEnumerable<CompanyStoresViewModel> stores = null)
        {
            if (lstView.ItemsSource == null)
            {
                return;
            }
            DateTime date = myApplication.AppSettings.GastroNow;
            // Sales totals are requested for the day of AppSettings.GastroNow, formatted for the
            // API.
            IEnumerable<SumSale> sumSales = await myApplication.dataProvider.GetAllSumSales(Localize.formatApiDate(date));
            IEnumerable<OpenSaleRecord> openSaleRecords = myApplication.dataProvider.GetOpenSales();
            bool showSales = myApplication.AppSettings.SitesListOption == (int)ListOption.Sales;
            bool showOpenSales = myApplication.AppSettings.SitesListOption == (int)ListOption.OpenSales;
            foreach (CompanyStoresViewModel storeViewModel in stores == null ? myStores.AsEnumerable() : stores)
            {
                // This assumes that the SumSale records of those stores, that should be paired with a
                // store view model is a subset of sumSales.
                SumSale sumSale = sumSales.FirstOrDefault(sumsale => sumsale.storeId == storeViewModel.SiteToken);
                // The flag tells each view model whether sales are the mode currently shown; open
                // sales get the matching flag below.
                storeViewModel.SetSales(sumSale, showSales);
                OpenSaleRecord openSaleRecord = openSaleRecords.FirstOrDefault(os => os.siteid == storeViewModel.SiteToken);
                storeViewModel.SetOpenSale(openSaleRecord, showOpenSales);
            }
        }


        /// <summary>
        /// Selecting a row opens a detail page for that site, chosen by the current list mode,
        /// unless the row is marked ShowNoLicence.
        /// </summary>
        private async void OnSelected(object sender, SelectedItemChangedEventArgs args)     //when user selects a line
        {
            // Clearing SelectedItem at the end raises this event again with null, and this check
            // ignores it.
            if (args.SelectedItem == null)
            {
                return;
            }
            AppSettings appSettings = ((App)Application.Current).AppSettings;
            if (!((CompanyStoresViewModel)args.SelectedItem).ShowNoLicence)
            {
                appSettings.SelectedSite = ((CompanyStoresViewModel)args.SelectedItem).SiteToken;
                // set date range to selected
                string date = Localize.formatApiDate(appSettings.GastroNow);
                // The detail page opens on a single day, namely the GastroNow date.
                appSettings.SetSelectedDateRange(date, ReviewPeriod.DAY);
                if (appSettings.SitesListOption == (int)ListOption.Sales)
                {
                    await ((App)Application.Current).PushPageModalAsync(new SecondLevelControlPage(SecondLevelControlPage.PageType.Sales), true);
                } else
                if (appSettings.SitesListOption == (int)ListOption.OpenSales)
                {
                    await ((App)Application.Current).PushPageModalAsync(new OpenInvoicesPage(null), true);
                }
            }
            // Clearing the selection lets the same row be tapped again, and also runs for rows
            // marked ShowNoLicence.
            lstView.SelectedItem = null;
        }

        #endregion ITile API

        #region IPageLifecycle

        public void WillShow()
        {
            /* called before the VisualElement is displayed
             * It hooks up the page indicator once and, if there are no open sales, switches back to the sales list or disables the "Open Sales" button.
             */
            if (!initialized)
            {
                initialized = true;

                // Look in the page to get handle of the underlying FavoritePage
                FavoritePage favpage = Application.Current.MainPage as FavoritePage;
                if (favpage != null)
                {
                    favpage.PagesUpdated += Favpage_PagesUpdated;
                    // Called once straight away so the page indicator is correct before any
                    // PagesUpdated event arrives.
                    Favpage_PagesUpdated(favpage, EventArgs.Empty);
                }
            }
            // Looks up the company-wide open-sale record to decide whether the open-sales mode is
            // available.
            OpenSaleRecord openSaleRecord = myApplication.dataProvider.GetOpenSale("__company__");
            if (openSaleRecord == null || openSaleRecord.sales == 0.0)
            {
                // Back to the sales data! There are no open sales!
                if (actionShowOpenSales.IsSelected)
                {
                    // Switches back to sales mode and returns, so on this call the open-sales
                    // button stays enabled; the next WillShow with no open sales disables it.
                    ShowSalesList(actionShowSales);
                    return;
                }
                actionShowOpenSales.IsEnabled = false;
            }
            else
            {
                actionShowOpenSales.IsEnabled = true;
            }

        }

        /// <summary>
        /// Sizes the page indicator to the FavoritePage's child count and marks the last page as
        /// the current one.
        /// </summary>
        private void Favpage_PagesUpdated(object sender, EventArgs e)
        {
            FavoritePage favpage = sender as FavoritePage;
            pageIndicator.PageCount = favpage.Children.Count;
            pageIndicator.SelectedPage = favpage.Children.Count - 1;
        }

        public void DidShow()
        {
        }

        public void WillHide()
        {
        }

        public void DidHide()
        {
        }

        #endregion

        public void DidRemove()
        {
        }

        /// <summary>
        /// Values equal the indexes used by the action accessors and the order of the list in
        /// InitActionBar.
        /// </summary>
        private enum Actions
        {
            SortEntries = 0,
            ShowSales = 1,
            ShowOpenSales = 2,
            ShowWeather = 3,
            RefreshData = 4
        }

        /// <summary>
        /// Stored as an int in AppSettings.SitesListOption, which decides which figures rows show
        /// and which page a selection opens.
        /// </summary>
        private enum ListOption
        {
            Sales = 0,
            OpenSales = 1
        }

        /// <summary>
        /// Stored as an int in AppSettings.SitesSortingOption. Ascending members must keep even
        /// values and descending ones odd, and the two name options must stay lowest, because the
        /// comparers test parity and everything above NameDescending sorts by figures.
        /// </summary>
        private enum SortingOption
        {
            NameAscending = 0,
            NameDescending = 1,
            SalesAscending = 2,
            SalesDescending = 3,
            PercentAscending = 4,
            PercentDescending = 5,
            InvoicesAscending = 6,
            InvoicesDescending = 7,
            TotalSalesAscending = 8,
            TotalSalesDescending = 9
        }
    }    
}
