/*
 * Defines three PLU sales response shapes. Each nests its payload under a data property and
 * reports products as PluDetail lists over a datefrom to dateuntil range.
 */
using System;
using System.Collections.Generic;

namespace ManagerAPP.Model.ObvivoDTO.Sales
{
    /// <summary>
    /// Holds two PluDetail lists, topplus and flopplus, for one date range.
    /// </summary>
    public class TopFlopPluSalesDTO : BaseDTO
    {
        public Data data { get; set; }

        public class TopFlopPlus
        {
            public DateTime datefrom { get; set; }

            public DateTime dateuntil { get; set; }

            public List<PluDetail> topplus { get; set; }

            public List<PluDetail> flopplus { get; set; }

        }

        public class Data
        {
            public TopFlopPlus topflopplus { get; set; }
        }
    }

    /// <summary>
    /// Sales for a single site, identified by name and token, with one PluDetail list.
    /// </summary>
    public class PluSalesDTO : BaseDTO
    {
        public Data data { get; set; }

        public class Sales
        {
            public string site { get; set; } 

            public string sitetoken { get; set; }

            public DateTime datefrom { get; set; }

            public DateTime dateuntil { get; set; }

            public List<PluDetail> plusales { get; set; }

        }

        public class Data
        {
            public Sales sales { get; set; }
        }
    }

    /// <summary>
    /// Groups several sites under one shared date range, reached through data.plusales.sites. Each
    /// Site carries its own sitesales list.
    /// </summary>
    public class SitesPluSalesDTO : BaseDTO 
    {
        public Data data { get; set; }

        public class Site
        {
            public string site { get; set; }

            public string sitetoken { get; set; }

            public List<PluDetail> sitesales { get; set; }
        }

        public class Sales
        {
            public DateTime datefrom { get; set; }

            public DateTime dateuntil { get; set; }

            public List<Site> sites { get; set; }
        }

        public class Data
        {
            public Sales plusales { get; set; }
        }
    }
}
