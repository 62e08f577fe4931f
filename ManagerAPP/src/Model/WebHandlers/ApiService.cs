/*
 * Talks to the sales server through one HttpClient with a 30-second timeout. Each call first makes
 * sure a session exists, logging in when no sid is held, and then posts its request. The answer
 * comes back as a DTO whose status is the HTTP status, 0 for a failed request, or -1 for a
 * cancelled request or a login that was overtaken by new credentials. The session fields, the
 * client swap and the pending-request token source are all changed under one lock. Login also
 * reads the server's change-of-day hour and raises GastroDayBreakMismatch when it differs from the
 * hour in loaded settings.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Fusillade;
using ManagerApp;
using Newtonsoft.Json;
using Xamarin.Forms;

namespace ManagerAPP
{
    /// <summary>
    /// Client of the sales server: every request is POST {base}{path} with the RequestHeader as JSON,
    /// the answer is the DTO. The session (login, sid, token) is kept in a UserHandler.
    /// </summary>
    public class ApiService
    {
        private static readonly string TAG = "API";

        public static string DefaultApiToken = "";

        /// <summary>
        /// Yields a new, empty array each time it is read.
        /// </summary>
        public static IEnumerable<HappyBackend> GetHappyBackends { get { return new HappyBackend[0]; } }

        public class HappyBackend
        {
            public string Name { get; set; }
            public string ServerUrl { get; set; }
            public string ApiToken { get; set; }
        }

        public event EventHandler GastroDayBreakMismatch;

        /// <summary>
        /// When true, each post reports its duration, status and answer length, or its error, to
        /// AppTracker.
        /// </summary>
        readonly bool trackRequests;
        readonly object _lock = new object();
        readonly UserHandler user = new UserHandler();
        HttpClient client;
        /// <summary>
        /// Each request links to the token current when it starts. CancelPendingRequests cancels
        /// that token and puts a fresh source in its place.
        /// </summary>
        CancellationTokenSource pendingRequests = new CancellationTokenSource();
        string apiToken = DefaultApiToken;
        string currency;

        public ApiService(bool trackRequests)
        {
            this.trackRequests = trackRequests;
            GastroDayBreak = -1;
            ResetHttpClients();
        }

        public bool InvalidCredentials { get; private set; }

        public bool DemoServer { get; set; }

        public string ServerUrl { get; set; }

        public string ApiToken
        {
            get { return apiToken; }
            // Null or empty falls back to DefaultApiToken, so the getter never gives null while
            // DefaultApiToken is non-null.
            set { apiToken = string.IsNullOrEmpty(value) ? DefaultApiToken : value; }
        }

        /// <summary>The backend picked in Settings; the address follows the login's prefix (BaseAddress), not the backend.</summary>
        public string Backend
        {
            set { }
        }

        /// <summary>
        /// True for logins starting with "url/". A null login counts as an empty one, as in Xapi
        /// below.
        /// </summary>
        public bool Url { get { return (user.login ?? "").StartsWith("url/"); } }

        public bool Xapi { get { return (user.login ?? "").StartsWith("xapi/"); } }

        public int GastroDayBreak { get; set; }

        public string Currency
        {
            set { currency = value; }
        }

        public string ContractStartDate { get { return user.ContractStartDate; } }

        string BaseAddress
        {
            get
            {
                // For url/ and xapi/ logins the base is ServerUrl exactly as set, with no slash
                // added. Otherwise MANAGERAPP_SERVER=srv gives srv/, or srv/demo/ on the demo
                // server. When the variable is unset, the base is "" or "demo/".
                if (Url || Xapi)
                    return ServerUrl ?? "";
                var server = Environment.GetEnvironmentVariable("MANAGERAPP_SERVER") ?? "";
                if (server != "" && !server.EndsWith("/"))
                    server += "/";
                return DemoServer ? server + "demo/" : server;
            }
        }

        public void SetCredentials(string login, string password)
        {
            lock (_lock)
            {
                user.login = login;
                user.password = password;
                // The sid is kept, so later requests still use the old session until Logout or
                // ResetHttpClients clears it. A login already in progress sees the changed login
                // and discards its answer.
                InvalidCredentials = false;
            }
        }

        public void Logout()
        {
            lock (_lock)
            {
                // With no sid, the next SendRequestAsync logs in again before posting.
                user.sid = null;
            }
        }

        public void CancelPendingRequests()
        {
            lock (_lock)
            {
                // Cancels every request that took the old token. Requests started afterwards get
                // the new, uncancelled one.
                pendingRequests.Cancel();
                pendingRequests = new CancellationTokenSource();
            }
        }

        public void ResetHttpClients()
        {
            lock (_lock)
            {
                // A new client also drops the session, so the next request logs in on it.
                client?.Dispose();
                client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
                user.sid = null;
            }
        }

        public async Task<bool> IsRemoteReachable()
        {
            try
            {
                // Any answer counts as reachable, an error status included. Only an exception
                // gives false, such as a timeout, no connection, or an empty base address that
                // HttpClient cannot use.
                using (var response = await client.GetAsync(BaseAddress).ConfigureAwait(false))
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.W(TAG, $"server not reachable: {e.Message}");
                return false;
            }
        }

        public async Task<T> SendRequestAsync<T>(string path, RequestHeader header, Priority priority, CancellationToken? cancellationToken = null, bool retryLogin = false) where T : BaseDTO, new()
        {
            CancellationToken pending;
            lock (_lock)
            {
                pending = pendingRequests.Token;
            }
            // Cancelled by either CancelPendingRequests or the caller's token.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(pending, cancellationToken ?? CancellationToken.None))
            {
                // At most two passes. The second runs only when retryLogin is set and the first
                // answer was 403, after Logout so that LoginAsync logs in anew.
                for (int attempt = 0; ; attempt++)
                {
                    var login = await LoginAsync(cts.Token).ConfigureAwait(false);
                    // A failed login returns a new T that carries only the login status, such as
                    // 401, 403, 500, 0 or -1.
                    if (login != 200)
                        return new T { status = login };

                    // The caller's header object is filled in place, or an empty one is made. The
                    // password is cleared so it is left out of the JSON. Currency is added only
                    // where the caller left it null.
                    var request = header ?? new RequestHeader();
                    lock (_lock)
                    {
                        request.login = user.login;
                        request.token = user.token;
                    }
                    request.password = null;
                    if (request.currency == null)
                        request.currency = currency;

                    var result = await PostAsync<T>(path, request, cts.Token).ConfigureAwait(false);
                    if (result.status == 403 && retryLogin && attempt == 0)
                    {
                        Logout();
                        continue;
                    }
                    return result;
                }
            }
        }

        async Task<int> LoginAsync(CancellationToken cancellationToken)
        {
            RequestHeader request;
            lock (_lock)
            {
                // Holding a sid means no login request is made; 200 is returned at once.
                if (user.sid != null)
                    return 200;
                // The credentials are copied under the lock, with null sent as "".
                request = new RequestHeader { login = user.login ?? "", password = user.password ?? "" };
            }

            var result = await PostAsync<UserDTO>("login", request, cancellationToken).ConfigureAwait(false);
            if (result.status == 401 || result.status == 403)
            {
                // Both 401 and 403 mark the stored credentials as invalid until SetCredentials or
                // a later good login.
                InvalidCredentials = true;
                return result.status;
            }
            if (result.status != 200)
                return result.status;
            // A 200 answer without a sid is reported as 500.
            if (result.data?.user?.sid == null)
                return 500;

            var hour = GastroDayBreak;
            TimeSpan changeOfDay;
            // "05:30:00" gives hour 5. An absent or unreadable value keeps the current
            // GastroDayBreak, which is -1 before any login.
            if (TimeSpan.TryParse(result.data.user.changeofday ?? "", out changeOfDay))
                hour = changeOfDay.Hours;
            lock (_lock)
            {
                // If SetCredentials changed the login while this login was out, the answer belongs
                // to the old credentials. It is dropped and -1 is returned as the request's
                // status.
                if (user.login != request.login)
                    return -1;
                user.sid = result.data.user.sid;
                user.ContractStartDate = result.data.user.basicStartDate;
                InvalidCredentials = false;
                GastroDayBreak = hour;
            }
            Logger.I(TAG, $"logged in as {request.login}, change of day {hour:D2}:00");

            var settings = (Application.Current as App)?.AppSettings;
            // Raised only once data has been loaded with a different hour. It runs outside the
            // lock, on whatever thread the request resumed on.
            if (settings != null && settings.DataLoaded && settings.GastroDayBreak != hour)
                GastroDayBreakMismatch?.Invoke(this, EventArgs.Empty);
            return 200;
        }

        async Task<T> PostAsync<T>(string path, RequestHeader request, CancellationToken cancellationToken) where T : BaseDTO, new()
        {
            var watch = Stopwatch.StartNew();
            var url = BaseAddress + path;
            try
            {
                // Null fields are left out, which is how SendRequestAsync's cleared password is
                // kept off the wire.
                var body = JsonConvert.SerializeObject(request, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
                using (var response = await client.PostAsync(url, content, cancellationToken).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    T result = null;
                    try
                    {
                        // Any HTTP status gets its body read. An unreadable body is logged, and an
                        // empty one deserializes to null; both are replaced by a new T below.
                        result = JsonConvert.DeserializeObject<T>(text);
                    }
                    catch (JsonException e)
                    {
                        Logger.W(TAG, $"{path}: unreadable answer: {e.Message}");
                    }
                    result = result ?? new T();
                    // The HTTP code always overwrites any status the body carried.
                    result.status = (int)response.StatusCode;
                    if (trackRequests)
                        AppTracker.Tracker?.LogBackendRequest("POST", path, (int)watch.ElapsedMilliseconds, result.status, text.Length);
                    return result;
                }
            }
            catch (Exception e)
            {
                // Only the caller's or the pending token counts as cancelled (-1). An HttpClient
                // timeout leaves that token untouched and so gives 0, like a network failure.
                var canceled = cancellationToken.IsCancellationRequested;
                Logger.W(TAG, $"{path}: {(canceled ? "canceled" : e.Message)}");
                if (trackRequests)
                    AppTracker.Tracker?.LogBackendError("POST", path, (int)watch.ElapsedMilliseconds, e.Message);
                return new T { status = canceled ? -1 : 0 };
            }
        }
    }
}
