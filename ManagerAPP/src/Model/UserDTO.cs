/*
 * Login response shape: data.user carries session id, login flag, start date, token and change of
 * day.
 */
namespace ManagerAPP
{
    public class UserDTO : BaseDTO
    {
        public Data data { get; set; }
    }

    public class User
    {
        public string sid { get; set; }
        public bool loggedIn { get; set; }
        public string basicStartDate { get; set; }
        public string Token { get; set; }
        public string changeofday { get; set; }
    }

    /// <summary>
    /// Namespace-level, unlike the nested Data classes of SiteModel and ChangeOfDayDTO.
    /// </summary>
    public class Data
    {
        public User user { get; set; }
    }
}
