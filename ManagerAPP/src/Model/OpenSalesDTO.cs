/*
 * JSON shape of an open-sales response: data lists sites, each with a site token, a sum, an
 * invoice count and per-guest-check details of name and sales amount.
 */
namespace ManagerAPP
{
    using System.Collections.Generic;

    public class OpenSalesDetail
    {
        public string guestcheck { get; set; }
        public string name { get; set; }
        public double sales { get; set; }
    }

    public class OpenSales
    {
        public string site { get; set; }
        public string token { get; set; }
        public double sum { get; set; }
        public double invoicecount { get; set; }
        public List<OpenSalesDetail> details { get; set; }
    }

    public class OpenSalesData
    {
        public List<OpenSales> opensales { get; set; }
    }

    public class OpenSalesDTO : BaseDTO
    {
        public OpenSalesData data { get; set; }
    }
}
