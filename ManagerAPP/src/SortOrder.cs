/*
 * Enumerates sort directions; None comes first, so it is the default value.
 */
namespace ManagerAPP
{
    public enum SortOrder
    {
        None,
        Ascending,
        Descending,
    }
}
