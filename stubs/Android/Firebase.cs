// Stand-in for Xamarin.Firebase.Analytics (Firebase.Analytics.FirebaseAnalytics), written from the head's calls:
// it keeps what the app reports in memory (Events) and writes each call to the log (Console); it sends nothing.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;

namespace Firebase.Analytics
{
    public class FirebaseAnalytics
    {
        static FirebaseAnalytics instance;
        readonly List<string> events = new List<string>();
        bool enabled = true;

        public static FirebaseAnalytics GetInstance(Context context) => instance ??= new FirebaseAnalytics();

        /// <summary>What was reported, oldest first (at most the last 500).</summary>
        public IReadOnlyList<string> Events { get { lock (events) return events.ToArray(); } }

        void Record(string what)
        {
            if (!enabled) return;
            lock (events) { events.Add(what); if (events.Count > 500) events.RemoveAt(0); }
            Console.WriteLine("ANALYTICS " + what);
        }

        /// <summary>
        /// Any name is recorded here, whereas Firebase drops events whose names break its rules,
        /// such as names over 40 characters.
        /// </summary>
        public void LogEvent(string name, Bundle parameters) => Record("event " + name + " " + parameters);
        public void ResetAnalyticsData() { lock (events) events.Clear(); }
        public void SetAnalyticsCollectionEnabled(bool enabled) => this.enabled = enabled;
        public void SetCurrentScreen(Activity activity, string screenName, string screenClassOverride) => Record("screen " + screenName + " " + screenClassOverride);
        public void SetUserId(string id) => Record("user " + id);
        public void SetUserProperty(string name, string value) => Record("property " + name + "=" + value);
    }
}
