/*
 * Nested classes mirror a global-sales payload. GlobalSalesDTO extends BaseDTO with data, whose
 * Globalsales block holds a datefrom/dateuntil range and a list of sites. Each site has a name, a
 * token and Sitesale entries tagged by an hour string.
 */
using System.Collections.Generic;

namespace ManagerAPP.Model.ObvivoDTO.Sales
{
    public class Sitesale
    {
        public double sales { get; set; }
        public int operatorcount { get; set; }
        public int invoicecount { get; set; }
        public string hour { get; set; }
    }

    public class Site
    {
        public string site { get; set; }
        public string sitetoken { get; set; }
        public List<Sitesale> sitesales { get; set; }
    }

    public class Globalsales
    {
        public string datefrom { get; set; }
        public string dateuntil { get; set; }
        public List<Site> sites { get; set; }
    }

    public class Data
    {
        public Globalsales globalsales { get; set; }
    }

    public class GlobalSalesDTO : BaseDTO
    {
        public Data data { get; set; }
    }
}
