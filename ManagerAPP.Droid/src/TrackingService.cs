/*
 * Passes the shared app's analytics calls to Firebase Analytics, and MainActivity registers it as
 * the ITrackingService. Event values are packed into an Android Bundle: ints keep their type and
 * everything else is sent as text.
 */
using System.Collections.Generic;
using Android.App;
using Android.OS;
using Firebase.Analytics;
using Xamarin.Forms;

namespace ManagerAPP.Droid
{
    public class TrackingService : ITrackingService
    {
        /// <summary>
        /// Forms.Context has to be set when the service is built. MainActivity calls Forms.Init
        /// before App asks DependencyService for this service.
        /// </summary>
        readonly FirebaseAnalytics analytics = FirebaseAnalytics.GetInstance(Forms.Context);

        public void LogEvent(string name, Dictionary<string, object> values)
        {
            var bundle = new Bundle();
            if (values != null)
            {
                foreach (var value in values)
                {
                    // Example: {count: 3, price: 2.5, note: null} puts count as an int and price
                    // as the string from ToString ("2.5" or "2,5", by culture). It puts note as a
                    // null string.
                    if (value.Value is int)
                        bundle.PutInt(value.Key, (int)value.Value);
                    else
                        bundle.PutString(value.Key, value.Value?.ToString());
                }
            }
            analytics.LogEvent(name, bundle);
        }

        public void resetAnalyticsData()
        {
            analytics.ResetAnalyticsData();
        }

        public void SetAnalyticsCollectionEnabled(bool enabled)
        {
            analytics.SetAnalyticsCollectionEnabled(enabled);
        }

        public void SetCurrentScreen(string screenName, string screenClassOverride)
        {
            // Casts Forms.Context to Activity, which is the activity MainActivity passed to
            // Forms.Init.
            analytics.SetCurrentScreen((Activity)Forms.Context, screenName, screenClassOverride);
        }

        public void SetUserId(string id)
        {
            analytics.SetUserId(id);
        }

        public void SetUserProperty(string name, string value)
        {
            analytics.SetUserProperty(name, value);
        }
    }
}
