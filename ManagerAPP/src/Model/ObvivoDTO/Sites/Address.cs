/*
 * Holds a site's address as four strings: street, streetno, plz and town.
 */
namespace ManagerAPP.Model.ObvivoDTO.Sites
{
    public class Address
    {
        public string street { get; set; }
        public string streetno { get; set; }
        public string plz { get; set; }
        public string town { get; set; }
    }
}
