/*
 * Request parameters as public string fields, with dates and limit included; any field left unset
 * stays null.
 */
namespace ManagerAPP
{
    public class RequestHeader
    {
        public string login;
        public string password;
        public string token;

        public string sitetoken;
        public string currency;

        public string datefrom;
        public string dateuntil;

        public string start;
        public string end;
        public string date;
        public string limit;
        public string pluno;
        public string changeofday;
    }
}
