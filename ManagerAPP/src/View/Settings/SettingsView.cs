/*
 * Builds and drives the settings screen, a table view of sections and cells with pending values
 * that only take effect through the menu bar's save command. The constructor first prunes the
 * table and keeps references to the credentials section and several cells, so later handlers can
 * remove and re-insert them. Each tap handler shows an action sheet and stores the pick in a
 * pending field (language, theme, currency, newBackend, newGastroDayBreak), updates its label and
 * refreshes the menu bar. The credential fields start from the stored settings, and the login
 * prefix typed by the user decides which server cells are visible and which backend is selected.
 * The ignoreDataAction flag lets the change handlers skip UpdateMenuBar.
 */
using Syncfusion.SfDataGrid.XForms;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Xamarin.Forms;
using ManagerAPP.GlobalizationHandler.Languages;
using Acr.UserDialogs;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;

namespace ManagerAPP
{
    public partial class SettingsView : ContentView, ITile, IPageRemoved {
        private const string DemoModeLogin = "demouser";
        private const string DemoModePassword = "<demo-password>";

        private MenuBarViewModel mbViewModel;

        private App _app = (App)Application.Current;
        private string language;
        private string theme;
        private string currency;
        private bool hideCurrency;
        /// <summary>
        /// Pending day-break hour, 0 to 23, where -1 means the server's own value, shown as that
        /// label instead of a time.
        /// </summary>
        private int newGastroDayBreak = -2;
        private int currGastroDayBreak = -2;
        private Color textColorEnabled;
        private Color textColorDisabled = Color.Gray;

        private TableSection tableSectionCredentials;
        private Cell serverUrlCell;
        private Cell apiTokenCell;
        private Cell gastroDayBreakCell;
        private Cell demoServerCell;
        /// <summary>
        /// While set, the text and switch change handlers return at once and the menu bar is not
        /// refreshed.
        /// </summary>
        private bool ignoreDataAction;
        private bool ignorePageRemoved;
        private string currBackend;
        /// <summary>
        /// Backend chosen on this screen; it can differ from currBackend until saved, and
        /// RefreshServerUrl may also change it from the login prefix.
        /// </summary>
        private string newBackend;
        private Cell backendCell;

        /// <summary>
        /// Reset to defaults in InitializeCredentials; oldCurrency is then refreshed again by
        /// InitCurrency.
        /// </summary>
        private string oldUserName;
        private string oldPassword;
        private bool oldDemoServer;
        private string oldCurrency;

        public SettingsView() {
            InitializeComponent();

            tableView.HasUnevenRows = Device.OnPlatform(false, true, false);
            // Order matters: both trailing cells are removed before index 0, so the earlier
            // removals are not shifted by the later one.
            tableView.Root[2].RemoveAt(tableView.Root[2].Count - 1);  // Remove custom fullscreen option
            tableView.Root[2].RemoveAt(tableView.Root[2].Count - 1);  // Remove custom start with last view option
            tableView.Root[2].RemoveAt(0);  // Remove keep screen on option
            // Runs before the beta section may be removed, because the index 3 edited here is that
            // section.
            tableView.Root[3].Remove(tableView.Root[3].Last()); // Remove TextColorSwitch
            if (!AppSettings.BetaVersion)
                tableView.Root.RemoveAt(3);  // Remove beta settings

            // After the pruning above, index 1 holds the credentials section; the reference is
            // kept so ShowBackendSync can put it back if it is removed.
            tableSectionCredentials = tableView.Root[1];
            tableSectionCredentials.Remove(tableSectionCredentials.Last());     // Remove demo server switch
            // With the demo switch gone, the server URL cell is second to last and the API token
            // cell is last; both are kept so RefreshServerUrl can add and remove them.
            serverUrlCell = tableSectionCredentials.ElementAt(tableSectionCredentials.Count - 2);
            apiTokenCell = tableSectionCredentials.Last();
            gastroDayBreakCell = tableView.Root[2].First();
            backendCell = tableView.Root[0].Last();

            // Captured before InitializePage runs, as the label color to use for enabled text.
            textColorEnabled = LabelLogin.TextColor;
            
            InitializePage();

            mbViewModel = new MenuBarViewModel(AppResources.menu_settings, "");
            mbViewModel.HasTrend = false;   // Disable trend view in menu bar
            mbViewModel.HasMenu = false;    // Remove menu view from menu bar
            mbViewModel.HasBack = true;
            // Each menu bar command defers its work to the main thread, since these methods touch
            // UI elements.
            mbViewModel.SaveAndUpdate = new Command(() => { Device.BeginInvokeOnMainThread(() => { SaveAndUpdate(); }); });
            mbViewModel.CancelUpdate = new Command(() => { Device.BeginInvokeOnMainThread(() => { Cancel(); }); });
            mbViewModel.BackPressed = new Command(() => { Device.BeginInvokeOnMainThread(() => { Back(); }); });

            // Bind tap actions
            stackTime.GestureRecognizers.Add(new TapGestureRecognizer(ShowTimeSync));
            stackLanguage.GestureRecognizers.Add(new TapGestureRecognizer(ShowLanguageSync));
            stackGastroDayBreak.GestureRecognizers.Add(new TapGestureRecognizer(ShowGastroDayBreakSync));
            stackCurrency.GestureRecognizers.Add(new TapGestureRecognizer(ShowCurrencySync));
            stackAbrev.GestureRecognizers.Add(new TapGestureRecognizer(ShowAbrevSync));
            stackMet.GestureRecognizers.Add(new TapGestureRecognizer(ShowMetricSync));
            stackThemes.GestureRecognizers.Add(new TapGestureRecognizer(ShowThemeSync));
            stackBackend.GestureRecognizers.Add(new TapGestureRecognizer(ShowBackendSync));
        }

        private async void ShowTimeSync(object sender) {
            string[] buttons = { "5 min", "15 min", "30 min" };
            // Only the label changes here; no pending field or menu bar refresh is involved.
            string result = await UserDialogs.Instance.ActionSheetAsync("Set Interval Synctime", AppResources.cancel, null, null, buttons);
            if (result != AppResources.cancel)
            {
                syncTime.Text = result;
            }
        }

        private async void ShowBackendSync(object sender) {
            string[] buttons = { "obviVo", "myNortavel" };
            string result = await UserDialogs.Instance.ActionSheetAsync(AppResources.set_labeldatasource, AppResources.cancel, null, null, buttons);
            // Cancel and re-picking the current backend are ignored, so the fields are not cleared
            // needlessly.
            if (result != AppResources.cancel && result != newBackend) {
                newBackend = result;
                // Re-inserts the credentials section when it is missing, either because only one
                // section is left or because another section now sits at index 1.
                if (tableView.Root.Count == 1 || tableView.Root[1] != tableSectionCredentials) {
                    tableView.Root.Insert(1, tableSectionCredentials);
                }
                if (!tableView.Root[2].Contains(gastroDayBreakCell)) {
                    tableView.Root[2].Insert(0, gastroDayBreakCell);
                }
                // A backend switch clears all credential fields, because credentials from one
                // backend do not apply to the other.
                UpdateBackend();
                loginField.Text = "";
                pwdField.Text = "";
                urlField.Text = "";
                tokenField.Text = "";
                // One backend has no server-mode option, so its switch is forced off and locked;
                // the other re-enables it.
                if (newBackend == "myNortavel") {
                    CheckServerMode.IsToggled = false;
                    CheckServerMode.IsEnabled = false;
                } else {
                    CheckServerMode.IsEnabled = true;
                }
                // Resets the day break to the server value, because any hour chosen before
                // belonged to the previous backend.
                newGastroDayBreak = -1;
                UpdateGastroDayBreakCell();
                UpdateMenuBar();
            }
        }

        private void UpdateBackend() {
            if (newBackend == "") {
                backendSett.Text = AppResources.pleaseSelect;
                return;
            }
            backendSett.Text = newBackend;
        }

        private async void ShowGastroDayBreakSync(object sender) {
            // With offset 24 the sheet lists only the hours 00:00 to 23:00. With offset 25 a
            // server-value entry sits first and the hours move down by one.
            int valueOffset = 24;
            if (!_app.AppSettings.DataLoaded || newGastroDayBreak == -1 || /* new gastroDayBreak was "reset" last time */
                ((LoginName != _app.AppSettings.Username && "xapi/"+LoginName != _app.AppSettings.Username) || _app.AppSettings.ServerUrl != urlField.Text)) { /* we have not send login successfully */
                // The server-value entry is offered if data is not loaded, if the server value is
                // already chosen, or if the entered login (with or without the xapi/ prefix) or
                // URL differs from the saved one.
                valueOffset = 25;
            }
            string[] entries = new string[valueOffset];
            if (valueOffset == 25) entries[0] = AppResources.set_gastrodaybreak_server_value;
            for (int i = 0; i < 24; i++) {
                // The % binds before +, so hours land at i + 0 or i + 1. Example: with offset 25,
                // "07:00" is stored at index 8.
                entries[i + valueOffset % 24] = string.Format("{0:D2}:00", i);
            }
            var result = await UserDialogs.Instance.ActionSheetAsync(null, AppResources.cancel, null, null, entries);
            if (result != AppResources.cancel) {
                int index = entries.ToList().IndexOf(result);
                if (index != -1) {
                    // Maps back with the same shift: with offset 25, index 8 gives 7 and the
                    // server entry at index 0 gives -1; with offset 24 the index is the hour.
                    newGastroDayBreak = index - (valueOffset % 24);
                    UpdateGastroDayBreakCell();
                    UpdateMenuBar();
                }
            }
        }

        private void UpdateGastroDayBreakCell() {
            // -1 is shown as the server-value label, and any other value is shown as a two-digit
            // hour.
            if (newGastroDayBreak == -1) {
                gastroDayBreakSett.Text = AppResources.set_gastrodaybreak_server_value;
            } else {
                gastroDayBreakSett.Text = string.Format("{0:D2}:00", newGastroDayBreak);
            }
        }

        private async void ShowLanguageSync(object sender) {
            // Create languages ActionSheet-button list
            var buttons = new string[Localize.SupportedLanguages.Length + 1];
            // Slot 0 is automatic detection, and slot i holds SupportedLanguages[i-1], so the list
            // is one longer than the language list.
            buttons[0] = AppResources.lang_auto;
            for (int i = 1; i < buttons.Length; i++) {
                buttons[i] = Localize.GetString("lang_" + Localize.SupportedLanguages[i-1]);
            }

            // Create and show ActionSheet
            var result = await UserDialogs.Instance.ActionSheetAsync(null, AppResources.cancel, null, null, buttons);

            // Process user choice
            if (result != AppResources.cancel)
            {
                int index = -1;
                for (int i = 0; i < buttons.Length; i++)
                {
                    if (buttons[i] == result)
                    {
                        index = i;
                        break;
                    }
                }

                // If no button matched (index -1) or slot 0 was picked, the language falls back to
                // "auto". If two labels are the same, the first match wins.
                var lang = "auto";
                if (index > 0)
                {
                    lang = Localize.SupportedLanguages[index - 1];
                }

                languageSett.Text = Localize.GetString("lang_" + lang);
                language = lang;
                UpdateMenuBar();
            }
        }

        private async void ShowThemeSync(object sender) {
            // Create themes ActionSheet-button list
            var buttons = new string[]{ "Default", "Theme1", "Theme2", "Theme3" };

            // Create and show ActionSheet
            var result = await UserDialogs.Instance.ActionSheetAsync("Set Theme", AppResources.cancel, null, null, buttons);

            // Process user choice
            if (result != AppResources.cancel)
            {
                // The button text itself is stored as the theme name.
                theme = result;
                themeSett.Text = result;
                UpdateMenuBar();
            }
        }

        private async void ShowCurrencySync(object sender) {
            // The currency cannot be changed while demo mode is on.
            if (CheckDemoMode.IsToggled) {
                return;
            }

            // Create currency ActionSheet-button list
            var currencies = Localize.SupportedCurrencies;
            var buttons = new string[Localize.SupportedCurrencies.Length];
            for (int i = 0; i < currencies.Length; i++)
            {
                buttons[i] = currencies[i].Text;
            }
            
            // Create and show ActionSheet
            var result = await UserDialogs.Instance.ActionSheetAsync(AppResources.set_labelcurrency, AppResources.cancel, null, null, buttons);
            
            // Process user choice
            if (result != AppResources.cancel)
            {
                for (int i = 0; i < currencies.Length; i++)
                {
                    // The displayed text is matched back to its ISO code; the first currency with
                    // that text wins.
                    if (currencies[i].Text == result)
                    {
                        currency = currencies[i].IsoCode;
                        currencySett.Text = result;
                        UpdateMenuBar();
                        break;
                    }
                }
            }
        }

        private async void ShowAbrevSync(object sender) {
            string[] buttons = { "Beginning", "Middle", "End" };
            string result = await UserDialogs.Instance.ActionSheetAsync("Set abreviation", AppResources.cancel, null, null, buttons);
            if (result != AppResources.cancel)
            {
                abrevSett.Text = result;
            }
        }

        private async void ShowMetricSync(object sender) {
            // Only the label changes here; the choice is not kept in a pending field.
            string[] buttons = { "10 €", "100 €", "1000 €" };
            string result = await UserDialogs.Instance.ActionSheetAsync("Set metric", AppResources.cancel, null, null, buttons);
            if (result != AppResources.cancel)
            {
                metricSett.Text = result;
            }
        }

        /// <summary>
        /// Initializes the credential fields (backend).
        /// </summary>
        private void InitializeCredentials() {
            // Copy backend settings to textBoxes
            string username = _app.AppSettings.Username;
            string password = _app.AppSettings.Password;
            bool serverMode = _app.AppSettings.DemoServer;
            var backend = _app.AppSettings.Backend;

            // Remove API identifier if exists
            if (username != null && username.StartsWith("xapi/")) {
                // Strips the 5-character API prefix for display, e.g. "xapi/abc" becomes "abc".
                // ShowGastroDayBreakSync adds it back when comparing with the stored username.
                username = username.Substring(5);
            }

            // Set old credentials
            oldPassword = "";
            oldUserName = "";
            oldDemoServer = false;
            oldCurrency = _app.AppSettings.Currency;

            // Setup Backend labels
            loginField.Text = "";
            pwdField.Text = "";
            // Both values start equal, so a difference later means the user picked another
            // backend.
            currBackend = newBackend = backend;
            UpdateBackend();

            bool isDemo = _app.AppSettings.IsDemo;
            CheckDemoMode.IsToggled = isDemo;
            SetDemoMode(isDemo);

            urlField.Text = _app.AppSettings.ServerUrl;

            // In demo mode the login, password and server-mode fields stay blank and only the URL
            // is filled.
            if (isDemo)
            {
                oldDemoServer = false;
            }
            else
            {
                // Set credentials
                loginField.Text = username ?? "";
                pwdField.Text = password ?? "";                
                CheckServerMode.IsToggled = serverMode;
                // The show-password switch is usable only when no password is stored, so a saved
                // password cannot be revealed.
                CheckKlarText.IsEnabled = string.IsNullOrWhiteSpace(password);
            }
        }

        /// <summary>
        /// Initializes the currency.
        /// </summary>
        private void InitCurrency() {
            var currencyInfo = Localize.GetCurrency(_app.AppSettings.Currency);
            currencySett.Text = currencyInfo.Text;
            currency = currencyInfo.IsoCode;
            // Overwrites the value InitializeCredentials stored with the ISO code from the
            // currency lookup, so the baseline matches what ShowCurrencySync stores.
            oldCurrency = currency;
            hideCurrency = _app.AppSettings.HideCurrency;
            HideCurrencySwitch.IsToggled = hideCurrency;
        }

        /// <summary>
        /// Show/Hide password action of show password switch cell.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
        private void ShowPassword(object sender, EventArgs e) {
            pwdField.IsPassword = !CheckKlarText.IsToggled;
        }

        /// <summary>
        /// Handles text changes of the entry fields.
        /// </summary>
        /// <param name="sender">The object that sends the event.</param>
        /// <param name="e">The <see cref="TextChangedEventArgs"/> instance containing the event data.</param>
        private void UpdateTextAction(object sender, TextChangedEventArgs e) {
            // Prevent multiple access
            if (ignoreDataAction || e.OldTextValue == null)
            {
                return;
            }

            // Update UI
            UpdateMenuBar();

            // Enable show password switch when the password is cleared
            if (sender == pwdField)
            {
                if (string.IsNullOrWhiteSpace(e.NewTextValue))
                {
                    // Clearing the password unlocks the show-password switch that
                    // InitializeCredentials may have disabled.
                    CheckKlarText.IsEnabled = true;
                }
            }

            if (sender == loginField)
            {
                // Only login edits are checked, because the prefix of the login decides which
                // cells are shown and which backend is used.
                RefreshServerUrl();
            }
            
        }

        private void RefreshServerUrl()
        {
            // In demo mode the cell layout is left as SetDemoMode arranged it.
            if (CheckDemoMode.IsToggled)
            {
                return;
            }

            if (loginField.Text.StartsWith("url/") || loginField.Text.StartsWith("xapi/"))
            {
                // Contains checks stop a cell from being added twice. Added cells go to the end of
                // the section, so within one call the URL cell comes before the token cell.
                if (!tableSectionCredentials.Contains(serverUrlCell))
                {
                    tableSectionCredentials.Add(serverUrlCell);
                }
            }
            else
            {
                if (tableSectionCredentials.Contains(serverUrlCell))
                {
                    tableSectionCredentials.Remove(serverUrlCell);
                }
            }
            if (loginField.Text.StartsWith("xapi/"))
            {
                if (!tableSectionCredentials.Contains(apiTokenCell))
                {
                    tableSectionCredentials.Add(apiTokenCell);
                }
                // A "xapi/" login forces the API-token backend, even if the user picked the other
                // one in ShowBackendSync.
                if (newBackend != "myNortavel")
                {
                    newBackend = "myNortavel";
                    UpdateBackend();
                }
            }
            else
            {
                if (tableSectionCredentials.Contains(apiTokenCell))
                {
                    tableSectionCredentials.Remove(apiTokenCell);
                }
            }
            // These prefixes force the other backend. Because they are checked last, they override
            // the choice made above for a "xapi/" login.
            if (loginField.Text.StartsWith("url/") || loginField.Text.StartsWith("hotfix/") || loginField.Text.StartsWith("test/"))
            {
                newBackend = "obviVo";
                UpdateBackend();
            }
        }

        /// <summary>
        /// Updates the switch action.
        /// </summary>
        /// <param name="sender">The object that sends the event.</param>
        /// <param name="e">The event arguments. (Current "On" state in <see cref="ToggledEventArgs.Value"/>)</param>
        private void UpdateSwitchAction(object sender, EventArgs e) {
            // Switch events caused by code rather than the user are skipped through this flag.
            if (ignoreDataAction)
            {
                return;
            }
            UpdateMenuBar();
        }

        /// <summary>
        /// Updates the demo mode state
        /// </summary>
        /// <param name="sender">The object that sends the event.</param>
        /// <param name="eventArgs">The event arguments.</param>
        private void UpdateDemoMode(object sender, EventArgs eventArgs)
        {
            // The demo switch changes the screen layout through SetDemoMode, then refreshes the
            // menu bar.
            SetDemoMode(CheckDemoMode.IsToggled);
            UpdateMenuBar();
        }
    }
}
