/*
 * Gathers analytics parameters per event and forwards them to an ITrackingService. Everything
 * lives in one shared dictionary, _values, under three key shapes: "evt.param.time" holds a timer,
 * "evt.param.counter" holds a counter, and the bare event name maps to that event's parameter
 * dictionary. Callers fill an event with SetParameter, AddCounterParameter or AddTimeParameter,
 * then LogEvent sends it and clears it. A timer must go StartTime, then StopTime, then
 * AddTimeParameter. Access is serialized with lock(this), and since C# locks are reentrant the
 * public methods can call each other while holding it.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

using Plugin.Connectivity;

using ManagerAPP;


namespace ManagerApp
{
	public class AppTracker
	{

		/// <summary>
		/// Shared instance holder; it stays null until some caller assigns it.
		/// </summary>
		public static AppTracker Tracker { get; set; } = null;

		public static class Event
		{
			public static readonly string APP_START = "sa_app_start";
			public static readonly string APP_FIRST_START = "sa_app_first_start";
			public static readonly string APP_CLOSE = "sa_app_close";
			public static readonly string APP_BACKGROUND = "sa_app_background";
			public static readonly string APP_VISIBLE = "sa_app_visible";
			public static readonly string BACKEND_REQUEST = "sa_backend_request";
			public static readonly string BACKEND_REQUEST_ERROR = "sa_backend_request_error";
			public static readonly string REVIEW_PERIOD_SELECTED = "sa_review_period_selected";
		}


		public static class Param
		{
			public static readonly string VERSION = "version";
			public static readonly string PREVIOUS_VERSION = "prev_version";
			public static readonly string TYPE = "type";
			public static readonly string METHOD = "method";
			public static readonly string DURATION = "duration";
			public static readonly string BACKEND = "backend";
			public static readonly string UPDATE = "update";
			public static readonly string PATH = "path";
			public static readonly string STATUS = "status";
			public static readonly string LENGTH = "length";
			public static readonly string ONLINE = "online";
			public static readonly string PERIOD = "period";
			public static readonly string START_DATE = "start_date";
			public static readonly string WATCH_LIST_COUNT = "sa_watch_list_count";
		}


		/// <summary>
		/// Persisted as JSON through AppSettings. FirstStart is a file time, and 0 means no start
		/// has been recorded yet.
		/// </summary>
		private class Info
		{
			public string Version { get; set; }
			public long FirstStart { get; set; }
		}


		private ITrackingService _trackingService;
		private Dictionary<string, object> _values;
		private AppSettings _settings = null;


		/// <summary>
		/// Each get loads a fresh copy and each set saves one, so LogAppStart changes its local
		/// copy and must assign it back for the changes to persist.
		/// </summary>
		private Info _info {
			get {
				return _settings.LoadJson<Info>("__vma_trackerinfo__");
			}
			set {
				_settings.SaveJson("__vma_trackerinfo__", value);
			}
		}


		public AppTracker(ITrackingService trackingService, AppSettings settings)
		{
			_trackingService = trackingService;
			_settings = settings;
			_values = new Dictionary<string, object>();
			// Every service call uses ?., so with a null service the tracker still collects values
			// but sends nothing.
			_trackingService?.SetAnalyticsCollectionEnabled(true);
		}


		/// <summary>
		/// A null value removes the key, or does nothing if the key is absent, so null is never
		/// stored through this path.
		/// </summary>
		private void AddOrUpdate(Dictionary<string, object> dict, string key, object value)
		{
			lock (this) {
				if (dict.ContainsKey(key)) {
					if (value != null) {
						dict[key] = value;
					} else {
						dict.Remove(key);
					}
				} else if (value != null) {
					dict.Add(key, value);
				}
			}
		}


		// start a time counter for an event and parameter
		public void StartTime(string evt, string param)
		{
			// Restarting overwrites any earlier start time or any duration that has not been
			// consumed yet.
			AddOrUpdate(_values, evt + "." + param + ".time", DateTime.Now);
		}


		// stop a time counter for an event and parameter
		public void StopTime(string evt, string param)
		{
			lock (this) {
				object obj;
				if (_values.TryGetValue(evt + "." + param + ".time", out obj)) {
					// A running timer becomes elapsed milliseconds, e.g. a start at 10:00:00.000
					// and a stop at 10:00:02.500 stores 2500. Stopping an already stopped timer
					// finds an int and deletes it, so the duration is lost.
					if (obj is DateTime) {
						_values[evt + "." + param + ".time"] = (int)(DateTime.Now.Subtract((DateTime)obj).TotalMilliseconds);
					} else {
						_values.Remove(evt + "." + param + ".time");
					}
				}
			}
		}


		// gets the duration for an event and parameter in milliseconds
		public int GetDuration(string evt, string param)
		{
			lock (this) {
				object obj;
				if (_values.TryGetValue(evt + "." + param + ".time", out obj)) {
					// Returns -1 for a timer that is still running (holding a DateTime) or absent;
					// only a stopped timer yields its milliseconds.
					if (obj is int) {
						return (int)obj;
					}
				}
				return -1;
			}
		}


		// resets the counter specified with key
		public void ResetCounter(string evt, string param)
		{
			AddOrUpdate(_values, evt + "." + param + ".counter", null);
		}


		// adds a counter specified with key
		public void AddCounter(string evt, string param, int value = 1)
		{
			lock (this) {
				object obj;
				if (_values.TryGetValue(evt + "." + param + ".counter", out obj)) {
					if (obj is int) {
						// value may be negative, e.g. a counter of 3 with AddCounter(…, -5) stores
						// -2, which GetCounter then reads as 0.
						_values[evt + "." + param + ".counter"] = (int)obj + value;
					} else {
						_values[evt + "." + param + ".counter"] = value;
					}
				} else {
					_values.Add(evt + "." + param + ".counter", value);
				}
			}
		}


		// gets the counter specified by key - if empty or not valid, then 0
		public int GetCounter(string evt, string param)
		{
			lock (this) {
				object obj;
				if (_values.TryGetValue(evt + "." + param + ".counter", out obj)) {
					// Zero and negative counts read as 0, the same as a missing counter.
					if (obj is int && (int)obj > 0) {
						return (int)obj;
					}
				}
				return 0;
			}
		}


		/// <summary>
		/// Takes no lock, so every caller holds one. With create false, a missing event returns
		/// null, and a non-dictionary entry is overwritten with a stored null that is returned.
		/// </summary>
		private Dictionary<string, object> GetEvent(string evt, bool create = true)
		{
			object obj;
			if (_values.TryGetValue(evt, out obj)) {
				if (!(obj is Dictionary<string, object>)) {
					obj = create ? new Dictionary<string, object>() : null;
					_values[evt] = obj;
				}
			} else if (create) {
				obj = new Dictionary<string, object>();
				_values.Add(evt, obj);
			}
			return obj as Dictionary<string, object>;
		}


		// sets the parameter specified by key
		public void SetParameter(string evt, string param, object value)
		{
			lock (this) {
				var evtData = GetEvent(evt, true);
				AddOrUpdate(evtData, param, value);
			}
		}


		// adds and resets the counter specified by key
		public void AddCounterParameter(string evt, string param)
		{
			lock (this) {
				var evtData = GetEvent(evt, true);
				// Copies the current count, or 0 if there is none, into the event, then removes
				// the counter so the next round starts from nothing.
				AddOrUpdate(evtData, param, GetCounter(evt, param));
				AddOrUpdate(_values, evt + "." + param + ".counter", null);
			}
		}

		// adds and resets the time counter specified by key
		public void AddTimeParameter(string evt, string param)
		{
			lock (this) {
				int duration = GetDuration(evt, param);
				// A missing or still running timer adds nothing, so StopTime must come first; a
				// consumed timer is deleted.
				if (duration != -1) {
					var evtData = GetEvent(evt, true);
					AddOrUpdate(evtData, param, duration);
					AddOrUpdate(_values, evt + "." + param + ".time", null);
				}
			}
		}


		// gets the parameter specified by key as and integer
		public int? GetParameterAsInt(string evt, string param)
		{
			lock (this) {
				object obj;
				// Reading with create true inserts an empty parameter dictionary, so a later
				// LogEvent sends an empty set instead of null. A missing key or a non-int value
				// returns 0, never null.
				if (GetEvent(evt, true).TryGetValue(param, out obj)) {
					if (obj is int) {
						return (int)obj;
					}
				}
				return 0;
			}
		}


		// gets the parameter specified by key as a double
		public double? GetParameterAsDouble(string evt, string param)
		{
			lock (this) {
				object obj;
				if (GetEvent(evt, true).TryGetValue(param, out obj)) {
					// Only a boxed double matches here, so an int set through SetParameter reads
					// as 0.
					if (obj is double) {
						return (double)obj;
					}
				}
				return 0;
			}
		}


		// gets the parameter specified by key as a string
		public string GetParameter(string evt, string param)
		{
			lock (this) {
				object obj;
				if (GetEvent(evt, true).TryGetValue(param, out obj)) {
					if (obj is string) {
						return obj as string;
					}
				}
				return null;
			}
		}

		public void SetCurrentScreen(string name, string screenClass)
		{
			_trackingService?.SetCurrentScreen(name, screenClass);
		}

		public void ResetEvent(string evt)
		{
			// Clears only the event's parameter dictionary; its timers and counters sit under
			// separate keys and survive.
			AddOrUpdate(_values, evt, null);
		}


		// sends an event to the tracking service
		public void LogEvent(string evt)
		{
			lock (this) {
				// Sends the parameters, or null when none were set, then removes them so each
				// value is sent only once.
				_trackingService?.LogEvent(evt, GetEvent(evt, false));
				ResetEvent(evt);
			}
		}


		// sends an app start event to the tracking service
		public void LogAppStart()
		{
			// Case trace: no stored start and FirstStart false in settings means earlier use
			// without tracker info. The start and version are then recorded silently, and the
			// second check sends APP_START with UPDATE 0. A fresh install with no start sends
			// APP_FIRST_START. Otherwise APP_START carries UPDATE 1 and the previous version when
			// the version differs.
			var info = _info;
			if (info != null) {
				if (info.FirstStart == 0 && !_settings.FirstStart) {
					info.FirstStart = DateTime.Now.ToFileTime();
					info.Version = AppSettings.Version;
				}
				if (info.FirstStart == 0) {
					info.FirstStart = DateTime.Now.ToFileTime();
					SetParameter(Event.APP_FIRST_START, Param.VERSION, AppSettings.Version);
					info.Version = AppSettings.Version;
					LogEvent(Event.APP_FIRST_START);
				} else {
					SetParameter(Event.APP_START, Param.VERSION, AppSettings.Version);
					if (info.Version != AppSettings.Version) {
						SetParameter(Event.APP_START, Param.UPDATE, 1);
						SetParameter(Event.APP_START, Param.PREVIOUS_VERSION, info.Version);
						info.Version = AppSettings.Version;
					} else {
						SetParameter(Event.APP_START, Param.UPDATE, 0);
					}
					LogEvent(Event.APP_START);
				}
				_info = info;
			}
			// LogAppClose and LogAppBackground measure from here; without this call they report no
			// duration.
			StartTime(Event.APP_CLOSE, Param.DURATION);
			StartTime(Event.APP_BACKGROUND, Param.DURATION);
		}


		// sends an app close event to the tracking service
		public void LogAppClose()
		{
			StopTime(Event.APP_CLOSE, Param.DURATION);
			AddTimeParameter(Event.APP_CLOSE, Param.DURATION);
			LogEvent(Event.APP_CLOSE);
		}


		// sends an app background event to the tracking service
		public void LogAppBackground()
		{
			// The background and visible handlers swap timers. The APP_BACKGROUND duration is the
			// time since LogAppStart or the last LogAppVisible, and the APP_VISIBLE duration is
			// the time since the last LogAppBackground.
			StartTime(Event.APP_VISIBLE, Param.DURATION);
			StopTime(Event.APP_BACKGROUND, Param.DURATION);
			AddTimeParameter(Event.APP_BACKGROUND, Param.DURATION);
			LogEvent(Event.APP_BACKGROUND);
		}


		// sends an app visible event to the tracking service
		public void LogAppVisible()
		{
			StartTime(Event.APP_BACKGROUND, Param.DURATION);
			StopTime(Event.APP_VISIBLE, Param.DURATION);
			AddTimeParameter(Event.APP_VISIBLE, Param.DURATION);
			LogEvent(Event.APP_VISIBLE);
		}


		// logs a backend request call
		public void LogBackendRequest(string method, string path, int duration, int status, int len)
		{
			// Holding the lock across all sets and the send keeps another thread's request
			// parameters from mixing into this event.
			lock (this) {
				SetParameter(Event.BACKEND_REQUEST, Param.METHOD, method);
				SetParameter(Event.BACKEND_REQUEST, Param.PATH, path);
				SetParameter(Event.BACKEND_REQUEST, Param.STATUS, status);
				SetParameter(Event.BACKEND_REQUEST, Param.DURATION, duration);
				SetParameter(Event.BACKEND_REQUEST, Param.LENGTH, len);
				LogEvent(Event.BACKEND_REQUEST);
			}
		}


		// logs a backend request error
		public void LogBackendError(string method, string path, int duration, string error)
		{
			lock (this) {
				SetParameter(Event.BACKEND_REQUEST_ERROR, Param.METHOD, method);
				SetParameter(Event.BACKEND_REQUEST_ERROR, Param.PATH, path);
				SetParameter(Event.BACKEND_REQUEST_ERROR, Param.DURATION, duration);
				// Sends 1 or 0 for device connectivity at the moment of logging, not at the moment
				// the request failed.
				SetParameter(Event.BACKEND_REQUEST_ERROR, Param.ONLINE, CrossConnectivity.Current.IsConnected ? 1 : 0);
				LogEvent(Event.BACKEND_REQUEST_ERROR);
			}
		}


		public void LogReviewPeriodChanged(string startDate, ReviewPeriod reviewPeriod)
		{
			// Dates equal to GastroNow's API-formatted day, or the day before, are relabelled. A
			// null startDate stays null, so SetParameter leaves the start date out.
			if ((startDate ?? "") == Localize.formatApiDate(_settings.GastroNow)) {
				startDate = "today";
			} else if ((startDate ?? "") == Localize.formatApiDate(_settings.GastroNow.AddDays(-1))) {
				startDate = "yesterday";
			}
			lock (this) {
				SetParameter(Event.REVIEW_PERIOD_SELECTED, Param.START_DATE, startDate);
				SetParameter(Event.REVIEW_PERIOD_SELECTED, Param.PERIOD, reviewPeriod.ToString());
				LogEvent(Event.REVIEW_PERIOD_SELECTED);
			}
		}


		// sets user properties for the backend
		public void UpdateBackend()
		{
			// Rules are checked in order and the first match wins. E.g. username "test/x" with
			// DemoServer false fails the test rule and, unless IsDemo is set, ends as
			// "secure.obvivo". An empty username on a non-demo setup yields "".
			string backend = "";
			string username = (_settings.Username ?? "").Trim();
			if (_settings.DemoServer && username.StartsWith("hotfix/")) {
				backend = "hotfix";
			} else if (_settings.DemoServer && username.StartsWith("test/")) {
				backend = "test";
			} else if (username.StartsWith("url/")) {
				backend = "url";
			} else if (username.StartsWith("xapi/")) {
				backend = "xapi";
			} else if (_settings.IsDemo) {
				backend = "demo";
			} else if (_settings.DemoServer) {
				backend = "demo.obvivo";
			} else if (!string.IsNullOrEmpty(username)) {
				backend = "secure.obvivo";
			}
			_trackingService?.SetUserProperty(Param.BACKEND, backend);
		}
		public void UpdatePluWatchList()
		{
			// Sent as the list's count in string form.
			_trackingService?.SetUserProperty(Param.WATCH_LIST_COUNT, _settings.PluWatchList.Count.ToString());
		}
	}
}
