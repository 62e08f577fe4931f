/*
 * JSON shape of a sales response: data holds one Sales record for a site and date range, with
 * total sales, operator and invoice counts, and a details list whose rows each carry an hour with
 * their own sales and counts.
 */
namespace ManagerAPP
{
    using System.Collections.Generic;

    public class SalesDetail
    {
        public string sales { get; set; }
        public int operatorcount { get; set; }
        public int invoicecount { get; set; }
        public int hour { get; set; }
    }

    public class Sales
    {
        public string site { get; set; }
        public string sitetoken { get; set; }
        public double sales { get; set; }
        public int operatorcount { get; set; }
        public int invoicecount { get; set; }
        public string datefrom { get; set; }
        public string dateuntil { get; set; }
        public List<SalesDetail> details { get; set; }
    }

    public class SalesData
    {
        public Sales sales { get; set; }
    }

    public class SalesDTO : BaseDTO
    {
        public SalesData data { get; set; }
    }
}
