/*
 * Enumerates server connection outcomes, with Offline as the default value and Authorised declared
 * last.
 */
namespace ManagerAPP
{
    public enum ServerConnectivity
    {
        Offline,
        Unauthorised,
        ServerNotReachable,
        ServerNoData,
        ServerError,
        AuthentificationFailed,
        NoLicence,
        GastroDayBreakError,
        Authorised,
    }
}
