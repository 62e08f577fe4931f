/*
 * Plain record types for sales figures. SaleRecord totals receipts, invoices and operators over a
 * start-to-end range, and ClerkSaleRecord adds a clerk id. PluRecord names a product by number and
 * name. PluSaleRecord holds one product's sales and quantity on a date, and TopFlopPluSaleRecord
 * adds a ranking position. OpenSaleRecord and OpenSaleDetailRecord hold per-site open amounts, the
 * latter per guest check.
 */
using System;

namespace ManagerAPP.Model
{
    public class SaleRecord
    {
        public double receipts { get; set; }
        public int invoices { get; set; }
        public int operators { get; set; }
        public DateTime startdate { get; set; }
        public DateTime enddate { get; set; }
    }
    public class ClerkSaleRecord : SaleRecord
    {
        public string clerkid { get; set; }
    }
    public class PluRecord
    {
        public string pluno { get; set; }
        public string pluname { get; set; }
        public PluRecord() {}
        /// <summary>
        /// The name defaults to an empty string, so new PluRecord("123") gets pluname "" rather
        /// than null.
        /// </summary>
        public PluRecord(string no, string name = "") { pluno = no; pluname = name; }

    }
    public class PluSaleRecord
    {
        public string pluno { get; set; }
        public string pluname { get; set; }
        public double sales { get; set; }
        public double quantity { get; set; }
        public DateTime date { get; set; }
        public string siteid { get; set; }
        public PluSaleRecord() {}
        /// <summary>
        /// siteid is not set here and stays null; sales and quantity default to 0.
        /// </summary>
        public PluSaleRecord(DateTime date, string num, string name = "", double sales = 0, double quantity = 0)
        {
            this.date = date;
            this.pluno = num;
            this.pluname = name;
            this.sales = sales;
            this.quantity = quantity;
        }

    }
    public class TopFlopPluSaleRecord : PluSaleRecord
    {
        public int pos { get; set; }
        public TopFlopPluSaleRecord() {}
        /// <summary>
        /// All sale fields go to the base constructor; only pos is stored here.
        /// </summary>
        public TopFlopPluSaleRecord(int pos,DateTime date, string num, string name = "", double sales = 0, double quantity = 0)
            :base(date,num,name,sales,quantity)
        {
            this.pos = pos;
        }

    }
    public class OpenSaleRecord
    {
        public string siteid { get; set; }
        public double sales { get; set; }
        public double invoices { get; set; }
    }

    public class OpenSaleDetailRecord
    {
        public string siteid { get; set; }
        public double sales { get; set; }
        public string guestcheck { get; set; }
        public string name { get; set; }
    }
}
