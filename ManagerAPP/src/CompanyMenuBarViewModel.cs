/*
 * Drives the menu bar of company and site pages: it shows the site name as the title, a sales
 * trend with an icon and text, the last sync time and an offline state. Data arrive through
 * MessagingCenter notices for sites, projections and last sync, each handled on the main thread,
 * and through the app's server connectivity event. While offline the trend is hidden and its
 * visibility is kept in prevShowTrend, so trend updates that arrive meanwhile change only that
 * saved value. Dispose must be called to drop the subscriptions and the app event handler, which
 * otherwise keeps this instance reachable from the app.
 */
using System;
using ManagerAPP.GlobalizationHandler.Languages;
using ManagerAPP.Messages;
using ManagerAPP.Model;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;
using Xamarin.Forms;

namespace ManagerAPP
{
    class CompanyMenuBarViewModel : MenuBarViewModel
    {
        public CompanyMenuBarViewModel(String title, string siteid = null) : base(" ", " ")
        {
            _dataProvider = ((App)Application.Current).dataProvider;
            pageTitle = title;
            sitetoken = null;
            this.siteid = siteid;

            MessagingCenter.Subscribe<DataAvailableMessage>(this, "sites", (sender) =>
            {
                Device.BeginInvokeOnMainThread(UpdateSite);
            });

            MessagingCenter.Subscribe<DataAvailableMessage>(this, "projections", (sender) =>
            {
                Device.BeginInvokeOnMainThread(UpdateTrend);
            });

            MessagingCenter.Subscribe<DataAvailableMessage>(this, "lastsync", (sender) =>
            {
                // The notice must carry a DateTime in data; it is read before switching to the
                // main thread.
                DateTime lastSync = (DateTime)sender.data;
                Device.BeginInvokeOnMainThread(() => UpdateLastSync(lastSync));
            });

            // Connectivity is read before the first site update, so IsOffline and the trend
            // visibility start in the right state.
            serverConnectivity = ((App)Application.Current).ServerConnectivity;
            ((App)Application.Current).OnServerConnectivityChanged += OnServerConnectivityChanged;
            UpdateServerConnectivity();
            
            ShowOfflineHint = new Command(OnClickOffline);

            // The site is loaded once here as well as whenever a sites notice arrives.
            UpdateSite();
        }

        public override Color BackgroundColor
        {
            get
            {
                // The company view, and a site that has not loaded yet, use the tint colour; a
                // specific site uses a different palette colour.
                return (!string.IsNullOrEmpty(sitetoken) && sitetoken != "__company__") ? AppColor.P_0 : AppColor.TINT;
            }
        }

        public void OnThemeChanged()
        {
            RaisePropertyChanged("BackgroundColor");
        }

        public override void Dispose()
        {
            // Clearing the provider makes the update methods return early if a queued main-thread
            // callback still runs after disposal.
            _dataProvider = null;
            MessagingCenter.Unsubscribe<DataAvailableMessage>(this, "sites");
            MessagingCenter.Unsubscribe<DataAvailableMessage>(this, "projections");
            MessagingCenter.Unsubscribe<DataAvailableMessage>(this, "lastsync");
            ((App)Application.Current).OnServerConnectivityChanged -= OnServerConnectivityChanged;
            base.Dispose();
        }

        private void UpdateSite()
        {
            if (_dataProvider == null) return;

            string oldSitetoken = sitetoken;
            Site currentSite;

            // Without a siteid the company store is shown.
            if (string.IsNullOrEmpty(siteid)) {
                currentSite = _dataProvider.GetCompanyStore();
            } else {
                currentSite = _dataProvider.GetSite(siteid);
            }

            // A missing site is shown as the company, with the localized company title.
            if (currentSite == null || currentSite.sitetoken == "__company__")
            {
                sitetoken = "__company__";
                Title = Localize.GetString("company");
            }
            else
            {
                sitetoken = currentSite.sitetoken;
                if (!string.IsNullOrWhiteSpace(currentSite.site))
                {
                    Title = currentSite.site;
                }
                else
                {
                    // A site without a name falls back to its street and house number.
                    Title = currentSite.street + " " + currentSite.streetno;
                }
            }

            // The trend is refreshed only when a site was found; otherwise the previous trend
            // stays.
            if (currentSite != null) {
                UpdateTrend();
            }

            // BackgroundColor depends on sitetoken, so it is raised only when the token actually
            // changed.
            if (oldSitetoken != sitetoken)
            {
                RaisePropertyChanged("BackgroundColor");
            }
        }

        private void UpdateTrend()
        {
            if (_dataProvider == null) return;

            var app = Application.Current as App;

            var today = app.AppSettings.GastroNow;
        
            // The summary is looked up by the current site token and by the app's current date,
            // formatted for the API.
            SumSale sumsale = _dataProvider.GetSumSale(sitetoken, Localize.formatApiDate(today));
            // 1000.0 is the value that marks a missing trend in UpdateTrendProperties.
            UpdateTrendProperties(sumsale == null ? 1000.0 : sumsale.trend);

            // The sync time is shifted by the day-break hours from the app settings before it is
            // shown; without a summary the info line is blanked.
            if (sumsale != null)
                UpdateLastSync(sumsale.lastSync.AddHours(app.AppSettings.GastroDayBreak));
            else
                UpdateLastSync();
        }

        public void UpdateTrendProperties(double trend)
        {
            if (trend == 1000) // no trend available
            {
                // While offline the trend stays hidden, and only the visibility to restore later
                // is changed.
                if (IsOffline)
                {
                    prevShowTrend = false;
                }
                else
                {
                    HasTrend = false;
                }
            }
            else
            {
                // Large values drop the decimal: 12.34 shows as 12% and -15.6 as -16%, while 3.46
                // shows as 3.5%.
                if (Math.Abs(trend) >= 10.0)
                    TrendText = $"{Math.Round(trend):F0}%";
                else
                    TrendText = $"{Math.Round(trend, 1):F1}%";

                // Changes within half a percent either way, e.g. 0.4 or -0.5, get the sideways
                // icon.
                if (trend > 0.5)
                {
                    TrendImage = "icon_mb_trend_up.png";
                }
                else if (trend < (-0.5))
                {
                    TrendImage = "icon_mb_trend_down.png";
                }
                else
                {
                    TrendImage = "icon_mb_trend_side.png";
                }

                TrendTextColor = AppColor.S100;

                if (IsOffline)
                {
                    prevShowTrend = true;
                }
                else
                {
                    HasTrend = true;
                }
            }            
        }

        private void UpdateLastSync(DateTime? lastsync = null)
        {
            if (_dataProvider == null)
                return;

            if (lastsync == null)
            {
                Info = " ";
                return;
            }

            // Hour and minute are zero-padded after the localized label, e.g. 9:05 shows as 09:05.
            Info = string.Format("{0} {1:D2}:{2:D2}", AppResources.menubar_lastSync, lastsync.Value.Hour, lastsync.Value.Minute);
        }

        private async void OnClickOffline(object sender)
        {
            BasePage topPage = ((App)Xamarin.Forms.Application.Current).TopPage;
            if (topPage != null)
            {
                // Unauthorised gets its own connection message; every other state is mapped to an
                // error text by the app.
                if (serverConnectivity == ServerConnectivity.Unauthorised)
                {
                    await topPage.DisplayAlert(AppResources.com_err_connect_title, AppResources.com_error_connecting, AppResources.ok);
                } else
                {
                    await topPage.DisplayAlert(AppResources.com_err_dialog_title, App.MapServerConnectivityToErrMsg(serverConnectivity), AppResources.ok);
                }                
            }
        }

        private void OnServerConnectivityChanged(object sender, ServerConnectivityChangedEventArgs e)
        {
            serverConnectivity = e.ServerConnectivity;
            UpdateServerConnectivity();
        }

        private void UpdateServerConnectivity()
        {
            // Any state other than Authorised counts as offline.
            bool offline = serverConnectivity != ServerConnectivity.Authorised;
            if (IsOffline != offline)
            {
                // Going offline saves the current trend visibility and hides the trend; coming
                // back restores the saved value, which trend updates may have changed in the
                // meantime.
                if (offline)
                {
                    prevShowTrend = HasTrend;
                    HasTrend = false;
                } else
                {
                    HasTrend = prevShowTrend;
                }
                IsOffline = offline;
            }
        }

        /// <summary>
        /// Trend visibility to restore when the server connection returns.
        /// </summary>
        private bool prevShowTrend;

        private DataProvider _dataProvider;
        private string pageTitle;
        private string sitetoken;
        private string siteid;

        ServerConnectivity serverConnectivity;
    }
}
