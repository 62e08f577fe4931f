/*
 * Keeps the app's user settings in memory and mirrors most of them into the application's
 * Properties dictionary, one key per setting. The constructor reads stored values over built-in
 * defaults, infers a missing backend from the credentials, picks a currency and derives the
 * effective licence. Most setters compare with the current value, write the key, queue a
 * background save through saveSettings and often raise a change notification. The ignoreSaving
 * flag lets a group of writes skip those saves and must be cleared afterwards. Backend, sort
 * orders, the stored licence and JSON values are read from Properties on every access rather than
 * cached.
 */
using System;
using System.Collections.Generic;
using ManagerAPP.Model;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Xamarin.Forms;
using static ManagerApp.AppTracker;

namespace ManagerAPP
{
    public class AppSettings : ViewModelBase
    {
        /// <summary>
        /// When username and password both equal this value and the demo server flag is set, IsDemo
        /// is true, and CheckLicence then gives the account a Basic licence.
        /// </summary>
        public const string DemoMode = "mynortavelapp";


        readonly App _app;

        /// <summary>
        /// While true, saveSettings does nothing and the PluWatchList setter raises no change; the
        /// writes still land in Properties and go out with the next save after the flag is cleared.
        /// </summary>
        bool ignoreSaving;

        public AppSettings(App app = null)
        {
            // Uses the running application when no App is passed in.
            _app = app ?? (App)Application.Current;

            // Defaults first; each stored value found below replaces its default, and a missing
            // key keeps it.
            _username = "";
            _password = "";
            _demoServer = false;
            _selectedSite = "";
            _selectedStartDate = "";
            _selectedReviewPeriod = (int)ReviewPeriod.DAY;
            _synctime = 15;
            _language = "auto";
            _currency = "";
            _appcurrency = "EUR";
            _abreviation = "Middle";
            _unitmesurement = 1000;
            _dataLoaded = false;
            _fullscreen = false;

            _sitesListOption = 0;
            _sitesSortingOption = 0;

            _sitesUniquePluNumbers = true;

            _serverUrl = "";
            _apiToken = "";

            object val;
            if (!_app.Properties.ContainsKey("__vma_firststart__"))
            {
                // If there is not FirstStart property here must be two options: clean/update install. In any cases we need to ignore saving 
                ignoreSaving = true;
                // A stored database version means an earlier install already ran, so FirstStart is
                // stored as false, otherwise true. The key exists from then on, so this block runs
                // only once; the value stays in memory until a later save because saving is
                // suppressed here.
                FirstStart = !_app.Properties.ContainsKey("__vma_dbversion__");
                ignoreSaving = false;
            }
            if (_app.Properties.TryGetValue("__vma_username__", out val))
            {
                _username = (string)val;
            }
            if (_app.Properties.TryGetValue("__vma_password__", out val))
            {
                _password = (string)val;
            }
            if (_app.Properties.TryGetValue("__vma_demoserver__", out val))
            {
                _demoServer = (bool)val;
            }
            if (_app.Properties.TryGetValue("__vma_selectedsite__", out val))
            {
                _selectedSite = (string)val;
            }
            if (_app.Properties.TryGetValue("__vma_selectedstartdate__", out val))
            {
                _selectedStartDate = (string)val;
            }
            if (_app.Properties.TryGetValue("__vma_selectedreviewperiod__", out val))
            {
                _selectedReviewPeriod = (int)val;
            }
            if (_app.Properties.TryGetValue("__vma_language__", out val))
            {
                _language = (string)val;
            }
            // Only a non-blank string counts, so a stored empty currency leaves _currency empty
            // and triggers the fallback further down.
            if (_app.Properties.TryGetValue("__vma_currency__", out val) && val is string && !string.IsNullOrWhiteSpace(val as string))
            {
                _currency = (string)val;
            }
            // Unlike the currency, an empty string is kept here, because AppCurrency and
            // HideCurrency give an empty app currency its own meaning.
            if (_app.Properties.TryGetValue("__vma_appcurrency__", out val) && val is string)
            {
                _appcurrency = (string)val;
            }
            if (_app.Properties.TryGetValue("__vma_dataloaded__", out val))
            {
                _dataLoaded = (bool)val;
            }
            if (_app.Properties.TryGetValue("__vma_siteslistoption__", out val))
            {
                _sitesListOption = (int)val;
            }
            if (_app.Properties.TryGetValue("__vma_sitessortingoption__", out val))
            {
                _sitesSortingOption = (int)val;
            }
            if (_app.Properties.TryGetValue("__vma_sitesuniqueplunumbers__", out val))
            {
                _sitesUniquePluNumbers = (bool)val;
            }
            if (_app.Properties.TryGetValue("__vma_serverurl__", out val))
            {
                _serverUrl = (string)val;
            }
            if (_app.Properties.TryGetValue("__vma_apitoken__", out val))
            {
                _apiToken = (string)val;
            }
            // Full screen is restored only in beta builds; other builds keep false.
            if (BetaVersion && _app.Properties.TryGetValue("__vma_fullscreen__", out val))
            {
                _fullscreen = (bool)val;
            }
            if (_app.Properties.TryGetValue("__vma_gastrodaybreak__", out val))
            {
                _gastroDayBreak = (int)val;
            }

            // Infer the backend from the usename if it has not been explicitly provided
            if (Backend == null)
            {
                // A username with the xapi/ prefix selects one fixed backend name, demo or
                // incomplete credentials store an empty name, and anything else stores the other
                // name. An empty string is not null, so this inference runs only while no backend
                // key exists at all.
                if ((_username ?? "").StartsWith("xapi/")) Backend = "myNortavel";
                else if (IsDemo || (string.IsNullOrEmpty(_username) || string.IsNullOrEmpty(_password))) Backend = "";
                else Backend = "obviVo";
            }

            // Example: a fresh install with no credentials and no loaded data takes the device's
            // currency code; once an account or data exists, the fallback is EUR. The app currency
            // is then set to match.
            if (_currency == "")
            {
                if (!_dataLoaded && _username == "" && _password == "")
                {
                    _currency = Localize.GetSystemCurrency().IsoCode;
                }
                else
                {
                    _currency = "EUR";
                }
                _appcurrency = _currency;
            }

            // Recompute the effective licence from the raw contract and date already stored, so
            // Licence holds a value before any server check.
            ContractType ct;
            string date;
            LoadLicence(out ct, out date);
            SetLicence(ct, date);

            var found = false;
            // A stored language survives only when it is in the supported list and this is a beta
            // build; in every other case it falls back to auto.
            foreach (var s in Localize.SupportedLanguages)
            {
                if (_language == s)
                {
                    found = true;
                    break;
                }
            }
            if (!found || !BetaVersion)
            {
                _language = "auto";
            }
        }

        string _username;

        public string Username
        {
            get { return _username; }
        }

        string _password;

        public string Password
        {
            get { return _password; }
        }

        bool _demoServer;

        public bool DemoServer
        {
            get { return _demoServer; }
        }

        string _serverUrl;

        public string ServerUrl
        {
            get { return _serverUrl; }
        }

        string _apiToken;

        public string ApiToken
        {
            get { return _apiToken; }
        }       

        /// <summary>
        /// Set by SetCredentials to the username held before each call, whether or not the username
        /// then changes.
        /// </summary>
        public string PreviousUsername { get; private set; }

        public bool IsDemo
        {
            get { return _demoServer && _username == DemoMode && _password == DemoMode; }
        }

        /// <summary>
        /// Set to 15 in the constructor and never loaded from storage.
        /// </summary>
        int _synctime;
        public int SyncTime
        {
            get { return _synctime; }
        }



        public static bool BetaVersion
        {
            // Asked of the platform service on each access, not cached.
            get { return DependencyService.Get<ILocalize>().BetaVersion(); }
        }

        public static string Version
        {
            get { return AppDefines.VERSION; }
        }

        string _currency;
        public string Currency
        {
            get { return _currency; }
            set
            {
                if (value != _currency)
                {
                    _currency = value;
                    _app.Properties["__vma_currency__"] = _currency;
                    // A non-empty app currency always follows the main currency; an empty one
                    // stays empty, so that state survives a currency change.
                    if (!string.IsNullOrEmpty(_appcurrency))
                    {
                        _appcurrency = _currency;
                        _app.Properties["__vma_appcurrency__"] = _appcurrency;
                    }
                    // Currency formatting is reinitialised before notifying, so bound views read
                    // the new values.
                    Localize.InitCurrency(_currency,_appcurrency, HideCurrency);
                    saveSettings();
                    if (!string.IsNullOrEmpty(_appcurrency))
                        RaisePropertyChanged("AppCurrency");
                    RaisePropertyChanged("Currency");
                }
            }
        }

        string _appcurrency;
        public string AppCurrency
        {
            // Example: with currency CHF and a stored app currency of EUR, this returns CHF; with
            // an empty app currency it returns the empty string.
            get {
                if (!string.IsNullOrEmpty(_appcurrency))
                {
                    return _currency;
                }
                return _appcurrency; 
            }
            set {
                if (value != _appcurrency)
                {
                    // Any non-empty value is replaced by the current currency, so this setter only
                    // switches between following the main currency and the empty state. Example:
                    // setting USD while the currency is CHF stores CHF.
                    if (string.IsNullOrEmpty(value))
                    {
                        _appcurrency = "";
                    }
                    else {
                        _appcurrency = _currency;
                    }
                    _app.Properties["__vma_appcurrency__"] = _appcurrency;
                    Localize.InitCurrency(_currency, _appcurrency, HideCurrency);
                    saveSettings();
                    RaisePropertyChanged("AppCurrency");
                }
            }
        }

        string _abreviation;
        public string Abreviation
        {
            get { return _abreviation; }
        }

        int _unitmesurement;
        public int UniteMesurement
        {
            get { return _unitmesurement; }
        }

        /// <summary>
        /// Applies a login: every argument that differs from the stored value is written, with a
        /// null password or null demoServer meaning leave unchanged and a null apiToken treated as
        /// empty. If anything changed, settings are saved, the tracker's backend is updated and
        /// Credentials is raised unless firePropertyChanged is false; otherwise only a no-licence
        /// connection state is touched.
        /// </summary>
        public void SetCredentials(string username, string password = null, bool? demoServer = null, string serverUrl = "", string apiToken = "", bool firePropertyChanged = true, string backend = null)
        {
            var touched = false;
            var accountTouched = false;

            // The URL is normalised before comparison, so a missing trailing slash alone is no
            // change; base/api and base/api/ both store base/api/.
            serverUrl = serverUrl.Trim();
            if (!string.IsNullOrEmpty(serverUrl) && !serverUrl.EndsWith("/"))
            {
                serverUrl += "/";
            }

            PreviousUsername = _username;
            // Another account means a different username, a different explicit backend, or a url/
            // or xapi/ username whose server URL differs from the stored one.
            if (username != _username || 
                backend != null && backend != Backend ||
                (username != null && username.StartsWith("url/") && serverUrl != _serverUrl) ||
                (username != null && username.StartsWith("xapi/") && serverUrl != _serverUrl))
            {
                accountTouched = true;
                _username = username;
                _app.Properties["__vma_username__"] = username;
                // Drop the previous account's stored licence and contract date; the effective
                // licence is recomputed after the saves below.
                _app.Properties["__vma_licence__"] =  (int)0;
                _app.Properties["__vma_contractstartdate__"] = null;
                if (backend != null) Backend = backend;
                // Reset per-account list options and empty the watch list with saving suppressed,
                // so the single saveSettings call below writes everything together.
                ignoreSaving = true;
                SetSitesOptions(0, 0);
                SetFavoritesSortOrder(1, SortOrder.Descending);
                SetTopsSortOrder(1, SortOrder.Descending);
                PluWatchList = null;
                ignoreSaving = false;
                touched = true;
            }
            if (password != null && password != _password)
            {
                _password = password;
                _app.Properties["__vma_password__"] = password;
                touched = true;
            }
            if (demoServer != null && demoServer.HasValue && demoServer.Value != _demoServer)
            {
                _demoServer = demoServer.Value;
                _app.Properties["__vma_demoserver__"] = _demoServer;
                touched = true;
            }
            if (serverUrl != _serverUrl)
            {
                _serverUrl = serverUrl ?? "";
                _app.Properties["__vma_serverurl__"] = _serverUrl;
                touched = true;
            }
            if ((apiToken ?? "") != _apiToken)
            {
                _apiToken = apiToken ?? "";
                _app.Properties["__vma_apitoken__"] = _apiToken;
                touched = true;
            }

            if (touched)
            {
                saveSettings();
                if (accountTouched)
                {
                    // With an unknown contract and no date, CheckLicence gives Basic for the demo
                    // account, Free for blank credentials and otherwise decides from its fixed
                    // fallback start date, so a new account does not inherit the previous licence.
                    SetLicence(ContractType.Unknown, null);
                }
                Tracker.UpdateBackend();
                if (firePropertyChanged)
                    RaisePropertyChanged("Credentials");
            }
            else
            {
                // Force the data provider to retry again now if there was previously no licence
                if (_app.ServerConnectivity == ServerConnectivity.NoLicence)
                {
                    _app.ServerConnectivity = ServerConnectivity.Unauthorised;
                    _app.dataProvider.BackgroundTask.WakeBackgroundTask();
                }
            }
        }

        string _selectedSite;
        public string SelectedSite
        {
            get
            {
                // An empty selection reads as the __company__ key, so consumers always receive a
                // non-empty site id.
                if (!string.IsNullOrEmpty(_selectedSite))
                {
                    return _selectedSite;
                }
                return "__company__";
            }
            set
            {
                if (value != _selectedSite)
                {
                    _selectedSite = value ?? "";
                    _app.Properties["__vma_selectedsite__"] = _selectedSite;
                    saveSettings();
                    RaisePropertyChanged("SelectedSite");
                }
            }
        }

        string _selectedStartDate;
        public string SelectedStartDate
        {
            get {
                if (!string.IsNullOrEmpty(_selectedStartDate))
                {
                    return _selectedStartDate;
                }
                // With nothing stored this is today, formatted as an API date string and
                // recomputed on every read.
                return Localize.formatApiDate(DateTime.Now);
            }
        }

        int _selectedReviewPeriod;
        public ReviewPeriod SelectedReviewPeriod
        {
            get { return (ReviewPeriod)_selectedReviewPeriod; }
        }

        public void SetSelectedDateRange(string startDate, ReviewPeriod reviewPeriod)
        {
            // Compares against the raw fields rather than the getters, so an empty stored date
            // still counts as different from today's date string and gets stored.
            if (startDate != _selectedStartDate || (int)reviewPeriod != _selectedReviewPeriod)
            {
                // The change is logged with the requested values, including a null date, before
                // they are stored.
                Tracker.LogReviewPeriodChanged(startDate, reviewPeriod);
                _selectedStartDate = startDate ?? "";
                _selectedReviewPeriod = (int)reviewPeriod;
                _app.Properties["__vma_selectedstartdate__"] = _selectedStartDate;
                _app.Properties["__vma_selectedreviewperiod__"] = _selectedReviewPeriod;
                saveSettings();
                RaisePropertyChanged("SelectedDateRange");
            }
        }

        string _language;
        public string Language
        {
            get { return _language; }
            set
            {
                // Blank input means auto, so null or whitespace can never leave an empty language
                // stored.
                value = string.IsNullOrWhiteSpace(value) ? "auto" : value;
                if (value != _language)
                {
                    _language = value;
                    _app.Properties["__vma_language__"] = value;
                    saveSettings();
                    RaisePropertyChanged("Language");
                }
            }
        }

        /// <summary>
        /// Read and written straight through Properties. Null means no backend stored yet, which
        /// differs from the empty string set for demo or incomplete logins. The setter queues no
        /// save; the value goes out with the next saveSettings call.
        /// </summary>
        public string Backend
        {
            get
            {
                object v;
                if (_app.Properties.TryGetValue("__vma_backend__", out v))
                {
                    return (string)v;
                }
                return null;
            }
            set 
            { 
                _app.Properties["__vma_backend__"] = value;
            }
        }         

        /// <summary>
        /// Reads 0 when no version is stored; the constructor also treats the presence of this key
        /// as a sign of an earlier install.
        /// </summary>
        public int DatabaseVersion
        {
            get
            {
                object v;
                if (_app.Properties.TryGetValue("__vma_dbversion__", out v))
                    return (int)v;
                return 0;
            }
            set
            {
                if (DatabaseVersion != value)
                {
                    _app.Properties["__vma_dbversion__"] = value;
                    saveSettings();
                }
            }            
        }

        bool _dataLoaded;
        public bool DataLoaded
        {
            get { return _dataLoaded; }
            set
            {
                if (_dataLoaded != value)
                {
                    _dataLoaded = value;
                    _app.Properties["__vma_dataloaded__"] = value;
                    saveSettings();
                }
            }
        }

        bool _sitesUniquePluNumbers;
        public bool SitesUniquePluNumbers
        {
            get { return _sitesUniquePluNumbers; }
            set
            {
                if (_sitesUniquePluNumbers != value)
                {
                    _sitesUniquePluNumbers = value;
                    _app.Properties["__vma_sitesuniqueplunumbers__"] = value;
                    saveSettings();
                    RaisePropertyChanged("SitesUniquePluNumbers");
                }
            }
        }

        bool _fullscreen;
        public bool FullScreen
        {
            get { return _fullscreen; }
            set {
                // Ignored outside beta builds, matching the constructor, which restores the flag
                // only in beta.
                if (BetaVersion && _fullscreen != value)
                {
                    _fullscreen = value;
                    _app.Properties["__vma_fullscreen__"] = value;
                    saveSettings();
                    RaisePropertyChanged("FullScreen");
                }
            }
        }

        /// <summary>
        /// Raw stored contract, unlike Licence, which holds the effective value derived by
        /// CheckLicence.
        /// </summary>
        public ContractType Contract
        {
            get
            {
                ContractType ct;
                string date;
                LoadLicence(out ct, out date);
                return ct;
            }
        }

        public string ContractDate
        {
            get
            {
                ContractType ct;
                string date;
                LoadLicence(out ct, out date);
                return date;
            }
        }

        /// <summary>
        /// Effective licence, changed only through SetLicence.
        /// </summary>
        ContractType _contractType;
        public ContractType Licence
        {
            get { return _contractType; }
        }

        /// <summary>
        /// Derives the effective licence without side effects: demo gives Basic, a missing username
        /// or password gives Free, a stored Basic stays Basic, and any other contract is Basic only
        /// within 30 days of its start date. Example: a date parsed as 20 days ago gives Basic, 31
        /// days ago gives Free; an empty date uses a fixed fallback start date.
        /// </summary>
        public ContractType CheckLicence(ContractType ct, string date)
        {
            ContractType contract;
            if (IsDemo)
            {
                contract = ContractType.Basic;
            }
            else
            {
                if (string.IsNullOrWhiteSpace(_username) || string.IsNullOrWhiteSpace(_password))
                {
                    contract = ContractType.Free;
                }
                else if (ct == ContractType.Basic)
                {
                    contract = ct;
                }
                else
                {
                    var ctrdate = string.IsNullOrEmpty(date)
                        ? new DateTime(2017, 5, 1)
                        : Localize.parseApiDate(date);
                    // The 30th day is inclusive: a start date exactly 30 days before today at
                    // midnight still yields Basic.
                    if (ctrdate.AddDays(30) >= DateTime.Today)
                    {
                        contract = ContractType.Basic;
                    }
                    else
                    {
                        contract = ContractType.Free;
                    }
                }
            }
            return contract;
        }

        /// <summary>
        /// Stores the effective licence and raises ContractType only when it changes, then persists
        /// the raw contract and date only when they differ from what LoadLicence reads, so repeated
        /// calls with the same values write nothing.
        /// </summary>
        public void SetLicence(ContractType ct, string date)
        {
            var contract = CheckLicence(ct, date);
            if (contract != _contractType) {
                _contractType = contract;
                RaisePropertyChanged("ContractType");
            }

            ContractType t;
            string d;
            LoadLicence(out t, out d);
            if (t != ct || d != date)
            {
                _app.Properties["__vma_licence__"] = (int)ct;
                _app.Properties["__vma_contractstartdate__"] = date;
                saveSettings();
            }
        }

        /// <summary>
        /// Missing keys yield Unknown and a null date; SetCredentials stores 0 and null here when
        /// the account changes.
        /// </summary>
        void LoadLicence(out ContractType ct, out string date)
        {
            object val;
            if (_app.Properties.TryGetValue("__vma_licence__", out val))
            {
                ct = (ContractType)(int)val;
            }
            else
            {
                ct = ContractType.Unknown;
            }
            if (_app.Properties.TryGetValue("__vma_contractstartdate__", out val))
            {
                date = (string)val;
            }
            else
            {
                date = null;
            }
        }

        public string Theme
        {
            get { return "Default"; }
            set
            {
                if (Theme != value)
                {
                    _app.Properties["__vma_theme__"] = value;
                    saveSettings();
                }
            }
        }

        public string TINT
        {
            get
            {
                object v;
                if (_app.Properties.TryGetValue("__vma_tint__", out v))
                {
                    return (string)v;
                }
                return "008855"; // Default=008855
            }
            set
            {
                if (TINT != value)
                {
                    _app.Properties["__vma_tint__"] = value;
                    saveSettings();
                }
            }
        }


        /// <summary>
        /// Kept in Properties as a JSON string, so every get deserialises a fresh list; changing
        /// that list has no effect until it is assigned back.
        /// </summary>
        public List<PluRecord> PluWatchList
        {
            get
            {
                object v;
                if (_app.Properties.TryGetValue("__vma_pluwatchlist__", out v))
                    return JsonConvert.DeserializeObject<List<PluRecord>>(v as string);
                return new List<PluRecord>();
            }
            set
            {
                object v;
                // A missing key compares as an empty array and null assigns one, so setting null
                // or an empty list on a fresh install writes nothing. The comparison is on
                // serialised text, so the same items in another order count as a change.
                if (!_app.Properties.TryGetValue("__vma_pluwatchlist__", out v)) v = "[]";
                string s = (value == null) ? "[]" : JsonConvert.SerializeObject(value);
                if ((v as string) != s)
                {
                    _app.Properties["__vma_pluwatchlist__"] = s;
                    saveSettings();
                    if (!ignoreSaving)
                        RaisePropertyChanged("PluWatchList");
                    Tracker.UpdatePluWatchList();
                }
            }
        }

        int _sitesListOption;
        public int SitesListOption
        {
            get { return _sitesListOption; }
            set {
                if (value != _sitesListOption)
                {
                    _sitesListOption = value;
                    _app.Properties["__vma_siteslistoption__"] = value;
                    saveSettings();
                    RaisePropertyChanged("SitesListOption");
                }
            }
        }

        int _sitesSortingOption;
        public int SitesSortingOption
        {
            get { return _sitesSortingOption; }
            set
            {
                if (value != _sitesSortingOption)
                {
                    _sitesSortingOption = value;
                    _app.Properties["__vma_sitessortingoption__"] = value;
                    saveSettings();
                    RaisePropertyChanged("SitesSortingOption");
                }
            }
        }

        public void SetSitesOptions(int listOption, int sortingOption)
        {
            // When both values change, the sorting option is written directly without notification
            // and only SitesListOption raises one; otherwise each property setter runs and raises
            // its own change.
            if (listOption != _sitesListOption && sortingOption != _sitesSortingOption)
            {
                _sitesSortingOption = sortingOption;
                _app.Properties["__vma_sitessortingoption__"] = sortingOption;
                SitesListOption = listOption;
            }
            else {
                SitesListOption = listOption;
                SitesSortingOption = sortingOption;
            }
        }

        public void SetFavoritesSortOrder(int column, SortOrder order)
        {
            // The defaults of column 1 and descending come from the getters below, so setting
            // exactly those on a fresh install writes nothing. No change notification is raised.
            if (FavoritesSortOrder != order || FavoritesSortOrderColumn!=column)
            {
                _app.Properties["__vma_favssortcolumn__"] = column;
                _app.Properties["__vma_favssortorder__"] = (int)order;
                saveSettings();
            }
        }

        public int FavoritesSortOrderColumn
        {
            get
            {
                object v;
                if (!_app.Properties.TryGetValue("__vma_favssortcolumn__", out v))
                {
                    v = 1;
                }
                return (int)v;
            }
        }

        public SortOrder FavoritesSortOrder
        {
            get
            {
                object v;
                if (!_app.Properties.TryGetValue("__vma_favssortorder__", out v))
                {
                    v = (int)SortOrder.Descending;
                }
                return (SortOrder)v;
            }
        }

        /// <summary>
        /// Same scheme as the favourites order, under separate keys.
        /// </summary>
        public void SetTopsSortOrder(int column, SortOrder order)
        {
            if (TopsSortOrder != order || TopsSortOrderColumn!= column)
            {
                _app.Properties["__vma_topssortcolumn__"] = column;
                _app.Properties["__vma_topssortorder__"] = (int)order;
                saveSettings();
            }
        }

        public int TopsSortOrderColumn
        {
            get
            {
                object v;
                if (!_app.Properties.TryGetValue("__vma_topssortcolumn__", out v))
                {
                    v = 1;
                }
                return (int)v;
            }
        }

        public SortOrder TopsSortOrder
        {
            get
            {
                object v;
                if (!_app.Properties.TryGetValue("__vma_topssortorder__", out v))
                {
                    v = (int)SortOrder.Descending;
                }
                return (SortOrder)v;
            }
        }

        /// <summary>
        /// Fire-and-forget: the save runs on the thread pool and the caller does not wait, so a
        /// setter returns before the write reaches storage.
        /// </summary>
        void saveSettings()
        {
            if (!ignoreSaving)
            {
                Task.Run(async () =>
                {
                    await _app.SavePropertiesAsync();
                }
                );
            }
        }

        /// <summary>
        /// Hours that GastroNow and GastroToday subtract from the clock; not set in the
        /// constructor, so 0 unless stored.
        /// </summary>
        int _gastroDayBreak;
        public int GastroDayBreak
        {
            get { return _gastroDayBreak; }
            set {
                if (value != _gastroDayBreak)
                {
                    _gastroDayBreak = value;
                    _app.Properties["__vma_gastrodaybreak__"] = value;
                    saveSettings();
                }
            }
        }

        /// <summary>
        /// Stored as given and saved on every set, without comparison or notification; reads return
        /// null when unset or not a string.
        /// </summary>
        public string NewGastroDayBreak
        {
            get
            {
                object o;
                if (!_app.Properties.TryGetValue("__vma_newgastrodaybreak__", out o))
                {
                    return null;
                }
                return o as string;
            }
            set
            {
                _app.Properties["__vma_newgastrodaybreak__"] = value;
                saveSettings();
            }
        }

        /// <summary>
        /// Until set explicitly, currency is hidden exactly when the app currency is empty. The
        /// setter always writes, reinitialises currency formatting with the new flag and raises
        /// AppCurrency so views re-read the display.
        /// </summary>
        public bool HideCurrency
        {
            get {
                object o;
                if (!_app.Properties.TryGetValue("__vma_hidecurrency__", out o))
                {
                    return _appcurrency == "";
                }
                return (bool)o;
            }
            set
            {
                _app.Properties["__vma_hidecurrency__"] = value;
                Localize.InitCurrency( _currency, _appcurrency, value);
                saveSettings();
                RaisePropertyChanged("AppCurrency");
            }
        }

        public DateTime GastroNow
        {
            // Example: with a day break of 4, at 02:30 GastroNow is 22:30 of the previous day.
            get { return GastroDayBreak == 0 ? DateTime.Now : DateTime.Now.AddHours(-GastroDayBreak); }
        }

        public DateTime GastroToday
        {
            // With the same break, at 02:30 GastroToday is still yesterday's date; from 04:00 on
            // it is today.
            get { return GastroDayBreak == 0 ? DateTime.Today : GastroNow.Date; }
        }

        /// <summary>
        /// Reads true when unset. The setter writes whenever the key is missing, even if the value
        /// matches, so the constructor's first-start block finds the key from then on.
        /// </summary>
        public bool FirstStart
        {
            get
            {
                object v;
                if (!_app.Properties.TryGetValue("__vma_firststart__", out v)) v = true;
                return (bool)v;
            }
            set
            {
                if (!_app.Properties.ContainsKey("__vma_firststart__") || FirstStart != value)
                {
                    _app.Properties["__vma_firststart__"] = value;
                    saveSettings();
                }
            }
        }

        public bool FirstLogin
        {
            get
            {
                object v;
                // Unlike FirstStart, this reads false when unset.
                if (!_app.Properties.TryGetValue("__vma_firstlogin__", out v)) v = false;
                return (bool)v;
            }
            set
            {
                if (FirstLogin != value)
                {
                    _app.Properties["__vma_firstlogin__"] = value;
                    saveSettings();
                }
            }
        }

        /// <summary>
        /// A missing key deserialises as an empty JSON object, so T has to accept {}; a stored
        /// value has to be a string.
        /// </summary>
        public T LoadJson<T>(string key)
        {
            object v;
            if (!_app.Properties.TryGetValue(key, out v)) v = "{}";
            return JsonConvert.DeserializeObject<T>((string)v);
        }

        /// <summary>
        /// A null object is stored as an empty JSON object, matching what LoadJson assumes for
        /// missing keys.
        /// </summary>
        public void SaveJson(string key, Object o)
        {
            _app.Properties[key] = o == null ? "{}" : JsonConvert.SerializeObject(o);
            saveSettings();
        }

    }
}
