/*
 * Maps a store to the stores table keyed by its token. It declares one-to-many lists to the sale
 * and clerk-sale tables whose foreign keys point at that token.
 */
using System;
using System.Collections.Generic;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace ManagerAPP.Model.ObvivoDataManager.DataBaseEntities
{
    /// <summary>
    /// Publically available database entity to store a store
    /// </summary>
    [Table("stores")]
    public class Site
    {
        #region Attributes
        /// <summary>
        /// The token is the key that every siteid and storeid foreign key references, so changing
        /// it orphans those rows.
        /// </summary>
        [PrimaryKey]
        [Unique]
        [NotNull]
        [Column("storetoken")]
        public string sitetoken { get; set; }

        [NotNull]
        [Column("storename")]
        public string site { get; set; }

        [MaxLength(50)]
        [Column("town")]
        public string town { get; set; }

        [Column("plz")]
        public string plz { get; set; }

        [MaxLength(50)]
        [Column("street")]
        public string street { get; set; }

        [Column("streetno")]
        public string streetno { get; set; }

        [Column("marker")]
        public long marker { get; set; }

        /// <summary>
        /// Column names differ from property names here: licence maps to contract, as storename
        /// maps to site.
        /// </summary>
        [Column("licence")]
        public int contract { get; set; }

        [Column("expires")]
        public DateTime expires { get; set; }

        /// <summary>
        /// CascadeDelete makes a recursive delete through the extensions remove the site's sales,
        /// sumsales, dayclerksale and clerksale rows. The cache tables are not linked and stay.
        /// </summary>
        [OneToMany(CascadeOperations = CascadeOperation.CascadeDelete)]
        public List<Sale> sales { get; set; }

        [OneToMany(CascadeOperations = CascadeOperation.CascadeDelete)]
        public List<SumSale> sumSales { get; set; }

        [OneToMany(CascadeOperations = CascadeOperation.CascadeDelete)]
        public List<DbDayClerkSale> dayClerkSales { get; set; }

        [OneToMany(CascadeOperations=CascadeOperation.CascadeDelete)]
        public List<DbClerkSale> clerkSales { get; set; }

        #endregion
        #region Methods
        #endregion
    }
}
