/*
 * Describes the JSON shape of a site-list response: a status and message, then data holding a list
 * of sites, each with a name, a site token and a postal address.
 */
using System.Net.Http;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ManagerAPP
{
    public class SiteModel
    {
        public class Address
        {
            public string street { get; set; }
            public string streetno { get; set; }
            public string plz { get; set; }
            public string town { get; set; }
        }

        public class Site
        {
            public string site { get; set; }
            public string sitetoken { get; set; }
            public Address address { get; set; }
            /// <summary>
            /// Typed as object, so any JSON shape found here is kept without a fixed type.
            /// </summary>
            public object sales { get; set; }
        }

        public class Data
        {
            public List<Site> sites { get; set; }
        }

        public class RootObject
        {
            public int status { get; set; }
            public string message { get; set; }
            public Data data { get; set; }
        }
    }


}
