/*
 * Implements the settings screen's actions. They switch demo mode on and off, track unsaved edits
 * to choose the menu bar buttons, load stored settings into the controls, and save them back.
 * SaveAndUpdate works out the effective login, server URL and API token, checks the URL for "url/"
 * and "xapi/" logins, and may ask before resetting data when the gastro day break changes. It then
 * writes the settings and either leaves by navigation or hands off to ExecuteResetDatabase, which
 * leaves once a "yesterdaysales" message arrives. ignoreDataAction brackets programmatic control
 * updates, and ignorePageRemoved stops DidRemove from resetting connectivity when this view
 * navigates away itself.
 */
using Acr.UserDialogs;
using ManagerAPP.GlobalizationHandler.Languages;
using Plugin.Connectivity;
using Syncfusion.SfBusyIndicator.XForms;
using System;
using ManagerAPP.Messages;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ManagerAPP
{
    public partial class SettingsView : ContentView, ITile, IPageRemoved
    {
        /// <summary>
        /// Enabling hides the backend cell, the credentials section and the day-break cell, saves
        /// the login, password, server mode and currency into the old* fields, and locks the
        /// controls to demo values. Disabling restores the old* fields and rebuilds the sections
        /// according to newBackend.
        /// </summary>
        void SetDemoMode(bool enabled = true)
        {
            // Raised for the whole method so that anything checking the flag can tell these
            // control changes apart from user edits.
            ignoreDataAction = true;
            if (enabled)
            {
                if (tableView.Root[0].Contains(backendCell))
                    tableView.Root[0].Remove(backendCell);
                // Index 1 is removed only if it really is the credentials section, so a repeated
                // call leaves other sections alone.
                if (tableView.Root.Count > 1 && tableView.Root[1] == tableSectionCredentials)
                    tableView.Root.RemoveAt(1);
                // After the credentials section is gone, the day-break cell's section sits at
                // index 1; Root needs at least two sections here because there is no count check.
                if (tableView.Root[1].Contains(gastroDayBreakCell))
                    tableView.Root[1].Remove(gastroDayBreakCell);

                // Saved here so that turning demo mode off can put the user's own values back.
                oldUserName = loginField.Text;
                oldPassword = pwdField.Text;
                oldDemoServer = CheckServerMode.IsToggled;
                oldCurrency = currency;

                loginField.Text = "";
                pwdField.Text = "";
                pwdField.IsPassword = true;
                CheckKlarText.IsToggled = false;
                loginField.IsEnabled = false;
                pwdField.IsEnabled = false;

                // Demo mode uses the first supported currency.
                currencySett.Text = Localize.SupportedCurrencies[0].Text;
                currency = Localize.SupportedCurrencies[0].IsoCode;

                CheckServerMode.IsEnabled = false;
                CheckServerMode.IsToggled = true;

                LabelLogin.TextColor = textColorDisabled;
                LabelPassword.TextColor = textColorDisabled;
                LabelShowPassword.TextColor = textColorDisabled;

                pwdField.Placeholder = null;
                loginField.Placeholder = null;
            }
            else
            {
                loginField.Text = oldUserName;
                pwdField.Text = oldPassword;
                CheckServerMode.IsToggled = oldDemoServer;
                loginField.IsEnabled = true;
                pwdField.IsEnabled = true;
                currency = oldCurrency;
                currencySett.Text = Localize.GetCurrency(currency).Text;

                // The server mode switch stays editable only for that one backend value.
                CheckServerMode.IsEnabled = newBackend == "obviVo";

                LabelLogin.TextColor = textColorEnabled;
                LabelPassword.TextColor = textColorEnabled;
                LabelShowPassword.TextColor = textColorEnabled;

                pwdField.Placeholder = AppResources.set_placepwd;
                loginField.Placeholder = AppResources.set_placelogin;

                // The backend cell is restored as the second row of the first section.
                if (!tableView.Root[0].Contains(backendCell))
                    tableView.Root[0].Insert(1, backendCell);
                // An empty backend has no credentials section. Any other backend gets the
                // credentials section at index 1, which pushes the day-break cell's section to
                // index 2.
                if (newBackend == "")
                {
                    if (tableView.Root.Count > 1 && tableView.Root[1] == tableSectionCredentials)
                        tableView.Root.RemoveAt(1);
                    if (tableView.Root[1].Contains(gastroDayBreakCell))
                        tableView.Root[1].Remove(gastroDayBreakCell);
                }
                else
                {
                    if (tableView.Root.Count == 1 || tableView.Root[1] != tableSectionCredentials)
                        tableView.Root.Insert(1, tableSectionCredentials);
                    if (!tableView.Root[2].Contains(gastroDayBreakCell))
                        tableView.Root[2].Insert(0, gastroDayBreakCell);
                }

                RefreshServerUrl();
            }
            ignoreDataAction = false;
        }

        /// <summary>
        /// Returns the typed login, or a fixed demo value while demo mode is on; Password follows
        /// the same rule.
        /// </summary>
        string LoginName
        {
            get
            {
                if (!CheckDemoMode.IsToggled)
                    return loginField.Text;
                return "mynortavelapp";
            }
        }

        string Password
        {
            get
            {
                if (!CheckDemoMode.IsToggled)
                    return pwdField.Text;
                return "mynortavelapp";
            }
        }

        void UpdateMenuBar()
        {
            if (mbViewModel != null)
            {
                // True when any control differs from the stored settings. The username also
                // matches in its "xapi/" form, so a stored "xapi/joe" and a typed "joe" count as
                // unchanged. For URLs, null and empty count as equal.
                var requireConfirm =
                    (_app.AppSettings.Username != LoginName &&
                    _app.AppSettings.Username != "xapi/" + LoginName) ||
                    _app.AppSettings.Password != Password ||
                    _app.AppSettings.DemoServer != CheckServerMode.IsToggled ||
                    _app.AppSettings.Language != language ||
                    _app.AppSettings.FullScreen != CheckFullScreen.IsToggled ||
                    _app.AppSettings.Theme != theme ||
                    hideCurrency != HideCurrencySwitch.IsToggled ||
                    _app.AppSettings.SitesUniquePluNumbers != UniquePlusSwitch.IsToggled ||
                    (_app.AppSettings.ServerUrl ?? "") != (urlField.Text ?? "") ||
                    _app.AppSettings.ApiToken != tokenField.Text ||
                    newGastroDayBreak != currGastroDayBreak ||
                    currBackend != newBackend;
                // When something has changed, Cancel and Confirm are shown together and Back is
                // hidden; otherwise only Back is shown.
                mbViewModel.HasCancel = requireConfirm;
                mbViewModel.HasConfirm = requireConfirm;
                mbViewModel.HasBack = !requireConfirm;
            }
        }

        void InitializePage()
        {
            // On iOS, credentials are skipped until a menu bar model exists;
            // Credentials_SizeChanged calls InitializeCredentials later, once the field widths are
            // known.
            if (mbViewModel != null || Device.OS != TargetPlatform.iOS)
                InitializeCredentials();

            ignoreDataAction = true;

            // A pending NewGastroDayBreak takes priority and must parse as an int. If there is
            // none, the loaded value is used when data is loaded; otherwise -1 marks it as unset.
            if (_app.AppSettings.NewGastroDayBreak != null)
                currGastroDayBreak = int.Parse(_app.AppSettings.NewGastroDayBreak);
            else if (_app.AppSettings.DataLoaded)
                currGastroDayBreak = _app.AppSettings.GastroDayBreak;
            else
                currGastroDayBreak = -1;
            // Starting with new equal to current keeps UpdateMenuBar from reporting a day-break
            // change straight after loading.
            newGastroDayBreak = currGastroDayBreak;
            UpdateGastroDayBreakCell();

            language = _app.AppSettings.Language;
            languageSett.Text = Localize.GetString("lang_" + language);
            CheckFullScreen.IsToggled = _app.AppSettings.FullScreen;
            UniquePlusSwitch.IsToggled = _app.AppSettings.SitesUniquePluNumbers;
            InitCurrency();

            theme = _app.AppSettings.Theme;
            themeSett.Text = theme;
            tokenField.Text = _app.AppSettings.ApiToken;

            ignoreDataAction = false;
        }

        /// <summary>
        /// Nothing is written to AppSettings until the URL check and the optional day-break
        /// confirmation pass, so either early return leaves the stored settings untouched.
        /// </summary>
        async void SaveAndUpdate()
        {
            bool resetDatabase = false;
            var loginName = LoginName;
            var serverUrl = urlField.Text ?? "";
            string apiToken = tokenField.Text;

            // With the backend unchanged, a typed "joe" that matches a stored "xapi/joe" takes on
            // the stored form, so the xapi branch below applies to it.
            if (currBackend == newBackend)
            {
                if (loginName == _app.AppSettings.Username || "xapi/" + loginName == _app.AppSettings.Username)
                    loginName = _app.AppSettings.Username;
            }

            // For xapi logins, the URL field may hold the name of a known backend. A match swaps
            // in that backend's URL and fills an empty token; if the token is still empty, the
            // default token is used.
            if (loginName.StartsWith("xapi/"))
            {
                foreach (var happyServer in ApiService.GetHappyBackends)
                {
                    if (serverUrl == happyServer.Name)
                    {
                        serverUrl = happyServer.ServerUrl;
                        if (string.IsNullOrEmpty(apiToken))
                            apiToken = happyServer.ApiToken;
                        break;
                    }
                }
                if (string.IsNullOrEmpty(apiToken))
                    apiToken = ApiService.DefaultApiToken;
            }
            else
                apiToken = null;

            if (loginName.StartsWith("url/") || loginName.StartsWith("xapi/"))
            {
                var validUrl = false;
                try
                {
                    var uri = new Uri(serverUrl);
                    var scheme = uri.Scheme.ToLower();
                    validUrl = (scheme == "http" || scheme == "https") &&
                               !string.IsNullOrEmpty(uri.Host) &&
                               uri.Port > 0 && uri.Port < 65536 &&
                               string.IsNullOrEmpty(uri.Query) &&
                               !string.IsNullOrWhiteSpace(uri.AbsolutePath);
                }
                catch (Exception)
                {
                }

                if (!validUrl)
                {
                    UserDialogs.Instance.Toast("Invalid url! Please correct!");
                    return;
                }
            }
            else
            {
                // Logins without a prefix store no URL and no token.
                serverUrl = "";
                apiToken = null;
            }

            // The user is asked only when the day break is the sole change to an already loaded
            // account. Declining ends the save before anything is written.
            if (!CheckDemoMode.IsToggled &&
                currBackend == newBackend &&
                _app.AppSettings.DataLoaded &&
                loginName == _app.AppSettings.Username &&
                _app.AppSettings.ServerUrl == serverUrl &&
                newGastroDayBreak != currGastroDayBreak)
            {
                resetDatabase = await UserDialogs.Instance.ConfirmAsync(AppResources.set_gastrodaybreak_change_message.Replace("\\n", "\n"),
                    AppResources.set_gastrodaybreak_change_title, AppResources.ok, AppResources.cancel);
                if (!resetDatabase)
                    return;
            }

            // Demo mode drops any pending day break and the backend choice. Otherwise an unset day
            // break of -1 is stored as null.
            if (CheckDemoMode.IsToggled)
            {
                _app.AppSettings.NewGastroDayBreak = null;
                newBackend = "";
            }
            else if (newGastroDayBreak != currGastroDayBreak)
                _app.AppSettings.NewGastroDayBreak = newGastroDayBreak == -1 ? null : newGastroDayBreak.ToString();

            // A different login resets the theme both in storage and locally, so the theme
            // comparison further down sees no change.
            if (loginName != _app.AppSettings.Username)
                _app.AppSettings.Theme = theme = "Default";

            // Leaving by popping to root is chosen when the account, licence, data state, theme,
            // backend or custom URL changes, rather than closing only the modal.
            var popToRootInsteadPopModal = loginName != _app.AppSettings.Username ||
                _app.AppSettings.Licence < ContractType.Basic ||
                resetDatabase ||
                !_app.AppSettings.DataLoaded ||
                _app.AppSettings.Theme != theme ||
                currBackend != newBackend ||
                (serverUrl != _app.AppSettings.ServerUrl && (loginName.StartsWith("url/") || loginName.StartsWith("xapi/")));

            // Switching between a hidden currency (stored as empty) and a shown one also forces a
            // pop to root.
            string oldCurrency = _app.AppSettings.AppCurrency;
            _app.AppSettings.AppCurrency = HideCurrencySwitch.IsToggled ? "" : currency;
            if (string.IsNullOrEmpty(oldCurrency) != string.IsNullOrEmpty(_app.AppSettings.AppCurrency))
                popToRootInsteadPopModal = true;

            if (HideCurrencySwitch.IsToggled != hideCurrency)
                _app.AppSettings.HideCurrency = HideCurrencySwitch.IsToggled;

            _app.AppSettings.FullScreen = CheckFullScreen.IsToggled;

            _app.AppSettings.SetCredentials(loginName, Password, CheckServerMode.IsToggled, serverUrl, apiToken, true, newBackend);

            _app.AppSettings.SitesUniquePluNumbers = UniquePlusSwitch.IsToggled;
            // With unique PLU numbers off, the stored watch list is cleared.
            if (!UniquePlusSwitch.IsToggled)
                _app.AppSettings.PluWatchList = null;

            if (_app.AppSettings.Language != language)
                UserDialogs.Instance.Toast("Restart application so changes can take effect", TimeSpan.FromSeconds(2));

            // Here a theme difference can only come from the user's own choice, and it forces a
            // data reset.
            if (_app.AppSettings.Theme != theme)
                resetDatabase = true;

            // ignorePageRemoved is set before popping so that DidRemove does not reset
            // connectivity. When a reset follows, ExecuteResetDatabase does the navigation
            // instead. Language and theme are stored only after navigation.
            if (!resetDatabase)
            {
                ignorePageRemoved = true;
                if (popToRootInsteadPopModal)
                    await _app.PopToRootModalAsync();
                else
                    await _app.MainPage.Navigation.PopModalAsync();
            }
            _app.AppSettings.Language = language;
            _app.AppSettings.Theme = theme;

            if (resetDatabase)
                ExecuteResetDatabase();
        }


        /// <summary>
        /// Reloads the controls from the stored settings, then recomputes the menu bar, which now
        /// shows only Back.
        /// </summary>
        void Cancel()
        {
            InitializePage();
            UpdateMenuBar();
        }

        /// <summary>
        /// Subscribes before starting the reset so that the completion message cannot be missed,
        /// then shows a busy overlay.
        /// </summary>
        void ExecuteResetDatabase()
        {
            var executeTime = DateTime.Now;

            // Only a false payload ends the wait. The handler unsubscribes, so it runs once.
            MessagingCenter.Subscribe<DataAvailableMessage>(this, "yesterdaysales", (sender) =>
            {
                if (!(bool)sender.data)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        MessagingCenter.Unsubscribe<DataAvailableMessage>(this, "yesterdaysales");
                        // Keeps the overlay up for at least 4000 ms. For example, a message after
                        // 1500 ms waits another 2500 ms, while anything at 10 ms or under skips
                        // the delay.
                        var d = 4000 - DateTime.Now.Subtract(executeTime).TotalMilliseconds;
                        if (_app.ThemeManager.Theme != _app.AppSettings.Theme)
                            _app.ThemeManager.Theme = _app.AppSettings.Theme;
                        if (d > 10)
                            await System.Threading.Tasks.Task.Delay((int)d);
                        (Application.Current as App).TopPage?.MainContentHideOverlay();
                        // After a day-break error the view stays open and reloads the stored
                        // settings; otherwise it pops to root.
                        if (_app.ServerConnectivity != ServerConnectivity.GastroDayBreakError)
                        {
                            ignorePageRemoved = true;
                            await _app.PopToRootModalAsync();
                        }
                        else
                            Cancel();
                    });
                }
            });

            (Application.Current as App).TopPage.MainContentShowOverlay(
                new SfBusyIndicator()
                {
                    TextColor = AppColor.TINT,
                    Duration = 5,
                    AnimationType = AnimationTypes.Metro,
                    ViewBoxHeight = Device.OnPlatform(64, 32, 64),
                    ViewBoxWidth = Device.OnPlatform(64, 32, 64)
                },
                new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional);
            (Application.Current as App).dataProvider.BackgroundTask.ResetStoresData();
        }

        /// <summary>
        /// Leaving from a licence or day-break error state sets connectivity to Unauthorised and
        /// wakes the background task before closing the modal.
        /// </summary>
        async void Back()
        {
            if (_app.ServerConnectivity == ServerConnectivity.NoLicence || _app.ServerConnectivity == ServerConnectivity.GastroDayBreakError)
            {
                _app.ServerConnectivity = ServerConnectivity.Unauthorised;
                _app.dataProvider.BackgroundTask.WakeBackgroundTask();
            }
            await _app.MainPage.Navigation.PopModalAsync();
        }

        /// <summary>
        /// Binds this view's menu bar model to the host page. On iOS, credential setup waits for
        /// the fields to be laid out.
        /// </summary>
        public void TileAttached(BasePage page)
        {
            page.MenuBar.BindingContext = mbViewModel;
            if (Device.OS == TargetPlatform.iOS)
            {
                pwdField.SizeChanged += Credentials_SizeChanged;
                loginField.SizeChanged += Credentials_SizeChanged;
            }
        }

        /// <summary>
        /// Runs once both fields have a positive width, then unhooks itself. Both fields get the
        /// narrower width, capped at 250; for example, widths of 300 and 280 give 250, and 200 and
        /// 280 give 200. InitializeCredentials is posted to the main thread so it runs after this
        /// handler returns.
        /// </summary>
        void Credentials_SizeChanged(object sender, EventArgs e)
        {
            if (pwdField.Bounds.Width > 0 && loginField.Bounds.Width > 0)
            {
                var width = Math.Min(250.0, Math.Min(pwdField.Bounds.Width, loginField.Bounds.Width));
                pwdField.SizeChanged -= Credentials_SizeChanged;
                loginField.SizeChanged -= Credentials_SizeChanged;
                pwdField.HorizontalOptions = LayoutOptions.EndAndExpand;
                loginField.HorizontalOptions = LayoutOptions.EndAndExpand;
                pwdField.WidthRequest = width;
                loginField.WidthRequest = width;
                System.Threading.Tasks.Task.Run(() => Device.BeginInvokeOnMainThread(() => InitializeCredentials()));
            }
        }

        public void TileDetached(BasePage page)
        {
        }

        /// <summary>
        /// Applies the same connectivity reset as Back, except when this view's own navigation
        /// removed the page.
        /// </summary>
        public void DidRemove()
        {
            if (!ignorePageRemoved)
            {
                if (_app.ServerConnectivity == ServerConnectivity.NoLicence || _app.ServerConnectivity == ServerConnectivity.GastroDayBreakError)
                {
                    _app.ServerConnectivity = ServerConnectivity.Unauthorised;
                    _app.dataProvider.BackgroundTask.WakeBackgroundTask();
                }
            }
        }
    }
}
