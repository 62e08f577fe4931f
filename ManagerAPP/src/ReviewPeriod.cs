/*
 * Enumerates review period granularities, in order from HOUR up to YEAR.
 */
namespace ManagerAPP
{
    public enum ReviewPeriod
    {
        HOUR, DAY, WEEK, MONTH, YEAR
    };
}
