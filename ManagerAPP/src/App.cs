/*
 * Sets up the Xamarin.Forms application: logger, settings, tracker, locale and currency, theme,
 * database, data provider and side menu, with a FavoritePage as the main page. ModalPushed and
 * ModalPopped are followed so that pages implementing IPageLifecycle get WillShow/DidShow and
 * WillHide/DidHide calls as they are uncovered or covered. Sleep and resume do the same for
 * whatever page is visible. ServerConnectivity keeps the last server state, reports each change on
 * the main thread and turns some states into settings-page toasts. OnStart starts the data
 * provider's background task, and OnResume wakes it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ManagerApp;
using ManagerAPP.DataBaseHandler;
using ManagerAPP.GlobalizationHandler.Languages;
using Xamarin.Forms;

namespace ManagerAPP
{
    public class App : Application
    {
        private static readonly string TAG = "APP";

        public static string TINT_COLOR;

        public AppSettings AppSettings { get; private set; }
        public ManagerAPPDataBase DataBase { get; private set; }
        public DataProvider dataProvider;
        public ThemeManager ThemeManager { get; private set; }
        public SideMenu SideMenu { get; private set; }
        public bool IsSleeping { get; private set; }

        public event EventHandler<ServerConnectivityChangedEventArgs> OnServerConnectivityChanged;

        ServerConnectivity serverConnectivity = ServerConnectivity.Unauthorised;
        bool poppingToRoot;

        public App()
        {
            Logger.Log = new Logger();

            AppSettings = new AppSettings(this);
            // AppTracker and Localize both read from AppSettings, so AppSettings is built before
            // them.
            AppTracker.Tracker = new AppTracker(DependencyService.Get<ITrackingService>(), AppSettings);
            Localize.InitLocale(AppSettings.Language);
            Localize.InitCurrency(AppSettings.Currency, AppSettings.AppCurrency, AppSettings.HideCurrency);
            ThemeManager = new ThemeManager();
            DataBase = new ManagerAPPDataBase();
            // The data provider wraps the database created on the line above.
            dataProvider = new DataProvider(DataBase);
            SideMenu = new SimpleSideMenu();

            // OnModalPushed treats the page just under the top of the modal stack as the covered
            // one, so it relies on the pushed page already being on the stack.
            ModalPushed += (sender, e) => OnModalPushed(e.Modal);
            ModalPopped += (sender, e) => OnModalPopped(e.Modal);

            MainPage = new FavoritePage();
            // No modal event fires for the first page, so MainPage gets its Show call here.
            Show(MainPage);
        }

        public ServerConnectivity ServerConnectivity
        {
            get { return serverConnectivity; }
            set
            {
                // Setting the same value again does nothing: no log, no event, no toast.
                if (serverConnectivity == value)
                    return;
                serverConnectivity = value;
                Logger.I(TAG, "server connectivity: " + value);
                // The lambda captures this call's value. If the state changes again before it
                // runs, each posted callback still delivers its own value.
                Device.BeginInvokeOnMainThread(() =>
                {
                    OnServerConnectivityChanged?.Invoke(this, new ServerConnectivityChangedEventArgs(value));
                    ShowServerConnectivityOnSettings(value);
                });
            }
        }

        /// <summary>
        /// Authorised maps to an empty text. Any state not listed, such as a new enum value, falls
        /// to the generic server error text.
        /// </summary>
        public static string MapServerConnectivityToErrMsg(ServerConnectivity serverConnectivity)
        {
            switch (serverConnectivity)
            {
                case ServerConnectivity.Offline:
                    return AppResources.com_err_connect_title;
                case ServerConnectivity.Unauthorised:
                    return AppResources.com_error_connecting;
                case ServerConnectivity.ServerNotReachable:
                    return AppResources.com_err_server_not_reachable;
                case ServerConnectivity.ServerNoData:
                    return AppResources.com_err_no_data;
                case ServerConnectivity.AuthentificationFailed:
                    return AppResources.authentification_failed;
                case ServerConnectivity.NoLicence:
                    return AppResources.com_err_no_licence;
                case ServerConnectivity.GastroDayBreakError:
                    // The resource text holds a backslash followed by n, and this turns each pair
                    // into a real line break.
                    return AppResources.com_err_gastrodaybreak_error.Replace("\\n", "\n");
                case ServerConnectivity.Authorised:
                    return "";
                default:
                    return AppResources.com_err_server_error;
            }
        }

        /// <summary>The visible page: the top of the modal stack, else MainPage; of a carousel its current page.</summary>
        public BasePage TopPage
        {
            get
            {
                var page = VisiblePage;
                if (page is CarouselPage)
                    page = ((CarouselPage)page).CurrentPage;
                // Null when the visible page, or the carousel's current page, is not a BasePage.
                return page as BasePage;
            }
        }

        Page VisiblePage
        {
            // With no modal pages, LastOrDefault gives null and MainPage is used.
            get { return MainPage.Navigation.ModalStack.LastOrDefault() ?? MainPage; }
        }

        public Task PushPageModalAsync(Page page, bool animated = false)
        {
            return MainPage.Navigation.PushModalAsync(page, animated);
        }

        /// <summary>Closes every modal page; a page index selects that page of the main carousel.</summary>
        public async Task PopToRootModalAsync(int page = -1)
        {
            // Read before popping. MainPage gets a Show call at the end only if a modal was
            // actually closed; otherwise it was visible all along.
            var popped = MainPage.Navigation.ModalStack.Count > 0;
            // While this is set, OnModalPopped still hides each closed page but shows nothing.
            // Pages uncovered only briefly during the loop therefore get no WillShow/DidShow. The
            // finally clears the flag even when a pop throws.
            poppingToRoot = true;
            try
            {
                while (MainPage.Navigation.ModalStack.Count > 0)
                    await MainPage.Navigation.PopModalAsync(false);
            }
            finally
            {
                poppingToRoot = false;
            }

            var carousel = MainPage as CarouselPage;
            // An index outside 0..Count-1, such as the default -1, leaves the carousel as it is.
            // For example, page 2 with three children selects the third child.
            if (carousel != null && page >= 0 && page < carousel.Children.Count)
                carousel.CurrentPage = carousel.Children[page];
            if (popped)
                Show(MainPage);
        }

        protected override void OnStart()
        {
            AppTracker.Tracker.LogAppStart();
            // Cleared on every start, so it is true only before the first OnStart.
            AppSettings.FirstStart = false;
            // The background task runs on a thread-pool thread, and the returned task is not
            // awaited.
            Task.Run(() => dataProvider.BackgroundTask.run());
        }

        protected override void OnSleep()
        {
            IsSleeping = true;
            // Hides whatever is on top, a modal page or MainPage. OnResume shows the same
            // VisiblePage again.
            Hide(VisiblePage);
            AppTracker.Tracker.LogAppBackground();
        }

        protected override void OnResume()
        {
            IsSleeping = false;
            Show(VisiblePage);
            AppTracker.Tracker.LogAppVisible();
            dataProvider.BackgroundTask.WakeBackgroundTask();
        }

        void OnModalPushed(Page page)
        {
            var stack = MainPage.Navigation.ModalStack;
            // After the first modal is pushed (count 1) the covered page is MainPage. With three
            // modals it is the one at index 1.
            Hide(stack.Count > 1 ? stack[stack.Count - 2] : MainPage);
            Show(page);
        }

        void OnModalPopped(Page page)
        {
            Hide(page);
            (page as IPageRemoved)?.DidRemove();
            if (!poppingToRoot)
                Show(VisiblePage);
        }

        static void Show(Page page)
        {
            // Pages without IPageLifecycle are skipped. The Will and Did calls come directly one
            // after the other, with nothing in between.
            var lifecycle = page as IPageLifecycle;
            if (lifecycle != null)
            {
                lifecycle.WillShow();
                lifecycle.DidShow();
            }
        }

        static void Hide(Page page)
        {
            var lifecycle = page as IPageLifecycle;
            if (lifecycle != null)
            {
                lifecycle.WillHide();
                lifecycle.DidHide();
            }
        }

        void ShowServerConnectivityOnSettings(ServerConnectivity value)
        {
            // Toasts appear only when the top page is a SettingsPage. On an authentication failure
            // with another page on top, a SettingsPage built with true is pushed, but only if a
            // user name is stored. Other states change nothing here.
            var settingsPage = TopPage as SettingsPage;
            if (value == ServerConnectivity.AuthentificationFailed)
            {
                if (settingsPage != null)
                    settingsPage.ShowAuthentificationFailedToast();
                else if (!string.IsNullOrEmpty(AppSettings.Username))
                    PushPageModalAsync(new SettingsPage(true));
            }
            else if (settingsPage != null && value == ServerConnectivity.NoLicence)
                settingsPage.ShowNoLicenceToast();
            else if (settingsPage != null && value == ServerConnectivity.GastroDayBreakError)
                settingsPage.ShowGastroDayBreakErrorToast();
        }
    }
}
