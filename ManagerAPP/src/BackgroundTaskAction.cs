/*
 * Lists what a background task may be doing: sleeping, or loading sites, compare data or data.
 */
namespace ManagerAPP
{
    public enum BackgroundTaskAction
    {
        Sleeping,
        LoadingSites,
        LoadingCompareData,
        LoadingData,
    }
}
