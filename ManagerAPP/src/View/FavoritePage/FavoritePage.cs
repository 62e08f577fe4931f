/*
 * Carousel that always holds the company day sales page and adds or removes two more pages as data
 * allows. A products page is inserted first when top/flop sales exist for a relevant day, the
 * sites use unique PLU numbers and a company store is known. A stores page is appended when the
 * company store's site token is __company__. Both decisions rerun on MessagingCenter messages or a
 * setting change, on the main thread, and PagesUpdated is raised after every page added or
 * removed.
 */
using Acr.UserDialogs;
using ManagerAPP.GlobalizationHandler;
using ManagerAPP.GlobalizationHandler.Languages;
using ManagerAPP.Messages;
using ManagerAPP.Model;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;
using ManagerAPP.Products;
using Plugin.Connectivity;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;
using static ManagerAPP.AppSettings;

namespace ManagerAPP
{
    public class FavoritePage : CarouselPageEx
    {
        ContentPage pluPage;
        ContentPage storesPage;

        public event EventHandler PagesUpdated;

        App app = Xamarin.Forms.Application.Current as App;

        //#####################################################################
        // constructors

        public FavoritePage() : base("FavoritePage")
        {
            // Each sites message re-checks whether the stores page should be shown.
            MessagingCenter.Subscribe<DataAvailableMessage>(this, "sites", sender =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    HandleStores();
                });
            });

            // A topflop message without data checks today's rows: if any exist the products page
            // may be shown for today, otherwise it is removed. A message with a date acts only for
            // today, yesterday, and 7 or 8 days back.
            MessagingCenter.Subscribe<DataAvailableMessage>(this, "topflop", sender =>
            {
                if (sender.data == null)
                {
                    var date = app.AppSettings.GastroToday;
                    var topflops = ((App)Xamarin.Forms.Application.Current).DataBase.GetTopFlopPluSales(date);
                    if (topflops != null && topflops.Count() > 0)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            HandleTopFlopPluSales(date);
                        });
                    } else
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            HandleTopFlopPluSales();
                        });
                    }
                } else
                {
                    var date = ((DateTime)sender.data).Date;
                    if (date == app.AppSettings.GastroToday ||
                        date == app.AppSettings.GastroToday.AddDays(-1) ||
                        date == app.AppSettings.GastroToday.AddDays(-7) ||
                        date == app.AppSettings.GastroToday.AddDays(-8))
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            HandleTopFlopPluSales(date);
                        });
                    }
                }
            });

            var daySalesPage = new CompanyDaySalesPage();
            (Xamarin.Forms.Application.Current as App).AppSettings.PropertyChanged += AppSettings_PropertyChanged;

            Children.Add(daySalesPage);
        }

        //#####################################################################
        // event handlers

        private void AppSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
                if (e.PropertyName == "SitesUniquePluNumbers")
                {
                    // Only turning the setting off is handled here, which removes the products
                    // page. After turning it on, the page returns only on a later topflop message
                    // that leads to a call with a date.
                    if (!(Xamarin.Forms.Application.Current as App).AppSettings.SitesUniquePluNumbers)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            HandleTopFlopPluSales();
                        });
                    }
                }
        }

        //#####################################################################
        // methods

        private void HandleStores()
        {
            var displayPage = false;
            var store = app.dataProvider.GetCompanyStore();
            // Only a store whose site token is __company__ shows the stores page; no store or any
            // other token removes it.
            if (store != null && store.sitetoken == "__company__")
            {
                displayPage = true;
            }

            // The remove and add branches exclude each other, so each call makes at most one page
            // change and raises PagesUpdated at most once.
            if(storesPage != null && !displayPage)
            {
                Children.Remove(storesPage);
                storesPage = null;
                
                PagesUpdated?.Invoke(this, EventArgs.Empty);
            }
            if (storesPage == null && displayPage)
            {
                // Appended, so the stores page comes after the other pages.
                Children.Add(storesPage = new CompanyStoresPage());

                PagesUpdated?.Invoke(this, EventArgs.Empty);
            }
        }

        private void HandleTopFlopPluSales(DateTime? date = null)
        {
            var displayPage = false;
            // Called without a date, this always removes the products page.
            if (date != null && date != null
                && (Xamarin.Forms.Application.Current as App).AppSettings.SitesUniquePluNumbers
                && ((App)Xamarin.Forms.Application.Current).dataProvider.GetCompanyStore() != null)
            {
                displayPage = true;
            }

            if(pluPage != null && !displayPage)
            {
                Children.Remove(pluPage);
                pluPage = null;
                
                PagesUpdated?.Invoke(this, EventArgs.Empty);
            }
            if (pluPage == null && displayPage)
            {
                // Inserted at index 0 so the products page comes before the day sales page.
                Children.Insert(0, pluPage = new CompanyProductsPage());
                PagesUpdated?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
