/*
 * Maps a sites listing: StoresDTO wraps SitesData, whose sites each carry a name, token, contract,
 * address, sales summary and currencies. The JSON key contractdateuntil is read into expires.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ManagerAPP.Model.ObvivoDTO.Sites
{
    public class Site
    {
        public string site { get; set; }
        public string sitetoken { get; set; }
        public string contract { get; set; }
        [JsonProperty("contractdateuntil")]
        public string expires { get; set; }
        public Address address { get; set; }
        public Sales sales { get; set; }
        public string[] currencies { get; set; }
    }

    public class SitesData
    {
        public List<Site> sites { get; set; }
    }

    public class StoresDTO : BaseDTO
    {
        public SitesData data { get; set; }
    }
}
