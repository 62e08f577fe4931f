/*
 * Models an invoice recall response: data holds one recallinvoices record with a site, its token,
 * a sales value and a recalled-invoice count over a date range.
 */
namespace ManagerAPP.Model.ObvivoDTO.Sales
{
    public class InvoiceRecallDTO : BaseDTO
    {
        public Data data { get; set; }

        public class Recallinvoices
        {
            public string site { get; set; }

            public string sitetoken { get; set; }

            public string sales { get; set; }

            public int recallinvoicecount { get; set; }

            public string datefrom { get; set; }

            public string dateuntil { get; set; }
        }

        public class Data
        {
            public Recallinvoices recallinvoices { get; set; }
        }
    }
}
