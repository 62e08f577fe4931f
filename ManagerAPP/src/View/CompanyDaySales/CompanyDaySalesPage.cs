/*
 * Shows a company's sales for one day, with a summary tile above a chart tile. The constructor
 * subscribes to background-task changes, app-setting changes and theme changes. Background-task
 * actions open, relabel or close a progress overlay, tracked in progressDialogView. The summary
 * tile's flip command fades the content and switches the date on both tiles in turn, guarded by
 * flipIsRunning.
 */
using ManagerAPP.Model;
using ManagerAPP.Model.ObvivoDataManager;
using System;
using Xamarin.Forms;
using System.ComponentModel;
using ManagerAPP.GlobalizationHandler.Languages;

namespace ManagerAPP
{
    public class CompanyDaySalesPage : BasePage
    {
        /// <summary>
        /// Non-null only while an overlay opened by this page is shown. It doubles as the flag that
        /// stops a second overlay and lets later task actions update its text.
        /// </summary>
        ProgressDialogView progressDialogView;
        App app = (App)App.Current;
        /// <summary>
        /// True while a flip animation runs, so flip requests during it are ignored.
        /// </summary>
        bool flipIsRunning;

        public CompanyDaySalesPage() : base("MainPage")
        {
            Content.BackgroundColor = AppColor.S100;
            MenuBar.BindingContext = new CompanyMenuBarViewModel("mbCompanyTodayOverview", null);

            // Order matters: the rest of the class treats Tiles[0] as the summary tile and
            // Tiles[1] as the chart tile.
            AddTile(new DaySalesCompleteView(), TilePosition.Top);
            AddTile(new DaySalesChartView(), TilePosition.Bottom);
            ((DaySalesCompleteView)Tiles[0]).FlipPageCommand = new Command(FlipPage);

            app.dataProvider.BackgroundTask.OnBackgroundTaskActionChanged += OnBackgroundTaskActionChanged;
            app.AppSettings.PropertyChanged += App_PropertyChanged;
            app.ThemeManager.ThemeChanged += OnThemeChanged;
        }

        void OnThemeChanged(object sender, EventArgs e)
        {
            Content.BackgroundColor = AppColor.S100;
            (MenuBar.BindingContext as CompanyMenuBarViewModel)?.OnThemeChanged();
            MenuBar.OnThemeChanged();

            // The summary tile is replaced with a new instance rather than restyled, so its flip
            // command must be wired again below.
            RemoveTile(Tiles[0], replace: true);
            AddTile(new DaySalesCompleteView(), TilePosition.Top);
            ((DaySalesCompleteView)Tiles[0]).FlipPageCommand = new Command(FlipPage);
        }

        void App_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only currency changes are forwarded; every other setting change is ignored here.
            if (e.PropertyName == "AppCurrency")
            {
                var viewModel = Tiles[0].BindingContext as CompanyDaySalesCompleteViewModel;
                viewModel.CurrencyChanged();
            }
        }

        void FlipPage()
        {
            CompanyDaySalesCompleteViewModel viewModel = (CompanyDaySalesCompleteViewModel)Tiles[0].BindingContext;
            // A flip starts only when none is running and the view model reports the flip as
            // available.
            if (!flipIsRunning && viewModel.IsFlipPageVisible)
            {
                flipIsRunning = true;
                Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
                {
                    // The summary tile's date is toggled while the content is almost hidden, then
                    // the chart's toggle is awaited; the flag clears only after all steps finish.
                    await MainContent.FadeTo(0.1, 250);
                    ((DaySalesCompleteView)Tiles[0]).ToggleDate();
                    MainContent.Opacity = 0.1;
                    await MainContent.FadeTo(1.0, 350);
                    await ((DaySalesChartView)Tiles[1]).ToggleDate();
                    MainContent.RotationY = 0;
                    flipIsRunning = false;
                });
            }
        }
    
        void OnBackgroundTaskActionChanged(
            object sender, BackgroundTaskActionChangedEventArgs e)
        {
            switch (e.BackgroundTaskAction)
            {
                case BackgroundTaskAction.Sleeping:
                    {
                        // Only an overlay this page created is hidden, and clearing the field lets
                        // the next loading cycle show a new one.
                        if (progressDialogView != null)
                        {
                            MainContentHideOverlay();
                            progressDialogView = null;
                        }
                    }
                    break;
                case BackgroundTaskAction.LoadingSites:
                    {
                        // The overlay is needed when data has not been loaded yet, or when the
                        // company store exists but has no summed sale for today. If no company
                        // store is found, loaded data is taken as enough.
                        bool showOverlay = !app.AppSettings.DataLoaded;
                        if (!showOverlay)
                        {
                            ManagerAPP.Model.ObvivoDataManager.DataBaseEntities.Site companyStore = app.dataProvider.GetCompanyStore();
                            if (companyStore != null)
                            {
                                var sales = app.dataProvider.GetSumSale(companyStore.sitetoken,
                                    Localize.formatApiDate(DateTime.Today));
                                if (sales == null)
                                {
                                    showOverlay = true;
                                }
                            }
                        }

                        // The null check keeps repeated LoadingSites events from stacking
                        // overlays.
                        if (showOverlay && progressDialogView == null)
                        {
                            progressDialogView = new ProgressDialogView(null);
                            progressDialogView.SetProgressText(AppResources.load_branch_list);
                            MainContentShowOverlay(progressDialogView, Color.Transparent, 1);
                        }
                    }
                    break;
                case BackgroundTaskAction.LoadingCompareData:
                    {
                        if (progressDialogView != null)
                        {
                            progressDialogView.SetProgressText(AppResources.load_compare_data);
                        }
                    }
                    break;
                // Any other action only relabels an existing overlay and never opens one.
                default:
                    {
                        if (progressDialogView != null)
                        {
                            progressDialogView.SetProgressText(AppResources.load_daily_data);
                        }
                    }
                    break;
            }
        }
    }
}
