/*
 * Maps sales records to SQLite tables for sqlite-net, with SQLiteNetExtensions attributes linking
 * some rows to a Site by token. Cache types take their columns from shared record bases and add an
 * auto-increment id, so one base can feed several tables that differ only by name, as with the day
 * and full-period variants. The dayclerksale, clerksale, sales and sumsales tables carry a site
 * foreign key plus a ManyToOne navigation that the extensions fill from that key.
 */
using System;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace ManagerAPP.Model.ObvivoDataManager
{
    /// <summary>
    /// siteid is plain text with no foreign-key attribute, so no relation to Site is declared for
    /// these cache rows. The daysalecache type below has the identical shape in its own table.
    /// </summary>
    [Table("salecache")]
    public class DbSaleRecord : SaleRecord
    {
        // internal key field
        [PrimaryKey, AutoIncrement]
        public uint id { get; set; }

        // internal keys
        public string siteid { get; set; }
    }

    [Table("daysalecache")]
    public class DbDaySaleRecord : SaleRecord
    {
        // internal key field
        [PrimaryKey, AutoIncrement]
        public uint id { get; set; }

        // internal keys
        public string siteid { get; set; }
    }
}

namespace ManagerAPP.Model.ObvivoDataManager.DataBaseEntities
{
    [Table("dayclerksale")]
    public class DbDayClerkSale
    {
        /// <summary>
        /// AutoIncrement makes the database pick id on insert and write it back to the object.
        /// </summary>
        [AutoIncrement]
        [Column("id"), PrimaryKey]
        public int id { get; set; }

        [Column("sales")]
        public double sales { get; set; }

        [Column("clerkid")]
        public string clerkId { get; set; }

        [Column("invoices")]
        public int invoices { get; set; }

        [Column("date")]
        public DateTime date { get; set; }

        /// <summary>
        /// siteId holds the Site primary key (storetoken). The ManyToOne site below is filled from
        /// it by the extensions' WithChildren reads, while plain sqlite-net queries leave it null.
        /// </summary>
        [ForeignKey(typeof(Site)), Column("siteid")]
        public string siteId { get; set; }

        [ManyToOne]
        public Site site { get; set; }
    }

    /// <summary>
    /// Inherits every dayclerksale column and adds lastSync, but is stored in its own clerksale
    /// table.
    /// </summary>
    [Table("clerksale")]
    public class DbClerkSale : DbDayClerkSale
    {
        [Column("lastsync")]
        public DateTime lastSync { get; set; }
    }

    [Table("clerksalecache")]
    public class DbClerkSaleRecord : ClerkSaleRecord
    {
        // internal key field
        [PrimaryKey, AutoIncrement]
        public uint id { get; set; }

        // internal keys
        public string siteid { get; set; }
    }

    /// <summary>
    /// Adds no members and reuses the clerk cache columns under the dayclerksalecache table name.
    /// </summary>
    [Table("dayclerksalecache")]
    public class DbDayClerkSaleRecord : DbClerkSaleRecord
    {
    }

    [Table("opensale")]
    public class DbOpenSale : OpenSaleRecord
    {
        [AutoIncrement, PrimaryKey]
        public uint id { get; set; }
        public DateTime date { get; set; }
    }

    [Table("opendetail")]
    public class DbOpenSaleDetail : OpenSaleDetailRecord
    {
        [AutoIncrement, PrimaryKey]
        public uint id { get; set; }
        public DateTime date { get; set; }
    }

    [Table("topflopplusale")]
    public class DbTopFlopPluSale : TopFlopPluSaleRecord
    {
        [PrimaryKey, AutoIncrement]
        public uint id { get; set; }

        /// <summary>
        /// The parameterless constructor lets sqlite-net create instances when reading rows. The
        /// positional one forwards pos, date, num and the optional name, sales and quantity to the
        /// base.
        /// </summary>
        public DbTopFlopPluSale() : base() { }
        public DbTopFlopPluSale(int pos, 
            DateTime date, 
            string num, 
            string name = "", 
            double sales = 0, 
            double quantity = 0) : base(pos, date, num, name, sales, quantity)
        { }
    }

    [Table("favoriteproducts")]
    public class DbFavoritePluSale : TopFlopPluSaleRecord
    {
        [PrimaryKey, AutoIncrement]
        public uint id { get; set; }

        /// <summary>
        /// Same shape as DbTopFlopPluSale, stored in favoriteproducts instead of topflopplusale.
        /// </summary>
        public DbFavoritePluSale() : base() { }
        public DbFavoritePluSale(int pos, 
            DateTime date, 
            string num, 
            string name = "", 
            double sales = 0, 
            double quantity = 0) : base(pos, date, num, name, sales, quantity)
        { }
    }

    [Table("plusalecache")]
    public class DbPluSaleRecord : PluSaleRecord
    {
        [PrimaryKey, AutoIncrement]
        public uint id { get; set; }
    }

    /// <summary>
    /// Both subclasses reuse the columns and id of DbPluSaleRecord, differing only by table name.
    /// </summary>
    [Table("dayplusalecache")]
    public class DbDayPluSaleRecord : DbPluSaleRecord
    {
    }

    [Table("companyplusalecache")]
    public class DbCompanyPluSaleRecord : DbPluSaleRecord
    {
    }

    [Table("sales")]
    public class Sale
    {
        [AutoIncrement, PrimaryKey]
        [Column("saleid")]
        public int saleID { get; set; }

        [Column("sales")]
        public double salesAmount { get; set; }

        [Column("operatorcount")]
        public int operatorsCount { get; set; }

        [Column("invoicescount")]
        public int invoicesCount { get; set; }

        /// <summary>
        /// The date is a string column and the time a separate int, so sorting and filtering depend
        /// on the format callers write.
        /// </summary>
        [Column("date")]
        public string salesDate { get; set; }

        [Column("time")]
        public int salesTime { get; set; }

        [ForeignKey(typeof(Site)), Column("storeid")]
        public string storeId { get; set; }

        [ManyToOne]
        public Site store { get; set; }

        public Sale()
        {
        }
    }

    [Table("sumsales")]
    public class SumSale
    {
        [AutoIncrement, PrimaryKey]
        [Column("saleid")]
        public int saleID { get; set; }
        [Column("sales")]
        public double salesAmount { get; set; }
        [Column("operatorcount")]
        public int operatorsCount { get; set; }
        [Column("invoicescount")]
        public int invoicesCount { get; set; }
        [Column("date")]
        public string salesDate { get; set; }
        [Column("lastsync")]
        public DateTime lastSync { get; set; }
        [ForeignKey(typeof(Site)), Column("storeid")]
        public string storeId { get; set; }
        [Column("projection")]
        public double projection { get; set; }
        [Column("trend")]
        public double trend { get; set; }

        [ManyToOne]
        public Site store { get; set; }

        public SumSale() { }
    }
}
