/*
 * Enumerates contract kinds; Unknown comes first, so it is the default value.
 */
namespace ManagerAPP
{
    public enum ContractType
    {
        Unknown,
        Free,
        Basic,
    }
}
