/*
 * Abstracts an analytics tracker: it logs named events with key-value data, enables or disables
 * collection, resets data, and sets the current screen, user id and user properties.
 */
using System;
using System.Collections.Generic;

namespace ManagerAPP
{
    public interface ITrackingService
    {
        void LogEvent(String name, Dictionary<string, object> values);
        void resetAnalyticsData();
        void SetAnalyticsCollectionEnabled(bool enabled);
        void SetCurrentScreen(String screenName, String screenClassOverride);
        void SetUserId(String id);
        void SetUserProperty(String name, String value);
    }
}
