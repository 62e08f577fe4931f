/*
 * Runs an endless sync loop that pulls site lists, hourly sales, open invoices, clerk sales and
 * top/flop or watch-list product figures from the API service into the local database, and tells
 * views about new data through MessagingCenter messages keyed by topic. run() drives it: a pass
 * sleeps for a delay chosen by GetDelay, may wipe the database, purges old rows when the business
 * date changes, reloads sites, fetches today's figures, then backfills one earlier day per pass
 * through the loadLast8dSales flags. Settings, connectivity and day-break events cancel pending
 * requests, flag a database wipe and wake the loop by cancelling _cancelDelayToken. The update
 * helpers share the modified, requestSent, openSalesEmpty and companySiteToken fields with the
 * loop, and _lock guards token replacement and the backfill flags. HandleRequestResult turns each
 * response into the value of _app.ServerConnectivity.
 */
using Fusillade;
using ManagerAPP.DataBaseHandler;
using ManagerAPP.Messages;
using ManagerAPP.Model;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;
using ManagerAPP.Model.ObvivoDTO;
using ManagerAPP.Model.ObvivoDTO.Sales;
using ManagerAPP.Model.ObvivoDTO.Sites;
using Plugin.Connectivity;
using Plugin.Connectivity.Abstractions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ManagerAPP {

    /// <summary>
    /// Nothing is fetched until run() is started; the constructor only wires up events and primes
    /// the API service.
    /// </summary>
    public class BackgroundTask {
		private static readonly string TAG = "BGT";
        private readonly ApiService _apiService;
        private readonly ManagerAPPDataBase _db;
        private readonly App _app;
        /// <summary>
        /// Cancelling this source cuts the current Task.Delay in run() short. After such a wakeup
        /// run() disposes it and creates a new one, which is why WakeBackgroundTask and run() touch
        /// it only under _lock.
        /// </summary>
        private CancellationTokenSource _cancelDelayToken;
        /// <summary>
        /// Passed to every API request so that a credential change or a data reset can abort
        /// in-flight requests. Once cancelled it stays cancelled until run() replaces it at the
        /// start of the next request phase, and run() also checks it to skip the yesterday refresh
        /// and the backfill.
        /// </summary>
        private CancellationTokenSource _cancelRequestToken;
        /// <summary>
        /// Guards the swapping of both cancellation sources, the backfill flags and the credential
        /// comparison block.
        /// </summary>
        private readonly object _lock;
        /// <summary>
        /// Set by the row-level update helpers whenever a stored sales or clerk value was inserted
        /// or changed. run() reads it to decide which topics to announce and clears it at the end
        /// of every pass that reaches the request phase.
        /// </summary>
        private bool modified;
        /// <summary>
        /// Set by every method that issues a request. GetDelay probes server reachability only when
        /// the previous pass sent nothing.
        /// </summary>
        private bool requestSent;
        /// <summary>
        /// Set by event handlers and read at the top of a pass. When true, run() resets the
        /// database and restarts from a clean state.
        /// </summary>
        private bool truncateDatabase;
        /// <summary>
        /// Cached copies of the connection settings. OnAppSettingsChanged compares them with the
        /// current settings to work out which part of the credentials really changed.
        /// </summary>
        private string username;
        private bool demoServer;
        private string serverUrl;
        private string backend;
        /// <summary>
        /// Backfill flags. Index i stands for the business day i+1 days back: index 0 is yesterday
        /// and index 7 is eight days back. The value null means no backfill is pending, and
        /// GetDelay uses this to choose between a 10 ms and a one-minute pause.
        /// </summary>
        private bool[] loadLast8dSales;
        /// <summary>
        /// True while the stored open sales are known to be empty, for example after a wipe or a
        /// date purge. UpdateOpenSales uses it to skip writing a second empty result.
        /// </summary>
        private bool openSalesEmpty;
        /// <summary>
        /// Token of the site treated as the company record. "__company__" stands for the synthetic
        /// aggregate over several sites; in that case no sitetoken is sent with the open-sales
        /// request. UpdateSites sets it to the token GetCompanyStore finds, or to an empty string
        /// when there are no stores.
        /// </summary>
        private string companySiteToken = "__company__";
        /// <summary>
        /// Set when the watch list changes so the next pass refreshes today's data even though
        /// lastLocalUpdate is not yet due.
        /// </summary>
        private bool forceUpdate;

        /// <summary>
        /// Raised on the main thread through FireBackgroundTaskActionChangedEvent with the values
        /// Sleeping, LoadingSites and LoadingData.
        /// </summary>
        public event EventHandler<BackgroundTaskActionChangedEventArgs> OnBackgroundTaskActionChanged;
        
        /// <summary>
        /// Wires the settings, connectivity and day-break events, then copies the current
        /// connection settings into both the cached fields and the API service, so the first pass
        /// and later comparisons start from the same values.
        /// </summary>
        public BackgroundTask(ApiService apiService, ManagerAPPDataBase db) {
            _apiService = apiService;
            _db = db;
            // Application.Current must already be the App instance when this object is built,
            // because settings and connectivity state are read through it.
            _app = (App)Application.Current;
            _cancelDelayToken = new CancellationTokenSource();
            _cancelRequestToken = new CancellationTokenSource();
            _lock = new object();

            _app.AppSettings.PropertyChanged += OnAppSettingsChanged;
            CrossConnectivity.Current.ConnectivityChanged += OnConnectivityChanged;
            _apiService.GastroDayBreakMismatch += OnGastroDayBreakMismatch;
            modified = false;
            requestSent = false;
            truncateDatabase = false;
            username = _app.AppSettings.Username;
            demoServer = _app.AppSettings.DemoServer;
            serverUrl = _app.AppSettings.ServerUrl;
            backend = _app.AppSettings.Backend;
            _apiService.DemoServer = demoServer;
            _apiService.ServerUrl = serverUrl;
            _apiService.ApiToken = _app.AppSettings.ApiToken;
            _apiService.Backend = backend;
            _apiService.SetCredentials(username, _app.AppSettings.Password);

            Logger.I(TAG, "created");
        }

        /// <summary>
        /// A day-break mismatch reported by the API service makes the stored hourly data unusable,
        /// so all of it is dropped and reloaded.
        /// </summary>
        private void OnGastroDayBreakMismatch(object sender, EventArgs e) {
            ResetStoresData();
        }

        /// <summary>
        /// Only a change to connected wakes the loop. Going offline lets the current sleep run out,
        /// after which GetDelay chooses the 15-minute delay and marks the state Offline. The
        /// plugin's current state is checked rather than the event argument.
        /// </summary>
        private void OnConnectivityChanged(object sender, ConnectivityChangedEventArgs args) {
            Logger.I(TAG, "connectivity changed: " + (args.IsConnected ? "online" : "offine"));
            if (CrossConnectivity.Current.IsConnected) {
                WakeBackgroundTask();
            }
        }

        /// <summary>
        /// If run() is not sleeping at that moment, the source simply stays cancelled; the next
        /// Task.Delay then ends at once, and run() replaces the source in its catch block.
        /// </summary>
        public void WakeBackgroundTask() {
            lock (_lock) {
                if (_cancelDelayToken != null) {
                    Logger.I(TAG, "Waking background task");
                    _cancelDelayToken.Cancel();
                }
            }
        }

        /// <summary>
        /// Only requests and flags are handled here; the wipe itself happens at the top of the next
        /// pass inside run(), after the loop wakes.
        /// </summary>
        public void ResetStoresData() {
            _cancelRequestToken.Cancel();
            _apiService.CancelPendingRequests();
            truncateDatabase = true;
            WakeBackgroundTask();
        }

        /// <summary>
        /// Reacts to two groups of settings: a "Credentials" change, and a change to the watch list
        /// or to SitesUniquePluNumbers. Every other property name is ignored.
        /// </summary>
        private void OnAppSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args) {
            if (args.PropertyName == "Credentials") {
                Logger.I(TAG, "Credentials changed");
                lock (_lock) {
                    // Requests for the old account or server are aborted first, so that none of
                    // their responses get stored after the switch.
                    _cancelRequestToken.Cancel();
                    _apiService.CancelPendingRequests();
                    // The setting and the cached flag differ, so flipping the cached value is
                    // enough to match the setting.
                    if (demoServer != ((App)Application.Current).AppSettings.DemoServer) {
                        demoServer = !demoServer;
                        _apiService.DemoServer = demoServer;
                    }
                    // Comparing against _apiService.ServerUrl as well catches a service URL that
                    // has drifted from the cache. UpdateSites copies the service URL back into
                    // serverUrl after every successful sites request.
                    if (serverUrl != ((App)Application.Current).AppSettings.ServerUrl || serverUrl != _apiService.ServerUrl) {
                        serverUrl = ((App)Application.Current).AppSettings.ServerUrl;
                        _apiService.ServerUrl = serverUrl;
                        // A URL change drops the HTTP clients and the local data only when the
                        // service is in its Url mode and the username carries the "url/" prefix;
                        // the next branch does the same for Xapi mode with "xapi/", and also
                        // refreshes the token.
                        if (_apiService.Url && ((App)Application.Current).AppSettings.Username.StartsWith("url/")) {
                            _apiService.ResetHttpClients();
                            truncateDatabase = true;
                        }
                        if (_apiService.Xapi && ((App)Application.Current).AppSettings.Username.StartsWith("xapi/")) {
                            _apiService.ApiToken = ((App)Application.Current).AppSettings.ApiToken;
                            _apiService.ResetHttpClients();
                            truncateDatabase = true;
                        }
                    }
                    // An empty token setting is compared as ApiService.DefaultApiToken, so the
                    // service is updated only when the token in effect differs. The raw setting
                    // value is what gets assigned.
                    if ((string.IsNullOrEmpty(((App)Application.Current).AppSettings.ApiToken) ? ApiService.DefaultApiToken : ((App)Application.Current).AppSettings.ApiToken) != _apiService.ApiToken) {
                        _apiService.ApiToken = ((App)Application.Current).AppSettings.ApiToken;
                    }

                    // A different backend or username means a different data set: FirstLogin is
                    // raised and the database is flagged for a wipe.
                    if (backend != ((App)Application.Current).AppSettings.Backend) {
                        ((App)Application.Current).AppSettings.FirstLogin = true;
                        backend = ((App)Application.Current).AppSettings.Backend;
                        _apiService.Backend = backend;
                        truncateDatabase = true;
                    }
                    if (username != ((App)Application.Current).AppSettings.Username) {
                        ((App)Application.Current).AppSettings.FirstLogin = true;
                        username = ((App)Application.Current).AppSettings.Username;
                        truncateDatabase = true;
                    }
                    // Credentials are re-applied even when nothing differed. The state drops to
                    // Unauthorised until the next response shows the outcome, and then the loop is
                    // woken to try at once.
                    _apiService.SetCredentials(username, ((App)Application.Current).AppSettings.Password);
                    _app.ServerConnectivity = ServerConnectivity.Unauthorised;
                    WakeBackgroundTask();
                }
            } else if (args.PropertyName == "PluWatchList" || args.PropertyName == "SitesUniquePluNumbers") {
                Logger.I(TAG, "Watch list Changes");
                // The watch list is read once, outside the lock. Its Count decides the delete
                // cut-off below.
                List<PluRecord> watchlist = _app.AppSettings.PluWatchList;
                lock (_lock) {
                    // With an empty watch list the cut-off is tomorrow, so every favourite row up
                    // to and including today goes. Otherwise only rows before today are removed.
                    // Example: with GastroToday on day D, an empty list deletes rows dated before
                    // D+1, and a non-empty one those before D.
                    int rows = _db.ExecuteUpdate("delete from favoriteproducts where date<?", _app.AppSettings.GastroToday.AddDays((watchlist.Count==0) ? 1 : 0));
                    Logger.I(TAG, $"favs deleted: {rows}");

                    // Schedules a refetch of yesterday (index 0) and of days 7 and 8 back (indexes
                    // 6 and 7), the days that feed comparisons. If a backfill is already pending,
                    // only these three flags are raised and the other pending flags stay as they
                    // are.
                    if (loadLast8dSales == null) {
                        loadLast8dSales = new bool[8] { true, false, false, false, false, false, true, true };
                    } else {
                        loadLast8dSales[0] = true;
                        loadLast8dSales[6] = true;
                        loadLast8dSales[7] = true;
                    }
                    forceUpdate = true;
                }
                WakeBackgroundTask();
            }
        }

        /// <summary>
        /// Returns the next sleep in milliseconds. Order matters: licence and day-break errors win,
        /// then offline or rejected credentials, which also record the matching state, then the app
        /// sleeping, and only then the reachability probe. Example: when Authorised with backfill
        /// pending (force false) it returns 10 ms, so old days are fetched nearly back to back;
        /// once the backfill is done it returns one minute.
        /// </summary>
        private int GetDelay(bool force) {

            if (_app.ServerConnectivity == ServerConnectivity.NoLicence) {
                Logger.I(TAG, "setting max delay: No Licence !!!");
                return 15 * 60 * 1000; //15 min
            }
            if (_app.ServerConnectivity == ServerConnectivity.GastroDayBreakError) {
                Logger.I(TAG, "setting max delay: Gastro Day Break Error !!!");
                return 15 * 60 * 1000; //15 min
            }
            // Either condition yields 15 minutes. The stored state tells them apart:
            // AuthentificationFailed when the service reports invalid credentials, otherwise
            // Offline.
            if (!CrossConnectivity.Current.IsConnected || _apiService.InvalidCredentials) {
                Logger.I(TAG, $"setting max delay: IsConnected={CrossConnectivity.Current.IsConnected} InvalidCredentials={_apiService.InvalidCredentials}");
                _app.ServerConnectivity = _apiService.InvalidCredentials ? ServerConnectivity.AuthentificationFailed : ServerConnectivity.Offline;
                return 15 * 60 * 1000; //15 min
            }
            if (((App)Application.Current).IsSleeping) { // sleep 15 min
                return 15 * 60 * 1000;
            }
            // The probe runs only when the previous pass sent no request, and it blocks until the
            // reachability check completes. A negative result marks the server unreachable and
            // falls through to the one-minute return.
            if (!requestSent && !_apiService.IsRemoteReachable().Result) {
                _app.ServerConnectivity = ServerConnectivity.ServerNotReachable;
            }
            if (_app.ServerConnectivity == ServerConnectivity.Unauthorised || _app.ServerConnectivity == ServerConnectivity.Authorised)
                return force ? (1000 * 60) : 10; // 1 min if forced or very short
            return 1000 * 60; // 1 min
        }

		/// <summary>
		/// Never returns normally. A pass can end early through continue at several points, and
		/// exceptions thrown in the request phase are logged and followed by another pass.
		/// </summary>
		public async Task run() {
            // null forces the full restart block on the next pass, after construction or a wipe.
            // An empty string means the business date is unknown, so the new-date branch runs
            // again. Any other value is the API-formatted business date that was last fully set
            // up.
            string lastNewDate = null;
            // Refresh interval for licensed accounts: 55 seconds in beta builds and 295 seconds
            // otherwise. CalcNextSync adds it to the current time.
            int min = AppSettings.BetaVersion ? 55 : 295;
            int intervall = min * 1000;
            // Zero only for the first pass, which skips sleeping and sets one minute. GetDelay
            // never returns zero, so every later pass sleeps first.
            int delay = 0;
			// The time at or after which the next full refresh of today's data is due. Setting it
			// to now makes a refresh due on the same pass.
			DateTime lastLocalUpdate = DateTime.Now;

			Logger.I(TAG, "Background task running ...");

			while (true) {
                if (delay > 0) {
                    bool force;
                    lock (_lock) {
						// No pending backfill means "force" is true, which in GetDelay selects the
						// one-minute pause instead of the 10 ms one.
						force = loadLast8dSales == null;
                    }
                    delay = GetDelay(force);
                    try {
                        Logger.D(TAG, $"sleeping for {delay/1000} seconds");
                        FireBackgroundTaskActionChangedEvent(BackgroundTaskAction.Sleeping);
                        await Task.Delay(delay, _cancelDelayToken.Token).ConfigureAwait(false);
                    } catch (Exception e) {
						if (_cancelDelayToken.IsCancellationRequested) {
							Logger.I(TAG, "forced wakeup");
							lock (_lock) {
								_cancelDelayToken.Dispose();
								_cancelDelayToken = new CancellationTokenSource();
                            }
                        }
                    }
                } else {
                    delay = 1000 * 60; // 1 min
                }

                // While the app sleeps or has no licence a pass does nothing but sleep again.
                // NoLicence is left only when a credentials change sets the state back to
                // Unauthorised.
                if (((App)Application.Current).IsSleeping || _app.ServerConnectivity == ServerConnectivity.NoLicence) {
                    continue;
                }

                // The wipe runs here on the loop rather than in the event handlers. Setting
                // lastNewDate to null makes the restart block below run in this same pass.
                if (truncateDatabase) {
                    lastNewDate = null;
                    _db.ResetDatabase();
                    truncateDatabase = false;
                    openSalesEmpty = true;
					companySiteToken = "__company__";
					Logger.S(TAG, "database reseted");
                }

                // Restart: the backfill is cleared, a refresh is made due, the state is reset and
                // every data topic is announced, so that views reload from the now empty store.
                if (lastNewDate == null) {
					lastNewDate = "";
                    lock (_lock) {
                        loadLast8dSales = null;
                    }
                    lastLocalUpdate = DateTime.Now; // force update
					_app.ServerConnectivity = ServerConnectivity.Unauthorised;
					MessagingCenter.Send(new DataAvailableMessage(), "sites");
					MessagingCenter.Send(new DataAvailableMessage(), "projections");
					MessagingCenter.Send(new DataAvailableMessage(), "globalsales");
					MessagingCenter.Send(new DataAvailableMessage(), "opensales");
					MessagingCenter.Send(new DataAvailableMessage(), "topflop");
					MessagingCenter.Send(new DataAvailableMessage(false), "yesterdaysales");
                }

                // Without a network nothing below can succeed, so the pass ends before touching
                // the request token.
                if (!CrossConnectivity.Current.IsConnected) {
                    continue;
                }
                requestSent = false;

				try {
                    lock (_lock) {
                        // A source cancelled by a credentials change or a reset is replaced here,
                        // or every request in this pass would be aborted at once.
                        if (_cancelRequestToken.IsCancellationRequested) {
							_cancelRequestToken.Dispose();
							_cancelRequestToken = new CancellationTokenSource();
						}
                    }

					// The time the pass started, sent as the "lastsync" payload once sales are
					// stored.
					var rtime = DateTime.Now;
                    var gastroNow = _app.AppSettings.GastroNow;
					var date = Localize.formatApiDate(gastroNow);
                    // A new business date, or an unknown one after a failure. Old rows are purged:
                    // with gastroNow on day D, sales, sum, clerk, top/flop and favourite rows
                    // dated before D-9 go, and open-sale rows before D. The sales tables are
                    // filtered with API-formatted date strings, the others with DateTime values.
                    if (date != lastNewDate) {
                        Logger.I(TAG, "new date: " + date);
						var day = gastroNow.AddDays(-9);
						var rows = _db.ExecuteUpdate("delete from sales where date<?", Localize.formatApiDate(day));
                        rows += _db.ExecuteUpdate("delete from sumsales where date<?", Localize.formatApiDate(day));
                        rows += _db.ExecuteUpdate("delete from clerksale where date<?", day);
                        rows += _db.ExecuteUpdate("delete from dayclerksale where date<?", day);
                        rows += _db.ExecuteUpdate("delete from topflopplusale where date<?", day);
                        rows += _db.ExecuteUpdate("delete from favoriteproducts where date<?", day);
                        rows += _db.ExecuteUpdate("delete from opensale where date<?", gastroNow.Date);
                        rows += _db.ExecuteUpdate("delete from opendetail where date<?", gastroNow.Date);
                        openSalesEmpty = true;

                        Logger.I(TAG, $"old sales, sumsales, open, clerk and topflop/favs sales deleted: {rows}");
                        modified = false;
                        lock (_lock) {
                            // All eight earlier days are queued for refetch after the purge.
                            loadLast8dSales = new bool[8] { true, true, true, true, true, true, true, true };
                        }
                        // Only on a real date rollover, when a previous date existed, are views
                        // told to reload before the sites are refreshed. The restart block has
                        // already covered the first start.
                        if (!string.IsNullOrEmpty(lastNewDate)) {
                            Logger.I(TAG, "send msg: DataAvailableMessage/projections/globalsales/opensales/...");
                            MessagingCenter.Send(new DataAvailableMessage(), "projections");
                            MessagingCenter.Send(new DataAvailableMessage(), "globalsales");
                            MessagingCenter.Send(new DataAvailableMessage(), "opensales");
                            MessagingCenter.Send(new DataAvailableMessage(), "topflop");
                            MessagingCenter.Send(new DataAvailableMessage(false), "yesterdaysales");
							await Task.Delay(2000);
                        }
                        Logger.I(TAG, "updating sites");
                        _apiService.Logout();
                        FireBackgroundTaskActionChangedEvent(BackgroundTaskAction.LoadingSites);
                        var ct = await UpdateSites().ConfigureAwait(false);
                        // Unknown means the sites request or a pending day-break update failed.
                        // lastNewDate stays unchanged, so the next pass runs this whole branch
                        // again, purge included.
                        if (ct == ContractType.Unknown) {
                            Logger.W(TAG, "updating sites failed");
                            continue;
                        }
						// On the first load UpdateSites may have just set GastroDayBreak, so the
						// business time and date are read again after that change.
						if (!_app.AppSettings.DataLoaded) {
							gastroNow = _app.AppSettings.GastroNow;
							date = Localize.formatApiDate(gastroNow);
						}
                        modified = false;
                        lastNewDate = date;
                        lastLocalUpdate = DateTime.Now;
                    }

                    // Without a usable licence the date is marked unknown, so every later pass
                    // retries the sites request until the licence check passes.
                    if (_app.ServerConnectivity == ServerConnectivity.NoLicence || _app.AppSettings.Licence < ContractType.Basic) {
						lastNewDate = "";
						continue;
					}

					// Due when the scheduled time has passed or a watch-list change forced it.
					// After a new date lastLocalUpdate equals the time of that step, so the
					// refresh runs at once.
					if (lastLocalUpdate <= DateTime.Now || forceUpdate) {
                        FireBackgroundTaskActionChangedEvent(BackgroundTaskAction.LoadingData);
                        if (forceUpdate)
                            forceUpdate = false;
                        Logger.I(TAG, "updating sales for " + lastNewDate);
                        // The four requests run at the same time. They share the request token and
                        // the modified flag and all write through the same database object.
                        var sctask = UpdateSales(gastroNow).ConfigureAwait(false);
                        var octask = UpdateOpenSales(gastroNow).ConfigureAwait(false);
                        Logger.I(TAG, "updating clerk sales for " + lastNewDate);
                        var cctask = UpdateClerkSales(gastroNow).ConfigureAwait(false);
                        var ftask = UpdateFavoriteProductSales(gastroNow).ConfigureAwait(false);
                        var openUpdated = await octask;
                        // Only a successful sales update marks data as loaded and schedules the
                        // next refresh. On failure lastLocalUpdate stays in the past, so the next
                        // pass tries again.
                        if (await sctask) {
                            _app.AppSettings.DataLoaded = true;
                            lastLocalUpdate = CalcNextSync(intervall);
                            // When projections or sales changed, the projections topic is
                            // announced and the separate opensales message is left out for this
                            // pass.
                            if (CalculateProjections(gastroNow) || modified) {
                                openUpdated = false;
                                Logger.I(TAG, "send msg: DataAvailableMessage/projections");
                                MessagingCenter.Send(new DataAvailableMessage(), "projections");
                            }
                            if (modified) {
                                Logger.I(TAG, "send msg: DataAvailableMessage/globalsales");
                                MessagingCenter.Send(new DataAvailableMessage(), "globalsales");
                            }
                            Logger.I(TAG, "send msg: DataAvailableMessage/lastsync");
                            MessagingCenter.Send(new DataAvailableMessage(rtime), "lastsync");
                            FireBackgroundTaskActionChangedEvent(BackgroundTaskAction.Sleeping);
                        } else {
                            Logger.W(TAG, "updating sales failed");
                        }

                        if (!await cctask) {
                            Logger.W(TAG, "updating clerk sales failed");
                        }

                        if(await ftask) {
							Logger.I(TAG, "send msg: DataAvailableMessage/topflop for " + gastroNow.ToString());
							MessagingCenter.Send(new DataAvailableMessage(gastroNow.Date), "topflop");
                        }

                        if (openUpdated) {
                            Logger.I(TAG, "send msg: DataAvailableMessage/opensales");
                            MessagingCenter.Send(new DataAvailableMessage(), "opensales");
                        }

                        // In the first two business hours of the day (gastroNow.Hour below 2), and
                        // only when no backfill is pending, yesterday's sales and clerk sales are
                        // refetched. modified is cleared first, so the yesterdaysales message goes
                        // out only when that refetch changed stored rows.
                        if (!_cancelRequestToken.IsCancellationRequested && gastroNow.Hour < 2 && loadLast8dSales==null) {
                            modified = false;
                            cctask = UpdateClerkSales(gastroNow.AddDays(-1)).ConfigureAwait(false);
                            if (await UpdateSales(gastroNow.AddDays(-1)).ConfigureAwait(false) && modified) {
								Logger.I(TAG, "send msg: DataAvailableMessage/yesterdaysales");
								MessagingCenter.Send(new DataAvailableMessage(true), "yesterdaysales");
							}
							if (!await cctask) {
								Logger.W(TAG, "updating clerk sales failed");
							}
						}
			        }

                    // One earlier day is backfilled per pass, in the order 7, 1 and 8 days back,
                    // then 2 to 6. A flag is cleared only after its day loaded in full, so a
                    // failed day is retried on a later pass.
                    if (!_cancelRequestToken.IsCancellationRequested && loadLast8dSales!=null) {
                        modified = false;
                        if (loadLast8dSales[6]) {
                            // Day 7 back is the same weekday last week, which CalculateProjections
                            // compares against, so changes there mean projections and totals are
                            // recalculated and announced.
                            if (await UpdateOldData(gastroNow, 7).ConfigureAwait(false)) {
                                loadLast8dSales[6] = false;
                                if (modified) {
                                    CalculateProjections(gastroNow);
                                    Logger.I(TAG, "send msg: DataAvailableMessage/projections");
                                    MessagingCenter.Send(new DataAvailableMessage(), "projections");
                                    Logger.I(TAG, "send msg: DataAvailableMessage/globalsales");
                                    MessagingCenter.Send(new DataAvailableMessage(), "globalsales");
                                }
                            }
                        } else if (loadLast8dSales[0]) {
                            if(await UpdateOldData(gastroNow, 1).ConfigureAwait(false)) {
                                loadLast8dSales[0] = false;
                            }
                        } else if (loadLast8dSales[7]) {
                            if (await UpdateOldData(gastroNow, 8).ConfigureAwait(false)) {
                                loadLast8dSales[7] = false;
                                Logger.I(TAG, "send msg: DataAvailableMessage/yesterdaysales/true");
                                MessagingCenter.Send(new DataAvailableMessage(true), "yesterdaysales");
                            }
                        } else {
                            // Days 2 to 6 back are tried in order. The loop stops after the first
                            // day that succeeds, while a failure moves on to the next pending
                            // index in the same pass.
                            for (int i=1;i<6;i++) {
                                if (loadLast8dSales[i]) {
                                    if (await UpdateOldData(gastroNow, i+1).ConfigureAwait(false)) {
                                        loadLast8dSales[i] = false;
                                        break;
                                    }
                                }
                            }
                        }
                        // Once every flag is false the array is set to null. That ends the
                        // backfill and switches GetDelay from 10 ms to one minute.
                        lock (_lock) {
                            bool due = true;
                            foreach (var d in loadLast8dSales) {
                                if (d) {
                                    due = false;
                                    break;
                                }
                            }
                            if (due) {
                                loadLast8dSales = null;
                            }
                        }
                    }
                } catch (Exception e) {
                    Logger.E(TAG, $"EXCEPTION within background task: {e.Message}\n{e.StackTrace}");
                }
                modified = false;
			}
		}

        /// <summary>
        /// Licensed accounts (Basic or above) get now plus the interval. Others sync at fixed local
        /// times, 11:00, 15:00 and 22:00. Example: at 16:30 the next sync is 22:00 today; at 23:00
        /// it is 11:00 tomorrow; at 09:00 it is 11:00 today.
        /// </summary>
        private DateTime CalcNextSync(int intervall)
        {
            if ((int)_app.AppSettings.Licence >= (int)ContractType.Basic) {
                return DateTime.Now.AddMilliseconds(intervall);
            }
            var now = DateTime.Now;
            if (now >= now.Date.AddHours(22))
                return now.Date.AddDays(1).AddHours(11);
            if (now >= now.Date.AddHours(15))
                return now.Date.AddHours(22);
            if (now >= now.Date.AddHours(11))
                return now.Date.AddHours(15);
            return now.Date.AddHours(11);
        }

        /// <summary>
        /// Fetches open invoices and stores one row per site plus, for the aggregate, a summed
        /// company row. An empty response stores a single zero row for companySiteToken. Returns
        /// true when rows were written, false on a failed request or when there was nothing new to
        /// write.
        /// </summary>
        private async Task<bool> UpdateOpenSales(DateTime date) {

            Logger.I(TAG, "updating open sales");
            requestSent = true;
            var msg = new RequestHeader();
            if (companySiteToken != "__company__") {
                msg.sitetoken = companySiteToken;
            }
            var result = await _apiService.SendRequestAsync<OpenSalesDTO>("invoice/open", msg, Priority.Background, _cancelRequestToken.Token).ConfigureAwait(false);
            // The returned data only counts as valid when it is present; otherwise the state
            // becomes ServerError.
            HandleRequestResult(result, result.data != null);

            if (result.status != (int)HttpStatusCode.OK || result.data == null) {
                return false;
            }
            var dbOpenSales = new List<DbOpenSale>();
            var dbOpenDetails = new List<DbOpenSaleDetail>();
            if (result.data.opensales != null && result.data.opensales.Count>0) {
                foreach (var os in result.data.opensales) {
                    UpdateOpenSales(date, os, dbOpenSales, dbOpenDetails);
                }
                // With the synthetic aggregate, the per-site sums and invoice counts collected
                // above are added up into an extra company row dated like the others.
                if (companySiteToken == "__company__") {
                    var dbosc = new DbOpenSale();
                    dbosc.siteid = companySiteToken;
                    dbosc.date = date;
                    foreach (var dbos in dbOpenSales) {
                        dbosc.sales += dbos.sales;
                        dbosc.invoices += dbos.invoices;
                    }
                    dbOpenSales.Add(dbosc);
                }
            } else {
                // Create an empty data sum record for siteTocken
                var dbos = new DbOpenSale();
                dbos.siteid = companySiteToken;
                dbos.date = date;
                dbOpenSales.Add(dbos);
            }
            // Writing is skipped only when both lists are empty and the stored state is already
            // known to be empty. Afterwards openSalesEmpty records whether this write was empty.
            if (dbOpenSales.Count > 0 || dbOpenDetails.Count > 0 || !openSalesEmpty) {
                _db.InsertAll(dbOpenSales);
                _db.InsertAll(dbOpenDetails);
                openSalesEmpty = dbOpenSales.Count == 0 && dbOpenDetails.Count == 0;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Entries without a token are skipped. Each site gives one summary row and one detail row
        /// per reported guest check, all stamped with the given date.
        /// </summary>
        private void UpdateOpenSales(DateTime date, OpenSales openSales, List<DbOpenSale> dbOpenSales, List<DbOpenSaleDetail> dbOpenDetails) {
            if (string.IsNullOrEmpty(openSales.token))
                return;

            var dbos = new DbOpenSale();
            dbos.siteid = openSales.token;
            dbos.date = date;
            dbos.sales = openSales.sum;
            dbos.invoices = openSales.invoicecount;
            dbOpenSales.Add(dbos);
            if (openSales.details != null) {
                foreach (var details in openSales.details) {
                    var dbosd = new DbOpenSaleDetail();
                    dbosd.siteid = openSales.token;
                    dbosd.date = date;
                    dbosd.guestcheck = details.guestcheck;
                    dbosd.name = details.name;
                    dbosd.sales = details.sales;
                    dbOpenDetails.Add(dbosd);
                }
            }
        }

        /// <summary>
        /// Loads sales, clerk sales and favourite or top/flop products for the day that lies "day"
        /// days before now, all at once. Returns true only if all three succeed. Example: now on D
        /// at 14:00 with day 7 targets D-7, and the topflop message carries D-7 at midnight.
        /// </summary>
        private async Task<bool> UpdateOldData(DateTime now, int day) {
            bool rv = true;

            Logger.I(TAG, "updating old sales: -" + day);
            var date = now.AddDays(-day).Date;
            var sctask = UpdateSales(now.AddDays(-day)).ConfigureAwait(false);
            var ctaskUpdateClerkSales = UpdateClerkSales(now.AddDays(-day)).ConfigureAwait(false);
            var ctaskUpdateFavoriteProducts = UpdateFavoriteProductSales(now.AddDays(-day)).ConfigureAwait(false);
            
            if (! await sctask) {
                rv = false;
                Logger.W(TAG, "updating old sales failed");
            }

            if (! await ctaskUpdateClerkSales) {
                rv = false;
                Logger.W(TAG, "updating old clerk sales failed");
            }

            if (await ctaskUpdateFavoriteProducts) {
                Logger.I(TAG, "send msg: DataAvailableMessage/topflop for " + date.ToString());
                MessagingCenter.Send(new DataAvailableMessage(date), "topflop");
            } else {
                rv = false;
                Logger.W(TAG, "error updating old top/flop sales for " + date.ToString());
            }

            return rv;
        }

        /// <summary>
        /// Works off the company store's sum row for the date. For today it builds per-store
        /// projections of the rest of the day from the same weekday last week, then a company
        /// total. For any other date stored projections are cleared. Returns true when any row
        /// changed; with no company store or no sum row it returns false.
        /// </summary>
        private bool CalculateProjections(DateTime date) {
            bool rv = false;
            Model.ObvivoDataManager.DataBaseEntities.Site companyStore = GetCompanyStore();
            if (companyStore == null) {
                return rv;
            }
            string sday = Localize.formatApiDate(date);
            SumSale sumSale = _db.GetSumSalePerStoreAndDate(companyStore.sitetoken, sday);
            if (sumSale == null) {
                return rv;
            }
            var sdatelastw = Localize.formatApiDate(date.AddDays(-7)); //  last week (minus day in 7)
            if (date.Date == _app.AppSettings.GastroToday) { // today
                // generate projections for all sales stores
                int hour = date.Hour;
                // Last week's hourly rows for each store, leaving out the aggregate, are split
                // into three parts: hours before the current hour, the current hour itself, and
                // the hours after it.
                IEnumerable<Sale> salesAfter = _db.GetSalesPerQuery("select storeid, sum(sales) as 'sales' from sales where date=? and time>? and storeid<>'__company__' group by storeid", sdatelastw, hour);
                IEnumerable<Sale> sales0 = _db.GetSalesPerQuery("select * from sales where date=? and time=? and storeid<>'__company__'", sdatelastw, hour);
                IEnumerable<Sale> salesBefore = _db.GetSalesPerQuery("select storeid, sum(sales) as 'sales' from sales where date=? and time<? and storeid<>'__company__' group by storeid", sdatelastw, hour);
                //sum sale of today (so far)
                IEnumerable<SumSale> sumSales = _db.GetSumSalesPerDate(sday);
                double totalSales = 0;
                double comparePastSales = 0;
                // The minutes still left in the current hour, taken from the company row's last
                // sync. Example: a sync at 14:20 leaves 40 minutes.
                double leftover = 60 - (sumSale.lastSync).Minute;
                bool hastrend = false;
                // calc trend and projection for all stores
                foreach (SumSale sum in sumSales) {
                    if (sum.storeId == "__company__")
                        continue;
                    double compareSales = 0;
                    double projectionSales = 0;
                    Sale sb = salesBefore.FirstOrDefault(sale => sale.storeId == sum.storeId);
                    Sale s = sales0.FirstOrDefault(sale => sale.storeId == sum.storeId);
                    Sale sa = salesAfter.FirstOrDefault(sale => sale.storeId == sum.storeId);
                    if (sa != null) {
                        compareSales = sa.salesAmount;
                    }
                    if (sb != null) {
                        projectionSales = sb.salesAmount;
                    }
                    // Example: last week had 1000 before 14:00, 120 in hour 14 and 800 after it,
                    // with a last sync at 14:20. The baseline so far becomes 1000 + 120/60*20 =
                    // 1040, the remaining part 800 + 120/60*40 = 880, and the full-day comparison
                    // total grows by 1920.
                    comparePastSales += compareSales + projectionSales;
                    if (s != null) {
                        comparePastSales += s.salesAmount;
                        compareSales += s.salesAmount / 60.0 * leftover;
                        projectionSales += s.salesAmount / 60.0 * (sumSale.lastSync).Minute;
                    }
                    // The baseline so far is passed as salesBefore and the remaining part as
                    // salesAfter. Example: if today's store sales are 1144 against 1040, the trend
                    // is 0.1, the projection 968 and the stored trend 10.
                    if (UpdateProjection(sum, 10, projectionSales, compareSales))
                        rv = true;
                    totalSales += sum.projection;
                    // A stored trend of 1000 is the "no trend" value (10 times 100). hastrend
                    // becomes true as soon as one store has a real trend.
                    if (sum.trend != 1000)
                        hastrend = true;
                }
                // calc trend and projection for company (total)
                if (sumSale.storeId=="__company__" && UpdateCompanyProjection(sumSale, hastrend, comparePastSales, totalSales)) {
                    rv = true;
                }
            } else if (sumSale.projection != 0) { // reset projection
                _db.ExecuteUpdate("update sumsales set projection=0, trend=0 where date=?", sday);
                rv = true;
            }
            return rv;
        }

        /// <summary>
        /// A trend of 10 means "no trend". It is kept unless there is a baseline and at least
        /// minReceipts invoices today. A ratio above 9.99, or exactly -1 because today has no
        /// sales, falls back to it. With no trend the remaining baseline is used unscaled, the
        /// trend is stored as a percentage, and the row is written only when something changed.
        /// </summary>
        private bool UpdateProjection(SumSale sumsale, int minReceipts, double salesBefore, double salesAfter) {
            double trend = 10;
            if (salesBefore != 0 && sumsale.invoicesCount >= minReceipts) {
                trend = sumsale.salesAmount / salesBefore - 1.0;
                if (trend > 9.99 || trend == -1)
                    trend = 10;
            }
            Logger.T(TAG, $"trend: {sumsale.storeId} csb={salesBefore:F2} csa={salesAfter:F2} s={sumsale.salesAmount:F2} t={trend*100:F2} p={(trend==10? salesAfter : salesAfter*(1+trend)):F2}");
            if (trend != 10) {
                salesAfter += salesAfter * trend;
            }
            trend *= 100.0;

            if (sumsale.projection != salesAfter || sumsale.trend != trend) {
                sumsale.projection = salesAfter;
                sumsale.trend = trend;
                _db.InsertOrUpdateSumSales(sumsale);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The projection is the sum of the store projections of the rest of the day. The trend
        /// compares today's sales plus that projection with last week's full day. Example: sales
        /// 5000 and projection 4000 against 8000 gives 9000/8000 - 1 = 0.125, stored as 12.5.
        /// Without any store trend it stays 1000.
        /// </summary>
        private bool UpdateCompanyProjection(SumSale sumsale, bool hastrend, double compareSales, double projectionSales) {
            double trend = 10;
            if (compareSales != 0 && hastrend) {
                trend = (sumsale.salesAmount + projectionSales) / compareSales - 1.0;
                if (trend > 9.99 || trend == -1)
                    trend = 10;
            }
            Logger.T(TAG, $"trend: {sumsale.storeId} c={compareSales:F2} p={projectionSales:F2} s={sumsale.salesAmount:F2} t={trend*100:F2}");
            trend *= 100.0;

            if (sumsale.projection != projectionSales || sumsale.trend != trend) {
                sumsale.projection = projectionSales;
                sumsale.trend = trend;
                _db.InsertOrUpdateSumSales(sumsale);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Fetches hourly sales for one business day and merges them into the per-store hourly
        /// rows, per-store sums and the aggregate row. It asks only for hours that may still
        /// change, based on the company row's last sync. Returns true on success or when the day is
        /// already final, false when there is no company store or the request fails.
        /// </summary>
        private async Task<bool> UpdateSales(DateTime day) {

            day = day.Date;
            var date = Localize.formatApiDate(day);
            var cStore = GetCompanyStore();
            if (cStore == null) {
                return false;
            }
            var rtime = _app.AppSettings.GastroNow;
            var msg = new RequestHeader();
			int hour = _app.AppSettings.GastroDayBreak;
			var sumSale = _db.GetSumSalePerStoreAndDate(cStore.sitetoken, date);
            if (sumSale != null) {
                var lastSync = sumSale.lastSync;
                // A day synced more than two days after it began counts as final and is not
                // fetched again. Example: a day D row synced at D+2 01:00 is skipped.
                if (lastSync > day.AddDays(2)) {
                    return true;
                }
                // For today the fetch restarts two hours before the last synced hour, after adding
                // the day break, so recent hours are reread. Example: day break 4 and a last sync
                // at 10:xx give 14, then 12. Values of 0 or 1 are not reduced, and results are
                // capped at 23.
                if (day == _app.AppSettings.GastroToday) {
					hour = lastSync.Hour + _app.AppSettings.GastroDayBreak;
					if (hour > 1)
						hour -= 2;
					if (hour > 23)
						hour = 23;
                } else if (day.AddDays(1) == _app.AppSettings.GastroToday) {
                    if (lastSync.Date== _app.AppSettings.GastroToday) {
                        if (lastSync.Hour < 2) {
                            hour = 22;
                        }
                    }
                }
            }
            requestSent = true;
            msg.date = date;
			// A start hour is sent only when it lies above the day break, as two digits. For today
			// the day break hour is the fallback, while past days without a newer start are
			// fetched whole. Example: day break 0 and no stored row for today give "00".
			if (hour > _app.AppSettings.GastroDayBreak) {
				msg.start = hour.ToString("D02");
			}
			if (day == _app.AppSettings.GastroToday && msg.start == null) {
				msg.start = _app.AppSettings.GastroDayBreak.ToString("D02");
			}
			var result = await _apiService.SendRequestAsync<GlobalSalesDTO>("globalsales", msg, Priority.Background, _cancelRequestToken.Token).ConfigureAwait(false);
            HandleRequestResult(result, result.data != null);

			if (result.status != (int)HttpStatusCode.OK || result.data == null) {
				return false;
			}
			// A missing sales block is treated like an empty one, so the store sums below are
			// still touched.
			if (result.data.globalsales == null) {
                result.data.globalsales = new Globalsales();
			}
			// Every known store starts in this map. Sites that return hourly data are removed, and
			// the rest get a sum row update without values so their last sync still advances.
			Dictionary<string, Model.ObvivoDataManager.DataBaseEntities.Site> stores = _db.GetStores().ToDictionary(s => s.sitetoken);
            if (result.data.globalsales.sites != null) {
				foreach (Model.ObvivoDTO.Sales.Site site in result.data.globalsales.sites) {
					// With a day break the returned clock hours are moved onto business-day hours.
					// Example: with day break 4, hour 3 becomes (24+3-4)%24 = 23 and hour 4
					// becomes 0. Without a day break the strings are left as sent and parsed up to
					// a colon later.
					if (_app.AppSettings.GastroDayBreak>0 && site.sitesales != null) {
                        foreach(var ss in site.sitesales) {
							ss.hour = ((24 + int.Parse(ss.hour) - _app.AppSettings.GastroDayBreak) % 24).ToString();
                        }
					}
					if (site.sitesales!=null)
                        stores.Remove(site.sitetoken);
                    UpdateSiteSales(site, date, rtime);
                }
            }
            if(stores.Count>0) {
                foreach (string sitetoken in stores.Keys) {
                    UpdateSumSales(sitetoken, null, date, rtime);
                }
            }
            // The aggregate totals are rebuilt only when the company store is the synthetic
            // record.
            if (cStore.sitetoken == "__company__") {
                UpdateCompanySales(date, rtime);
            }
            return true;


        }

        /// <summary>
        /// Rebuilds the aggregate row for a date by adding up every other store's sums. Operators
        /// are added together here, while the per-site sums take the maximum per hour. The row is
        /// created when missing and always written with the new sync time.
        /// </summary>
        private void UpdateCompanySales(string date, DateTime rtime) {
            double csales = 0;
            int cinvoices = 0;
            int coperators = 0;
            SumSale sum = _db.GetSumSalePerStoreAndDate("__company__", date);
            IEnumerable<SumSale> sums = _db.GetSumSalesPerDate(date);
            foreach (SumSale cs in sums) {
                if(cs.storeId!= "__company__") { 
                    csales += cs.salesAmount;
                    cinvoices += cs.invoicesCount;
                    coperators += cs.operatorsCount;
                }
            }
            if(sum == null) {
                sum = new SumSale();
                sum.salesDate = date;
                sum.storeId = "__company__";
            }
            sum.lastSync = rtime;
            sum.invoicesCount = cinvoices;
            sum.operatorsCount = coperators;
            sum.salesAmount = csales;
            _db.InsertOrUpdateSumSales(sum);
        }

		/// <summary>
		/// Folds the reported entries into 24 hourly buckets: sales and invoices are summed,
		/// operators take the maximum. Consecutive entries with the same hour are merged, as the
		/// merge expects entries grouped by hour. The buckets are then compared with the stored
		/// rows, and only new or changed hours are written.
		/// </summary>
		private void UpdateSiteSales(Model.ObvivoDTO.Sales.Site site, string date, DateTime rtime) {
			if (site.sitesales != null) {
				int currHour = -1;
				Sitesale[] sitesales = new Sitesale[24];
                List<Sale> dbsales = null;
				foreach (Sitesale ss in site.sitesales) {
					int hour = int.Parse(ss.hour.Split(':')[0]);
					if (hour != currHour) {
						currHour = hour;
						sitesales[currHour] = new Sitesale();
						sitesales[currHour].hour = currHour.ToString();
					}
					sitesales[currHour].sales += ss.sales;
					sitesales[currHour].invoicecount += ss.invoicecount;
					if (sitesales[currHour].operatorcount < ss.operatorcount) {
						sitesales[currHour].operatorcount = ss.operatorcount;
					}
				}
                // The site's stored rows for this date, used to find an existing row for each
                // hour.
                IEnumerable<Sale> sales = _db.GetSalesStorePerDate(site.sitetoken, date);
                for (int hour = 0; hour < sitesales.Length; hour++) {
                    if (sitesales[hour] != null) {
                        Sitesale ss = sitesales[hour];
                        // Hours with no invoices are skipped, so any stored row for such an hour
                        // is left unchanged.
                        if (ss.invoicecount != 0) {
                            Sale ds = sales.FirstOrDefault(s => s.salesTime == int.Parse(ss.hour));
                            if (ds == null) { // new hour
                                ds = new Sale();
                                ds.storeId = site.sitetoken;
                                ds.salesDate = date;
                                ds.salesTime = int.Parse(ss.hour);
                                ds.salesAmount = ss.sales;
                                ds.invoicesCount = ss.invoicecount;
                                ds.operatorsCount = ss.operatorcount;
                                _db.InsertOrUpdateSale(ds);
                                // The full list is built only once something changed and then
                                // passed to UpdateSumSales. If it stays null, the stored sums keep
                                // their values and only the sync time moves.
                                if (dbsales == null) {
                                    dbsales = sales.ToList();
                                }
                                dbsales.Add(ds);
                                modified = true;
                            } else {
                                if (ds.salesAmount != ss.sales ||
                                    ds.invoicesCount != ss.invoicecount ||
                                    ds.operatorsCount != ss.operatorcount) {
                                        // hour changed
                                        ds.salesAmount = ss.sales;
                                        ds.invoicesCount = ss.invoicecount;
                                        ds.operatorsCount = ss.operatorcount;
                                        _db.InsertOrUpdateSale(ds);
                                        if (dbsales == null) {
                                            dbsales = sales.ToList();
                                        }
                                        modified = true;
                                }
                            }
                        }
                    }
                }
                UpdateSumSales(site.sitetoken, dbsales, date, rtime);
			}
		}

		/// <summary>
		/// With a list, the day totals are recalculated from every hourly row (sums of sales and
		/// invoices, maximum of operators) and flagged as modified when they differ. With null only
		/// lastSync is updated, or a zero row is created and flagged. The row is written in either
		/// case.
		/// </summary>
		private void UpdateSumSales(string storeId, List<Sale> dbsales, string date, DateTime rtime) {
			Sitesale st = new Sitesale();
			if (dbsales != null) {
				foreach (Sale ds in dbsales) {
					st.sales += ds.salesAmount;
					st.invoicecount += ds.invoicesCount;
					if (ds.operatorsCount > st.operatorcount) {
						st.operatorcount = ds.operatorsCount;
					}
				}
			}
			SumSale sum = _db.GetSumSalePerStoreAndDate(storeId, date);
			if (sum == null) {
				sum = new SumSale();
				sum.storeId = storeId;
				sum.salesDate = date;
                modified = true;
            }
            if (dbsales != null) {
                if (sum.salesAmount != st.sales || sum.operatorsCount != st.operatorcount || sum.invoicesCount != st.invoicecount) {
                    // sales changed
                    sum.salesAmount = st.sales;
                    sum.operatorsCount = st.operatorcount;
                    sum.invoicesCount = st.invoicecount;
                    modified = true;
                }
            }
			sum.lastSync = rtime;
			_db.InsertOrUpdateSumSales(sum);
		}

        /// <summary>
        /// Prefers the synthetic "__company__" record and otherwise returns the first stored site,
        /// as happens for single-site accounts. Returns null when no sites are stored, which makes
        /// most update helpers bail out with false.
        /// </summary>
        public Model.ObvivoDataManager.DataBaseEntities.Site GetCompanyStore() {
            Model.ObvivoDataManager.DataBaseEntities.Site store = _db.GetStoreByID("__company__");
            if (store == null) {
                var stores = _db.GetStores();
                if (stores.Count() > 0)
                    store = stores.ElementAt(0);
            }
            return store;
        }

        /// <summary>
        /// Loads the site list and upserts each site with a fresh marker, removes unmarked sites,
        /// and keeps a synthetic aggregate when there are several. On the first load it also
        /// applies a pending day break and picks the most common currency. It then sets the licence
        /// and the company token. Returns the checked licence, or Unknown when the request or the
        /// day-break update fails.
        /// </summary>
        private async Task<ContractType> UpdateSites() {
            requestSent = true;
            var stores = await _apiService.SendRequestAsync<StoresDTO>("sites", null, Priority.Background, _cancelRequestToken.Token).ConfigureAwait(false);
            // After a successful response the cached URL and username are brought in line with the
            // values the server accepted, which OnAppSettingsChanged compares against.
            if (stores.status == (int)HttpStatusCode.OK) {
                serverUrl = _apiService.ServerUrl;
                username = _app.AppSettings.Username;
            }
            // An OK response without a site list is recorded as ServerNoData rather than as a
            // server error.
            HandleRequestResult(stores, stores.data != null && stores.data.sites != null, ServerConnectivity.ServerNoData); // bad dataset is like no data
            if (stores.status != (int)HttpStatusCode.OK || stores.data == null || stores.data.sites == null) {
                return ContractType.Unknown;
            }

            Dictionary<string, int> currencies = null;
            // Currencies are counted only on the first load; later passes leave the currency
            // alone.
            if (!_app.AppSettings.DataLoaded) {
                currencies = new Dictionary<string, int>();
            }

            // Every site written in this call carries this tick value, so
            // DeleteStoresWithoutMarker can remove sites the server no longer lists.
            long marker = DateTime.Now.Ticks;
            if (!_app.AppSettings.DataLoaded) {
                // A pending day-break change is sent to the server only when it differs from the
                // service's current value, and a failure aborts the whole update. If it already
                // matches, it is simply adopted. With nothing pending the service's value is
                // copied into the settings.
                if (_app.AppSettings.NewGastroDayBreak != null) {
                    int hour = int.Parse(_app.AppSettings.NewGastroDayBreak);
                    if (hour != _apiService.GastroDayBreak) {
                        if (!await UpdateGastroDayBreak(hour))
                            return ContractType.Unknown;
                    } else {
                        _app.AppSettings.GastroDayBreak = hour;
                        _app.AppSettings.NewGastroDayBreak = null;
                    }
                } else {
                    _app.AppSettings.GastroDayBreak = _apiService.GastroDayBreak;
                }
            }
            for (int i = 0; i < stores.data.sites.Count; i++) {
                Model.ObvivoDTO.Sites.Site site = stores.data.sites[i];
                int contract = 0;
                // Contract levels: "Free" is 1, "Basic" and the two other listed names are 2,
                // anything else is 2 in demo mode and 0 otherwise.
                if (site.contract == "Free")
                    contract = 1;
                else if (site.contract == "Basic" || site.contract == "nortavel" || site.contract == "torletro")
                    contract = 2;
				else if (_app.AppSettings.IsDemo)
					contract = 2;

				var dbs = _db.GetStoreByID(site.sitetoken);
                if (dbs == null)
                    dbs = new Model.ObvivoDataManager.DataBaseEntities.Site();
                dbs.site = site.site ?? "";
                dbs.marker = marker;
                dbs.contract = contract;
                // Sites below level 2 get DateTime.MinValue, so they count as already expired.
                // Licensed sites without an expiry, or whose date parses to DateTime.MinValue, get
                // DateTime.MaxValue and never expire.
                if (contract < 2) {
                    dbs.expires = DateTime.MinValue;
                } else {
                    string sexp = site.expires;
                    if (string.IsNullOrWhiteSpace(sexp)) {
                        dbs.expires = DateTime.MaxValue;
                    } else {
                        dbs.expires = Localize.parseApiDate(sexp);
                        if (dbs.expires == DateTime.MinValue) {
                            dbs.expires = DateTime.MaxValue;
                        }
                    }
                }
                if (site.address != null) {
                    dbs.streetno = site.address.streetno ?? "";
                    dbs.street = site.address.street ?? "";
                    dbs.plz = site.address.plz ?? "";
                    dbs.town = site.address.town ?? "";
                } else {
                    dbs.street = "";
                    dbs.town = "";
                    dbs.streetno = "";
                    dbs.plz = "";
                }
                // Counts how many sites list each currency; the most frequent one becomes the
                // account currency below.
                if (site.currencies != null && currencies != null) {
                    foreach (var cur in site.currencies) {
                        int value;
                        if (currencies.TryGetValue(cur, out value)) {
                            currencies[cur] = value + 1;
                        } else {
                            currencies.Add(cur, 1);
                        }
                    }
                }
                // A site that is not yet stored comes back without a token, which tells an insert
                // apart from an update.
                if (dbs.sitetoken == null) {
                    dbs.sitetoken = site.sitetoken;
                    _db.AddStore(dbs);
                } else {
                    _db.UpdateStore(dbs);
                }
            }
            // Any site at all makes the account level Basic, no matter what each site's contract
            // is; an empty list gives Unknown.
            int maxcont = stores.data.sites.Count == 0 ? (int)ContractType.Unknown : (int)ContractType.Basic;
            string currency = null;
            // Picks the currency with the highest count. Because the test is strictly greater, a
            // tie keeps the currency that reached that count first.
            if (currencies != null && currencies.Count > 0) {
                int max = 0;
                foreach (var item in currencies) {
                    if (item.Value > max) {
                        currency = item.Key;
                        max = item.Value;
                    }
                }
                Logger.I(TAG, "Currency: " + currency);
                _apiService.Currency = currency;
            }
            // The licence and currency settings are updated through a call queued to the main
            // thread, which may run after this method has continued past the licence check below.
            Device.BeginInvokeOnMainThread(() => {
                _app.AppSettings.SetLicence((ContractType)maxcont, _apiService.ContractStartDate);
                if (!String.IsNullOrEmpty(currency)) {
                    _app.AppSettings.Currency = currency;
                }
            });

            // With more than one site the aggregate is created or refreshed with the same marker
            // so it survives the deletion. With a single site it gets no marker, is removed, and
            // GetCompanyStore then falls back to that site.
            if (stores.data.sites.Count > 1) {
                var store = _db.GetStoreByID("__company__");
                if (store == null) {
                    store = new Model.ObvivoDataManager.DataBaseEntities.Site();
                    store.site = "";
                    store.street = "";
                    store.town = "";
                    store.streetno = "";
                    store.plz = "";
                    store.marker = marker;
                    store.sitetoken = "__company__";
                    store.contract = (int)ContractType.Basic;
                    store.expires = DateTime.MaxValue;
                    _db.AddStore(store);
                } else {
                    store.contract = (int)ContractType.Basic;
                    store.expires = DateTime.MaxValue;
                    store.marker = marker;
                    _db.UpdateStore(store);
                }
            }
            _db.DeleteStoresWithoutMarker(marker);
            var cs = GetCompanyStore();
            if (cs != null) {
                companySiteToken = cs.sitetoken;
            } else {
                companySiteToken = "";
            }

            // The licence decision is based on the account level and the service's contract start
            // date.
            ContractType licence = _app.AppSettings.CheckLicence((ContractType)maxcont, _apiService.ContractStartDate);

            // The state becomes NoLicence when the licence is below Basic, when the server lists
            // no sites, or when no stored site expires later than now.
            if (licence < ContractType.Basic) {
                _app.ServerConnectivity = ServerConnectivity.NoLicence;
            } else if (stores.data.sites.Count == 0 || _db.GetStores().Where(s => s.expires > DateTime.Now).Count() == 0) {
                _app.ServerConnectivity = ServerConnectivity.NoLicence;
            }

            Logger.I(TAG, "send msg: DataAvailableMessage/sites");
            MessagingCenter.Send(new DataAvailableMessage(), "sites");
            return licence;
        }

        /// <summary>
        /// Asks the server to switch the day break to the given whole hour, sent as "HH:00".
        /// Success requires the server to echo exactly that value; then the pending setting is
        /// cleared and the new hour applied to service and settings. A different echo, 403 or 400
        /// marks GastroDayBreakError, which makes GetDelay wait 15 minutes; other failures go
        /// through HandleRequestResult.
        /// </summary>
        private async Task<bool> UpdateGastroDayBreak(int hour) {
            var msg = new RequestHeader();
            msg.changeofday = $"{hour:D2}:00";
            var cod = await _apiService.SendRequestAsync<ChangeOfDayDTO>("changeofday", msg, Priority.UserInitiated, _cancelRequestToken.Token).ConfigureAwait(false);
            if (cod != null && cod.status == (int)HttpStatusCode.OK) {
                if (cod.data?.changeofday == msg.changeofday) {
                    _app.AppSettings.NewGastroDayBreak = null;
                    _apiService.GastroDayBreak = hour;
                    _app.AppSettings.GastroDayBreak = hour;
                    return true;
                } else {
                    _app.ServerConnectivity = ServerConnectivity.GastroDayBreakError;
                }
            } else {
                if (cod != null && (cod.status == (int)HttpStatusCode.Forbidden || cod.status == (int)HttpStatusCode.BadRequest)) {
                    _app.ServerConnectivity = ServerConnectivity.GastroDayBreakError;
                } else {
                    HandleRequestResult(cod, false);
                }
            }
            return false;
        }

        /// <summary>
        /// Same incremental scheme as UpdateSales, but the last sync is tracked on a marker row for
        /// site "__company__" and clerk "0". After the site rows are merged, that marker row is
        /// written with the new sync time, even when the response held no operators.
        /// </summary>
        private async Task<bool> UpdateClerkSales(DateTime day) {
            day = day.Date;
            string date = Localize.formatApiDate(day);
            if (GetCompanyStore() == null) {
                return false;
            }
            DateTime rtime = _app.AppSettings.GastroNow;
            var msg = new RequestHeader();
            int hour = _app.AppSettings.GastroDayBreak;
            var sales = _db.GetClerkSale("__company__", "0", day);
            if (sales != null) {
                var lastSync = sales.lastSync;
                // The finality check and the start-hour rules below match UpdateSales. Example:
                // day break 0 and a last sync at 09:xx give a start of "07".
                if (lastSync > day.AddDays(2)) {
                    return true;
                }
                if (day == _app.AppSettings.GastroToday) {
                    hour = lastSync.Hour + _app.AppSettings.GastroDayBreak;
                    if (hour > 1)
                        hour -= 2;
                    if (hour > 23)
                        hour = 23;
                } else if (day.AddDays(1) == _app.AppSettings.GastroToday) {
                    if (lastSync.Date == _app.AppSettings.GastroToday) {
                        if (lastSync.Hour < 2) {
                            hour = 22;
                        }
                    }
                }
            }
            requestSent = true;
            msg.date = date;
            if (hour > _app.AppSettings.GastroDayBreak) {
                msg.start = hour.ToString("D02");
            }
            if (day == _app.AppSettings.GastroToday && msg.start == null) {
                msg.start = _app.AppSettings.GastroDayBreak.ToString("D02");
            }
            OperatorSalesDTO result = await _apiService.SendRequestAsync<OperatorSalesDTO>("operatorsales", msg, Priority.Background, _cancelRequestToken.Token).ConfigureAwait(false);
            // Valid means data is present and the operator block is either missing or carries a
            // site list; an operator block without sites counts as a failed request.
            HandleRequestResult(result, result.data != null && (result.data.operatorsales == null || result.data.operatorsales.sites != null));

            if (result.status != (int)HttpStatusCode.OK || result.data == null || (result.data.operatorsales != null && result.data.operatorsales.sites == null)) {
                return false;
            }

            // A missing operator block counts as an empty day, so the marker row below still
            // records the sync.
            if (result.data.operatorsales == null) {
                result.data.operatorsales = new OperatorSalesDTO.OperatorSales();
                result.data.operatorsales.sites = new List<OperatorSalesDTO.SiteDetail>(0);
            }
            foreach (var site in result.data.operatorsales.sites) {
				// The same day-break hour shift as in UpdateSales, applied to each operator entry.
				if (site.operators != null && _app.AppSettings.GastroDayBreak > 0) {
					foreach (var op in site.operators) {
						op.hour = ((24 + int.Parse(op.hour) - _app.AppSettings.GastroDayBreak) % 24).ToString();
					}
				}
				UpdateSiteClerkSales(site, day, rtime);
            }

            if (sales == null) {
                sales = new DbClerkSale();
                sales.siteId = "__company__";
                sales.clerkId = "0";
                sales.date = day;
            }
            sales.lastSync = rtime;
            _db.InsertOrUpdate(sales);
            return true;
        }

        /// <summary>
        /// Groups a site's entries by operator id into 24 hourly buckets, adding up duplicate hours
        /// into the first entry seen. Each bucket is then compared with the stored hourly rows, and
        /// new or changed hours are written. Each operator's totals are then refreshed through
        /// UpdateSiteClerkSale.
        /// </summary>
        private void UpdateSiteClerkSales(OperatorSalesDTO.SiteDetail site, DateTime date, DateTime rtime) {
            if (site.operators == null) {
                return;
            }
            var operatorSalesPerID = new Dictionary<string, OperatorSalesDTO.OperatorDetail[]>();
            foreach (var op in site.operators) {
                OperatorSalesDTO.OperatorDetail[] ops;
                if (!operatorSalesPerID.TryGetValue(op.id, out ops)) {
                    ops = new OperatorSalesDTO.OperatorDetail[24];
                    operatorSalesPerID[op.id] = ops;
                }
                // Splitting at a colon accepts both a plain hour and a "HH:MM" value.
                int h = int.Parse(op.hour.Split(':')[0]);
                if (ops[h] == null) {
                    ops[h] = op;
                } else {
                    ops[h].invoicecount += op.invoicecount;
                    ops[h].sales += op.sales;
                }
            }
            List<DbDayClerkSale> dayDBSales = null;
            foreach (var psid in operatorSalesPerID.Keys) {
                var dbSales = _db.GetDayClerkSales(site.sitetoken, psid, date);
                var psids = operatorSalesPerID[psid];
                for (int hour = 0; hour < psids.Length; hour++) {
                    if (psids[hour] != null) {
                        var ops = psids[hour];
                        if (ops.invoicecount != 0) {
                            // Stored hourly rows keep their hour in the time of day of their date,
                            // set when the row was created.
                            var dbSale = dbSales.FirstOrDefault(s => s.date.Hour == hour);
                            if (dbSale == null) { // new hour
                                dbSale = new DbDayClerkSale();
                                dbSale.clerkId = psid;
                                dbSale.date = date.AddHours(hour);
                                dbSale.siteId = site.sitetoken;
                                dbSale.invoices = ops.invoicecount;
                                dbSale.sales = ops.sales;
                                _db.InsertOrUpdate(dbSale);
                                if (dayDBSales == null) {
                                    dayDBSales = dbSales.ToList();
                                }
                                dayDBSales.Add(dbSale);
                                modified = true;
                            } else {
                                if (dbSale.sales != ops.sales || dbSale.invoices != ops.invoicecount) {
                                    // hour changed
                                    dbSale.invoices = ops.invoicecount;
                                    dbSale.sales = ops.sales;
                                    _db.InsertOrUpdate(dbSale);
                                    if (dayDBSales == null) {
                                        dayDBSales = dbSales.ToList();
                                    }
                                    modified = true;
                                }
                            }
                        }
                    }
                }
                UpdateSiteClerkSale(site.sitetoken, psid, dayDBSales, date, rtime);
                // Cleared so the next operator's totals are not built from this operator's rows.
                dayDBSales = null;
            }
        }

        /// <summary>
        /// Clerk counterpart of UpdateSumSales: with a list the totals are recalculated and flagged
        /// when they differ; with null only the sync time changes. The row is created when missing
        /// and always written.
        /// </summary>
        private void UpdateSiteClerkSale(string siteid, string clerkid, List<DbDayClerkSale> dbsales, DateTime date, DateTime rtime) {
            var osd = new OperatorSalesDTO.OperatorDetail();
            if (dbsales != null) {
                foreach (var sale in dbsales) {
                    osd.sales += sale.sales;
                    osd.invoicecount += sale.invoices;
                }
            }
            var cs = _db.GetClerkSale(siteid, clerkid, date);
            if (cs == null) {
                cs = new DbClerkSale();
                cs.siteId = siteid;
                cs.clerkId = clerkid;
                cs.date = date;
            }
            if (dbsales != null) {
                if (cs.sales != osd.sales || cs.invoices != osd.invoicecount) {
                    // sales changed
                    cs.sales = osd.sales;
                    cs.invoices = osd.invoicecount;
                    modified = true;
                }
            }
            cs.lastSync = rtime;
            _db.InsertOrUpdate(cs);
        }

        /// <summary>
        /// Used when the watch list is empty. Without unique PLU numbers across sites the table is
        /// emptied and true is returned without a request. For a past day that is already stored in
        /// final form nothing is fetched; otherwise the top and flop 20 are requested and stored.
        /// </summary>
        private async Task<bool> UpdateTopFlopSales(DateTime day) {
            if (GetCompanyStore() == null) {
                return false;
            }
            if (!_app.AppSettings.SitesUniquePluNumbers) {
                _db.ExecuteUpdate("delete from topflopplusale");
                return true;
            }
            DateTime gastroNow = _app.AppSettings.GastroNow;
            if (day.Date<gastroNow.Date) {
                var dbTopFlopSales = _db.GetTopFlopPluSales(day.Date);
                if (dbTopFlopSales != null && dbTopFlopSales.Count() > 0) {
                    var date = dbTopFlopSales.First().date;
                    // Rows for past days are stored at midnight, while today's rows carry the
                    // current business time. A midnight timestamp therefore marks a day written
                    // after it ended. Example: rows for D written at D 15:30 are fetched again on
                    // D+1, then stored as D 00:00 and skipped afterwards.
                    if (date == date.Date) {
                        return true; // all dabase data are complete, synced and don't need to be update 
                    }
                }
            }
            requestSent = true;
            var msg = new RequestHeader();
            msg.date = Localize.formatApiDate(day);
            msg.limit = "20";
            var result = await _apiService.SendRequestAsync<TopFlopPluSalesDTO>("topflopplusales", msg, Priority.Background, _cancelRequestToken.Token).ConfigureAwait(false);
            HandleRequestResult(result, result.data != null);

            if (result.status != (int)HttpStatusCode.OK || result.data == null) {
                return false;
            }
            List<PluDetail> tops = null;
            List<PluDetail> flops = null;
            if (result.data.topflopplus != null) {
                tops = result.data.topflopplus.topplus;
                flops = result.data.topflopplus.flopplus;
            }
            var cmp = new PluDetailComparer();
            // Duplicate products are removed with the comparer before ranking. Today's rows get
            // the current business time, past days midnight.
            UpdateTopFlopPluRecords(tops != null ? tops.Distinct(cmp).ToList() : null, flops != null ? flops.Distinct(cmp).ToList() : null, day.Date==gastroNow.Date?gastroNow:day.Date);
            return true;
        }

        /// <summary>
        /// Tops are stored with ranks 1 to n and flops with -1 to -n. When both lists are empty a
        /// single placeholder with rank 0 and PLU "0" is stored, so that the day still counts as
        /// loaded. Example: two tops and one flop give ranks 1, 2 and -1.
        /// </summary>
        private void UpdateTopFlopPluRecords(List<PluDetail> tops, List<PluDetail> flops, DateTime date) {
            List<DbTopFlopPluSale> dbSaleList = new List<DbTopFlopPluSale>(40);
            if (tops == null || tops.Count() == 0) {
                if (flops == null || flops.Count() == 0) { // if no data avaiable save empty record
                    dbSaleList.Add(new DbTopFlopPluSale(0, date, "0", "", 0, 0));
                }
            }
            if (tops != null) {
                for (int i = 0; i < tops.Count(); i++) {
                    var pd = tops.ElementAt(i);
                    dbSaleList.Add(new DbTopFlopPluSale(i + 1, date, pd.pluno, pd.pluname, pd.sales, pd.quantity));
                }
            }
            if (flops != null) {
                for (int i = 0; i < flops.Count(); i++) {
                    var pd = flops.ElementAt(i);
                    dbSaleList.Add(new DbTopFlopPluSale(-(i + 1), date, pd.pluno, pd.pluname, pd.sales, pd.quantity));
                }
            }
            // update                
            _db.InsertAll(dbSaleList, date);
        }

        /// <summary>
        /// With a watch list, up to 500 products are requested so that watched items outside the
        /// top 20 are still found. The first 20 tops and flops are stored as usual, then one
        /// favourite row per watched product. Without a company store it returns false, and with no
        /// watch list it hands over to UpdateTopFlopSales.
        /// </summary>
        public async Task<bool> UpdateFavoriteProductSales(DateTime day) {
            if (GetCompanyStore() == null) {
                return false;
            }
            List<PluRecord> watchlist = ((App)Application.Current).AppSettings.PluWatchList;
            if (watchlist == null || watchlist.Count == 0) {
                return await UpdateTopFlopSales(day);
            }
            DateTime gastroNow = _app.AppSettings.GastroNow;
            if (day.Date < gastroNow.Date) {
                var dbFavoritePluSales = _db.GetFavoritePluSales(day.Date);
                if (dbFavoritePluSales != null && dbFavoritePluSales.Count() > 0) {
                    var date = dbFavoritePluSales.First().date;
                    if (date == date.Date) {
                        return true; // all dabase data are complete, synced and don't need to be update 
                    }
                }
            }
            requestSent = true;
            var msg = new RequestHeader();
            msg.date = Localize.formatApiDate(day);
            // The large limit lets watched products be found further down the lists; only the
            // first 20 of each list are kept as top/flop rows.
            msg.limit = "500";
            var result = await _apiService.SendRequestAsync<TopFlopPluSalesDTO>("topflopplusales", msg, Priority.Background, _cancelRequestToken.Token).ConfigureAwait(false);
            HandleRequestResult(result, result.data != null);

            if (result.status != (int)HttpStatusCode.OK || result.data == null) {
                return false;
            }
            List<PluDetail> tops = null;
            List<PluDetail> flops = null;
            if (result.data.topflopplus != null) {
                if (result.data.topflopplus.topplus != null) {
                    tops= result.data.topflopplus.topplus.GetRange(0, Math.Min(20, result.data.topflopplus.topplus.Count));
                }
                if (result.data.topflopplus.flopplus != null) {
                    flops= result.data.topflopplus.flopplus.GetRange(0, Math.Min(20, result.data.topflopplus.flopplus.Count));
                }
            }
            var cmp = new PluDetailComparer();
            UpdateTopFlopPluRecords(tops != null ? tops.Distinct(cmp).ToList() : null, flops != null ? flops.Distinct(cmp).ToList() : null, day.Date == gastroNow.Date ? gastroNow : day.Date);
            
            List<PluDetail> favs= new List<PluDetail>(watchlist.Count);
            if (result.data.topflopplus != null) {
                // Tops are searched first, then flops. pd is reset after each product so that a
                // match is not carried over to the next one.
                PluDetail pd=null;
                foreach (var fav in watchlist) {
                    if (result.data.topflopplus.topplus != null) {
                        pd = result.data.topflopplus.topplus.Find(p => p.pluno == fav.pluno);
                    }
                    if (pd == null && result.data.topflopplus.flopplus != null) {
                        pd = result.data.topflopplus.flopplus.Find(p => p.pluno == fav.pluno);
                    }
                    if (pd == null) {
                        // A watched product missing from both lists is stored with its number and
                        // name only, and zero sales and quantity.
                        pd = new PluDetail { pluno = fav.pluno, pluname = fav.pluname };
                    }
                    favs.Add(pd);
                    pd = null;
                }
            }
            UpdateFavoritePluRecords(favs, day.Date == gastroNow.Date ? gastroNow : day.Date);
            return true;
        }

        /// <summary>
        /// Watched products are stored in watch-list order with ranks from 1000 up; an empty list
        /// stores a rank-0 placeholder. Example: three products get ranks 1000, 1001 and 1002.
        /// </summary>
        private void UpdateFavoritePluRecords(List<PluDetail> plus, DateTime date) {
            List<DbFavoritePluSale> dbSaleList = new List<DbFavoritePluSale>(10);
            if (plus.Count() == 0) {
                dbSaleList.Add(new DbFavoritePluSale(0, date, "0", "", 0, 0));
            }
            for (int i = 0; i < plus.Count(); i++) {
                var pd = plus.ElementAt(i);
                dbSaleList.Add(new DbFavoritePluSale(1000+i, date, pd.pluno, pd.pluname, pd.sales, pd.quantity));
            }
            // update                
            _db.InsertAll(dbSaleList, date);
        }
        /// <summary>
        /// Maps a response to the connectivity state: OK gives Authorised, or errState when the
        /// data is invalid (ServerError unless a caller passes another value). A null response or
        /// status 0 gives ServerNotReachable, 403 AuthentificationFailed, and any other status
        /// ServerError. It also marks that a request was sent.
        /// </summary>
        private void HandleRequestResult(BaseDTO result, bool valid, ServerConnectivity errState = ServerConnectivity.ServerError) {
            requestSent = true;
            if (result != null && result.status == (int)HttpStatusCode.OK) {
                _app.ServerConnectivity = valid ? ServerConnectivity.Authorised : errState;
            } else if (result == null || result.status == 0) {
                _app.ServerConnectivity = ServerConnectivity.ServerNotReachable;
            } else if (result.status == (int)HttpStatusCode.Forbidden) {
                _app.ServerConnectivity = ServerConnectivity.AuthentificationFailed;
            } else {
                _app.ServerConnectivity = ServerConnectivity.ServerError;
            }
        }

        /// <summary>
        /// The event is raised on the main thread. The handler is checked again inside the queued
        /// call because subscribers may have left before it runs.
        /// </summary>
        private void FireBackgroundTaskActionChangedEvent(BackgroundTaskAction action) {
            if (OnBackgroundTaskActionChanged != null) {
                Device.BeginInvokeOnMainThread(() => {
                    OnBackgroundTaskActionChanged?.Invoke(this, new BackgroundTaskActionChangedEventArgs(action));
                });
            }
        }
    }
}
