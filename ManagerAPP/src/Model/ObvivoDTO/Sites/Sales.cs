/*
 * Holds a site's sales summary with a currency code and a date range kept as strings; the JSON key
 * clerkcount fills operatorcount.
 */
using Newtonsoft.Json;

namespace ManagerAPP.Model.ObvivoDTO.Sites
{
    public class Sales
    {
        public double sales { get; set; }

        public int invoicecount { get; set; }

        [JsonProperty("clerkcount")]
        public int operatorcount { get; set; }
        public string isocode { get; set; }
        public string datefrom { get; set; }
        public string dateuntil { get; set; }
    }
}
