/*
 * Hosts a carousel of four chart pages (sales, invoices, average per operator, average per
 * invoice), each with an action bar, and fills them from a background sales query. WillShow builds
 * the pages while the page state is Init, and DidShow then calls RefreshData. RefreshData starts a
 * QuerySalesHelper that reports back through QuerySalesProgress and QuerySalesResult; those
 * callbacks update the progress dialog, set which action buttons are enabled, push the data into
 * the pages through UpdatePages and hide the overlay. On iOS all four pages are carousel children.
 * On other platforms they are kept in savedPages and only one of them is a child, so every loop
 * over the pages first checks which collection is in use. DidHide tears the setup down and returns
 * to Init, so the next show rebuilds everything.
 */
using ManagerAPP.Model;
using ManagerAPP.GlobalizationHandler.Languages;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Xamarin.Forms;
using Syncfusion.SfBusyIndicator.XForms;

namespace ManagerAPP
{
    public class SecondLevelControlPage : CarouselPageEx, QuerySalesListener
    {
        /// <summary>
        /// Values 0 to 3 match the order in which InitPages adds the pages, and they are used
        /// directly as indexes into Children or savedPages. None means no page is pending an
        /// initial refresh.
        /// </summary>
        public enum PageType
        {
            None = -1,
            Sales,
            Invoices,
            AverageOperator,
            AverageInvoices,
        }

        /// <summary>
        /// Each value equals its model's position in the actions list, and the accessor properties
        /// below rely on that order.
        /// </summary>
        public enum ActionMenuButtons
        {
            Mainpage = 0,
            BackTimePeriod = 1,
            Operators = 2,
            Products = 3,
            SelectTimeperiod = 4,
            Refresh = 5,
        }

        App app;
        CompanyMenuBarViewModel menuBarViewModel;
        PageType firstPage;
        /// <summary>
        /// Only the newest query and its dialog are held here. UpdateSales compares them by
        /// reference to tell whether a newer query or a result has replaced them.
        /// </summary>
        private QuerySalesHelper querySalesHelper;
        private ProgressDialogView progressDialogView;
        List<ActionButtonModel> actions;

        public SecondLevelControlPage(PageType page = PageType.Sales) : base("SecondLevelControlPage")
        {
            firstPage = page;
            pageState = PageLifecyleState.Init;

            this.app = (App)Application.Current;
        }

        /// <summary>
        /// These return null once DidRemove has cleared actions, so callbacks that arrive after
        /// teardown can test for null.
        /// </summary>
        ActionButtonModel actionBackTimePeriod { get { return actions != null ? actions[1] : null; } }
        ActionButtonModel actionOperators { get { return actions != null ? actions[2] : null; } }
        ActionButtonModel actionProducts { get { return actions != null ? actions[3] : null; } }
        ActionButtonModel actionSelectTimePeriod { get { return actions != null ? actions[4] : null; } }
        ActionButtonModel actionRefresh { get { return actions != null ? actions[5] : null; } }

        /// <summary>
        /// Reacts only to SelectedDateRange. It disables the back button, clears the visible page
        /// with null data, and then starts a new query for the new range, all on the main thread
        /// because it changes UI state.
        /// </summary>
        void OnAppSettingsChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == "SelectedDateRange")
            {
                Device.BeginInvokeOnMainThread(async () => {
                    if (actionBackTimePeriod != null)
                    {
                        actionBackTimePeriod.IsEnabled = false;
                    }
                    await UpdatePages(app.AppSettings.SelectedSite, app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null, null, null, true);
                    this.RefreshData();
                });
            }
        }

        private void InitPages()
        {
            Logger.T("UI", "creating pages ...");

            // DidRemove removes this handler again. InitPages runs again after each return to
            // Init, so the pairing keeps the handler from being attached twice.
            this.app.AppSettings.PropertyChanged += OnAppSettingsChanged;
            if (Device.OS == TargetPlatform.iOS)
            {
                this.Children.Add(new SalesPeriodPage(0, false));
                this.Children.Add(new InvoicesPeriodPage(1));
                this.Children.Add(new AvgSalesOperatorPeriodPage(2));
                this.Children.Add(new AvgSalesInvoicePeriodPage(3));
            }
            else
            {
                // Only the requested page becomes a carousel child here; the other three stay in
                // savedPages.
                this.savedPages = new List<Element>(this.Children);

                this.savedPages.Add(new SalesPeriodPage(0, false));
                this.savedPages.Add(new InvoicesPeriodPage(1));
                this.savedPages.Add(new AvgSalesOperatorPeriodPage(2));
                this.savedPages.Add(new AvgSalesInvoicePeriodPage(3));

                if (firstPage == PageType.None)
                {
                    this.Children.Add((ContentPage) this.savedPages[0]);
                }
                else
                {
                    // The enum value is the list index; for example, Invoices (1) selects the
                    // InvoicesPeriodPage.
                    this.Children.Add((ContentPage) this.savedPages[(int) firstPage]);
                }
            }

            // Both steps loop over the pages, so they must run after the pages have been created.
            InitMenuBar();
            InitActionBar();

            Logger.T("UI", "... pages created");
        }

        public override void WillShow()
        {
            // First show after Init: build the pages, select the requested one, show its action
            // bar, put a busy indicator over it, and reset its chart with null data before any
            // query runs.
            if (pageState == PageLifecyleState.Init)
            {
                InitPages();
                // On other platforms the only child is already the requested page, so CurrentPage
                // is set only on iOS.
                if (this.savedPages == null)
                {
                    this.CurrentPage = this.Children[(int) firstPage];
                }
                ((ColumnChartGridBasePage) this.CurrentPage).ActionBar.IsVisible = true;

                ((ColumnChartGridBasePage) this.CurrentPage).ShowOnTop(new SfBusyIndicator
                {
                    TextColor = AppColor.TINT,
                    Duration = 5.0f,
                    AnimationType = AnimationTypes.HorizontalDotedCircle,
                    ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64),
                    ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64),
                }, 
                     new Rectangle(0.5, 0.3, 64.0, 64.0), 
                    AbsoluteLayoutFlags.PositionProportional);
                ((ColumnChartGridBasePage) this.CurrentPage).updateModel(app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null, null, null);
            }

            base.WillShow();
        }

        public override void DidShow()
        {
            // firstPage is not None only on the first show after initialisation. Setting it to
            // None makes the query run once per rebuild, not on every show.
            base.DidShow();
            if (firstPage != PageType.None)
            {
                firstPage = PageType.None;
                RefreshData();
            }
        }

        public override void DidHide()
        {
            base.DidHide();

            // While the app sleeps, everything is kept as it is. Otherwise the index of the
            // current page is stored so the next WillShow can select it again, and then everything
            // is torn down.
            if (!app.IsSleeping)
            {
                this.firstPage = (PageType) this.Children.IndexOf(this.CurrentPage);

                DidRemove();
                pageState = PageLifecyleState.Init;
            }
        }

        /// <summary>
        /// Any previous view model is disposed first. One new model is then shared as the menu-bar
        /// binding context of every BasePage.
        /// </summary>
        private void InitMenuBar()
        {
            if (menuBarViewModel != null)
            {
                menuBarViewModel.Dispose();
            }
            menuBarViewModel = new CompanyMenuBarViewModel("????????", app.AppSettings.SelectedSite);
            if (this.savedPages == null)
            {
                foreach (ContentPage page in this.Children)
                {
                    if (page is BasePage)
                    {
                        ((BasePage) page).MenuBar.BindingContext = menuBarViewModel;
                    }
                }
            }
            else
            {
                foreach (Element page in this.savedPages)
                {
                    if (page is BasePage)
                    {
                        ((BasePage) page).MenuBar.BindingContext = menuBarViewModel;
                    }
                }
            }
        }

        void InitActionBar()
        {
            // Six models in ActionMenuButtons order. Back period, operators and products start
            // disabled until QuerySalesResult sets them; the same model objects are handed to
            // every page's action bar.
            actions = new List<ActionButtonModel>
            {
                new ActionButtonModel((int)ActionMenuButtons.Mainpage, Localize.GetString("action_home"),
                    ImageSource.FromFile("action_back.png"), ShowMainPage),
                new ActionButtonModel((int)ActionMenuButtons.BackTimePeriod, Localize.GetString("week"),
                    ImageSource.FromFile("action_back_time_period.png"), 
                    ShowPreviousTimePeriod,
                    ImageSource.FromFile("action_back_time_period_disabled.png"), false),
                new ActionButtonModel((int)ActionMenuButtons.Operators, Localize.GetString("operators"),
                    ImageSource.FromFile("action_operators.png"),
                    ShowOperatorsPage,
                    ImageSource.FromFile("action_operators_disabled.png"), false),
                new ActionButtonModel((int)ActionMenuButtons.Products, Localize.GetString("products"),
                    ImageSource.FromFile("action_products.png"),
                    ShowProductsPage,
                    ImageSource.FromFile("action_products_disabled.png"), false),
                new ActionButtonModel((int)ActionMenuButtons.SelectTimeperiod, Localize.GetString("action_timeperiod"),
                    ImageSource.FromFile("action_select_time_period.png"),
                    ShowTimePeriodPopupMenu,
                    ImageSource.FromFile("action_select_time_period_disabled.png")),
                new ActionButtonModel((int)ActionMenuButtons.Refresh, Localize.GetString("action_refresh"),
                    ImageSource.FromFile("action_refresh.png"), Refresh, ImageSource.FromFile("action_refresh_disabled.png")),
            };

            if (this.savedPages == null)
            {
                foreach (ContentPage page in this.Children)
                {
                    if (page is BasePage)
                    {
                        ((BasePage) page).ActionBar.AddActionButtons(actions);
                    }
                }
            }
            else
            {
                foreach (Element page in this.savedPages)
                {
                    if (page is BasePage)
                    {
                        ((BasePage) page).ActionBar.AddActionButtons(actions);
                    }
                }
            }
        }

        void ShowMainPage(ActionButtonModel action)
        {
            // Closes this modal page.
            Navigation.PopModalAsync();
        }

        void ShowOperatorsPage(ActionButtonModel action)
        {
            // Each tap pushes a new OperatorsPage instance.
            Navigation.PushModalAsync(new OperatorsPage());
        }

        void ShowProductsPage(ActionButtonModel action)
        {
            Navigation.PushModalAsync(new ProductsPage());
        }

        /// <summary>
        /// Steps the review period up by one enum value. For example, WEEK becomes the next value
        /// and the button is labelled "month". At YEAR it does nothing. The button stays disabled
        /// until QuerySalesResult sets it again.
        /// </summary>
        void ShowPreviousTimePeriod(ActionButtonModel action)
        {
            var current = app.AppSettings.SelectedReviewPeriod;

            if (current < ReviewPeriod.YEAR)
            {
                actionBackTimePeriod.IsEnabled = false;
                app.AppSettings.SetSelectedDateRange(app.AppSettings.SelectedStartDate, current + 1);
            }
        }

        /// <summary>
        /// Chart animation on the first tile is stopped while the popup is open and turned back on
        /// in PopupMenu_Closed. The bottom padding equal to the action bar height keeps the popup
        /// clear of the bar. The button is disabled so the popup cannot be opened twice.
        /// </summary>
        void ShowTimePeriodPopupMenu(ActionButtonModel action)
        {
            ((ChartGridViewModel)app.TopPage.Tiles[0].BindingContext).IsChartAnimation = false;
            var view = new ReviewPeriodPopupMenu(4);
            var popupMenuModel = new ReviewPeriodPopupMenuModel();
            popupMenuModel.Closed += PopupMenu_Closed;
            view.BindingContext = popupMenuModel;
            view.Padding = new Thickness(0.0, 0.0, 0.0, app.TopPage.ActionBar.Height);
            actionSelectTimePeriod.IsEnabled = false;
            app.TopPage.ShowOverlay(view, Color.Black, 0.5);
        }

        void PopupMenu_Closed(object sender, EventArgs args)
        {
            var popupMenu = (ReviewPeriodPopupMenuModel)sender;

            // Unsubscribing here pairs with the subscription made for this one popup model.
            popupMenu.Closed -= PopupMenu_Closed;
            // The button is re-enabled only on cancel. After a real selection it stays disabled
            // until QuerySalesResult enables it.
            actionSelectTimePeriod.IsEnabled = popupMenu.IsCanceled;
            ((ChartGridViewModel)app.TopPage.Tiles[0].BindingContext).IsChartAnimation = true;
        }


        async void Refresh(ActionButtonModel action)
        {
            Logger.T("TEST", "Enter Refresh ...");
            actionRefresh.IsEnabled = false;
            // UpdatePages is not awaited, but with onlyVisible set it returns before its first
            // await, so the visible page is already cleared when the next lines run.
            UpdatePages(app.AppSettings.SelectedSite, app.AppSettings.SelectedStartDate, app.AppSettings.SelectedReviewPeriod, null, null, null, true);
            ((ColumnChartGridBasePage)this.CurrentPage).ShowOverlay(new SfBusyIndicator
                {
                    TextColor = AppColor.TINT,
                    Duration = 5.0f,
                    AnimationType = AnimationTypes.HorizontalDotedCircle,
                    ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64),
                    ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64),
                }, 
                     new Rectangle(0.5, 0.3, 64.0, 64.0),
                     AbsoluteLayoutFlags.PositionProportional);
            RefreshData();
            Logger.T("TEST", "... leave Refresh");
        }

        /// <summary>
        /// Reads the current start date and period at call time. UpdateSales is not awaited, so
        /// this returns once UpdateSales reaches its first await.
        /// </summary>
        public void RefreshData()
        {
            Logger.T("TEST", "Enter RefreshData ...");
            String  startdate = app.AppSettings.SelectedStartDate;
            ReviewPeriod reviewPeriod = app.AppSettings.SelectedReviewPeriod;
            UpdateSales(startdate, reviewPeriod);
            Logger.T("TEST", "... leave RefreshData");
        }

        /// <summary>
        /// Cancels any running query, then creates a new helper with this page as listener. The
        /// dialog's cancel action reads the querySalesHelper field when tapped, so it always
        /// cancels the newest query.
        /// </summary>
        async Task UpdateSales(String startdate, ReviewPeriod reviewPeriod)
        {
            Logger.T("TEST", "Starting UpdateSales ...");

            String siteid = app.AppSettings.SelectedSite;
            if (querySalesHelper != null)
            {
                querySalesHelper.cancel();
            }
            querySalesHelper = new QuerySalesHelper(this);
            progressDialogView = new ProgressDialogView( () =>
                {
                    if (querySalesHelper != null)
                        querySalesHelper.cancel();
                });

                ((ColumnChartGridBasePage)this.CurrentPage).ShowOverlay(new SfBusyIndicator
                    {
                        TextColor = AppColor.TINT,
                        Duration = 5.0f,
                        AnimationType = AnimationTypes.HorizontalDotedCircle,
                        ViewBoxHeight = Device.OnPlatform<int>(64, 32, 64),
                        ViewBoxWidth = Device.OnPlatform<int>(64, 32, 64),
                    }, 
                    new Rectangle(0.5, 0.3, 64.0, 64.0),
                    AbsoluteLayoutFlags.PositionProportional);
            // Yields so the busy indicator can be displayed before the query is started.
            await Task.Yield();

            // The locals capture this query's helper and dialog, so the background task and the
            // later check use them even if the fields change meanwhile.
            ProgressDialogView mypdv = this.progressDialogView;
            QuerySalesHelper myqsh = this.querySalesHelper;
            Task.Run(() => { myqsh.QuerySales(siteid, startdate, reviewPeriod); });

            // A progress dialog replaces the busy indicator only if the query is still running
            // after one second. For example, if the result arrives after 0.4 s, QuerySalesResult
            // has set both fields to null, the comparison fails, and no dialog is shown.
            await Task.Delay(TimeSpan.FromSeconds(1));
            if ((this.querySalesHelper == myqsh) && (this.progressDialogView == mypdv))
            {
                ((ColumnChartGridBasePage)this.CurrentPage).HideOverlay(false);
                ((ColumnChartGridBasePage)this.CurrentPage).ShowOverlay(this.progressDialogView, Color.Black, 0.5);
            }
            Logger.T("TEST", "... exit UpdateSales");
        }

        /// <summary>
        /// Does nothing after removal. Otherwise the visible page is updated first. Unless
        /// onlyVisible is set, the method then yields and updates every other chart page. A
        /// non-null errorText is passed to every page along with the data.
        /// </summary>
        async Task UpdatePages(String site, String startdate, ReviewPeriod reviewPeriod, 
            List<SaleRecord> data = null, List<SaleRecord> compareData = null, String errorText = null, bool onlyVisible = false)
        {
            if (pageState == PageLifecyleState.Removed)
            {
                return;
            }
            Logger.T("TEST", "enter UpdatePages ...");

            if (this.CurrentPage is ColumnChartGridBasePage)
            {
                ((ColumnChartGridBasePage)this.CurrentPage).updateModel(startdate, reviewPeriod, data, compareData, errorText);
            }
            if (onlyVisible)
            {
                return;
            }

            await Task.Yield();
            // On iOS savedPages is null, so the carousel children are updated instead; an empty
            // savedPages is treated the same way.
            if ((this.savedPages == null) || (this.savedPages.Count == 0))
            {
                foreach (ContentPage page in Children)
                {
                    if (page != this.CurrentPage && page is ColumnChartGridBasePage)
                    {
                        ((ColumnChartGridBasePage) page).updateModel(startdate, reviewPeriod, data, compareData, errorText);
                    }
                }
            }
            else
            {
                foreach (Element element in this.savedPages)
                {
                    if (element != this.CurrentPage && element is ColumnChartGridBasePage)
                    {
                        ((ColumnChartGridBasePage) element).updateModel(startdate, reviewPeriod, data, compareData, errorText);
                    }
                }
            }
            Logger.T("TEST", "... leave UpdatePages");
            
        }

        public override void DidRemove()
        {
            base.DidRemove();
            // After this, the callbacks below return early once the page state is Removed, and the
            // accessor properties return null because actions is cleared.
            this.app.AppSettings.PropertyChanged -= OnAppSettingsChanged;

            if (this.menuBarViewModel != null)
            {
                this.menuBarViewModel.Dispose();
                this.menuBarViewModel = null;
            }
            this.actions = null;
            if (querySalesHelper != null)
            {
                querySalesHelper.cancel();
                querySalesHelper = null;
                progressDialogView = null;
            }
        }

        public void QuerySalesProgress(int finished, int remaining)
        {
            if (pageState == PageLifecyleState.Removed)
            {
                return;
            }
            Logger.D("UI", string.Format("QuerySalesProgress: {0} {1}", finished, remaining));
            if (this.progressDialogView != null)
            {
                // The 100.0 makes this floating-point division; for example, 3 finished and 1
                // remaining gives 75.
                this.progressDialogView.SetPercentComplete((int) (100.0 * finished / (finished + remaining)));
            }
        }

        public async void QuerySalesResult(DataResult.Status status, string siteid, String startdate, ReviewPeriod reviewPeriod, List<SaleRecord> data, List<SaleRecord> compareData)
        {
            if (pageState == PageLifecyleState.Removed)
            {
                return;
            }
            Logger.T("TEST", "enter QuerySalesResult ...");
            if (this.progressDialogView != null)
            {
                this.progressDialogView.SetPercentComplete(100);
            }
            // Clearing both fields marks the query as finished, which the one-second check in
            // UpdateSales relies on.
            this.progressDialogView = null;
            this.querySalesHelper = null;
            if (this.actionBackTimePeriod != null)
            {
                // The label names the next wider period that ShowPreviousTimePeriod would switch
                // to. For example, DAY shows "week". At YEAR there is no wider period, so the
                // button is disabled.
                if (reviewPeriod == ReviewPeriod.YEAR)
                {
                    actionBackTimePeriod.IsEnabled = false;
                    actionBackTimePeriod.Text = Localize.GetString("year");
                }
                else if (reviewPeriod == ReviewPeriod.MONTH)
                {
                    actionBackTimePeriod.IsEnabled = true;
                    actionBackTimePeriod.Text = Localize.GetString("year");
                }
                else if (reviewPeriod == ReviewPeriod.WEEK)
                {
                    actionBackTimePeriod.IsEnabled = true;
                    actionBackTimePeriod.Text = Localize.GetString("month");
                }
                else if (reviewPeriod == ReviewPeriod.DAY)
                {
                    actionBackTimePeriod.IsEnabled = true;
                    actionBackTimePeriod.Text = Localize.GetString("week");
                }
            }
            if (this.actionRefresh != null)
            {
                actionRefresh.IsEnabled = true;
            }
            if (this.actionSelectTimePeriod != null)
            {
                actionSelectTimePeriod.IsEnabled = true;
            }
            if (this.actionOperators != null)
            {
                // Operators and products are enabled only for a single site rather than
                // "__company__", and only for a period from DAY to WEEK. For example, MONTH
                // disables both.
                this.actionOperators.IsEnabled = ((siteid != "__company__") && (reviewPeriod >= ReviewPeriod.DAY)) &&
                                                 (reviewPeriod <= ReviewPeriod.WEEK);
                this.actionProducts.IsEnabled = this.actionOperators.IsEnabled;
            }
            // Every page's action bar is made visible, not only the current page's.
            if ((this.savedPages == null) || (this.savedPages.Count == 0))
            {
                foreach (ContentPage contentPage in this.Children)
                {
                    if (contentPage is BasePage)
                    {
                        ((BasePage) contentPage).ActionBar.IsVisible = true;
                    }
                }
            }
            else
            {
                foreach (Element element in savedPages)
                {
                    if (element is BasePage)
                    {
                        ((BasePage) element).ActionBar.IsVisible = true;
                    }
                }
            }

            await Task.Delay(10);
            // On failure the pages get null data and the mapped error text instead.
            if (status == DataResult.Status.Ok)
            {
                await UpdatePages(siteid, startdate, reviewPeriod, data, compareData);
            }
            else
            {
                await UpdatePages(siteid, startdate, reviewPeriod, null, null, MapDataResultStatus2ErrorText(status));
            }
            await Task.Yield();
            // The overlay is hidden on app.TopPage, not on CurrentPage.
            await this.app.TopPage.HideOverlay(false);
            Logger.T("TEST", "... exit QuerySalesResult");
        }

        public static String MapDataResultStatus2ErrorText(DataResult.Status err)
        {
            // map error codes to readable strings
            switch (err)
            {
                // Ok maps to null, meaning there is no error text; any status not listed falls
                // through to the generic server error.
                case DataResult.Status.Ok:
                    return null;
                case DataResult.Status.NetworkError:
                    return AppResources.com_err_server_not_reachable;
                case DataResult.Status.Unauthorized:
                    return AppResources.com_err_login_error;
                case DataResult.Status.Canceled:
                    return AppResources.com_err_request_canceled;
                default:
                    return AppResources.com_err_server_error;
            }
        }
    }
}
