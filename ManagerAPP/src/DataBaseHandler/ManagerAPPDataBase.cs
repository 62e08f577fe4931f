/*
 * Wraps one SQLite connection that serves as the app's local store and cache for stores, sales,
 * clerk, plu, top/flop, favourite and open-sale data. The constructor resolves the platform
 * ISQLite service through the Xamarin.Forms DependencyService and keeps its connection. It then
 * runs CreateDatabase, which creates the tables, runs version-dependent cleanup and records the
 * current schema version in the app settings. Every method that touches the connection first takes
 * the static locker, so calls from all instances and threads run one at a time. Each InsertAll
 * overload deletes the rows for the same site, key and time window before inserting the new batch
 * (some only when their optional keys are given), so reloading a period replaces it rather than
 * duplicating it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManagerAPP.Model;
using Xamarin.Forms;
using SQLite;
using ManagerAPP.Model.ObvivoDataManager;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;
using SQLiteNetExtensions.Extensions;

namespace ManagerAPP.DataBaseHandler
{
    /// <summary>
    /// Keeps a single connection for its lifetime and funnels all table access through the
    /// lock-guarded methods below.
    /// </summary>
    public class ManagerAPPDataBase
    {
        /// <summary>
        /// Obtained once in the constructor and reused by every method; it is never reopened here.
        /// </summary>
        SQLiteConnection _connectionToDB;
        /// <summary>
        /// Platform service that supplies both the connection and the on-disk size reported by
        /// Size.
        /// </summary>
        ISQLite _sqlite;

        /// <summary>
        /// Schema version this code expects. CreateDatabase compares it with the version stored in
        /// AppSettings and writes it back after any upgrade step.
        /// </summary>
        static int dbVersion = 6;
        /// <summary>
        /// Because it is static, every instance of this class shares the one lock, so all queries
        /// and writes below are serialized, not only table creation.
        /// </summary>
        static object locker = new object(); // prevents a table from being created multiple times (in multiple threads)

        /// <summary>
        /// Creating an instance always runs table creation and the version check, so the first
        /// construction after an app update also performs the upgrade.
        /// </summary>
        public ManagerAPPDataBase()
        {
            // DependencyService returns the ISQLite implementation registered by the platform
            // project.
            _sqlite = DependencyService.Get<ISQLite>();
            _connectionToDB = _sqlite.GetConnection();

            CreateDatabase();
        }

        /// <summary>
        /// Reads the size from the platform service without taking the lock.
        /// </summary>
        public ulong Size
        {
            get { return _sqlite.GetDatabaseSize(); }
        }

        /// <summary>
        /// With drop false it only ensures the tables exist. With drop true (used by ResetDatabase)
        /// it drops the tables first and then recreates them empty.
        /// </summary>
        void CreateDatabase(bool drop = false)
        {
            // The whole drop, create and version step runs under the lock, so no query can see a
            // half-built schema.
            lock (locker)
            {
                // Only ResetDatabase passes true; the constructor path keeps existing data.
                if (drop)
                {
                    _connectionToDB.DropTable<DbOpenSaleDetail>();
                    _connectionToDB.DropTable<DbOpenSale>();

                   

                    _connectionToDB.DropTable<DbPluSaleRecord>();
                    _connectionToDB.DropTable<DbPluSaleRecord>();
                    _connectionToDB.DropTable<DbDayPluSaleRecord>();
                    _connectionToDB.DropTable<DbCompanyPluSaleRecord>();
                    _connectionToDB.DropTable<DbTopFlopPluSale>();
                    _connectionToDB.DropTable<DbFavoritePluSale>();

                    _connectionToDB.DropTable<DbClerkSaleRecord>();
                    _connectionToDB.DropTable<DbDayClerkSaleRecord>();

                    _connectionToDB.DropTable<DbSaleRecord>();
                    _connectionToDB.DropTable<DbDaySaleRecord>();

                    _connectionToDB.DropTable<DbDayClerkSale>();
                    _connectionToDB.DropTable<DbClerkSale>();

                    _connectionToDB.DropTable<SumSale>();
                    _connectionToDB.DropTable<Sale>();

                    _connectionToDB.DropTable<Site>();
                }

                // sqlite-net's CreateTable creates a table only when it does not exist yet, so
                // running this block on every start leaves stored rows in place.
                _connectionToDB.CreateTable<DbOpenSale>();
                _connectionToDB.CreateTable<DbOpenSaleDetail>();

                _connectionToDB.CreateTable<DbPluSaleRecord>();
                _connectionToDB.CreateTable<DbDayPluSaleRecord>();
                _connectionToDB.CreateTable<DbCompanyPluSaleRecord>();
                _connectionToDB.CreateTable<DbTopFlopPluSale>();
                _connectionToDB.CreateTable<DbFavoritePluSale>();

                _connectionToDB.CreateTable<DbClerkSaleRecord>();
                _connectionToDB.CreateTable<DbDayClerkSaleRecord>();

                _connectionToDB.CreateTable<DbSaleRecord>();
                _connectionToDB.CreateTable<DbDaySaleRecord>();

                _connectionToDB.CreateTable<DbClerkSale>();
                _connectionToDB.CreateTable<DbDayClerkSale>();

                _connectionToDB.CreateTable<Site>();
                _connectionToDB.CreateTable<Sale>();
                _connectionToDB.CreateTable<SumSale>();

                // Stored version and dbVersion are compared. For example, a stored 5 triggers
                // UpdateDatabase(5, 6); a stored 6 skips the upgrade.
                if (((App)App.Current).AppSettings.DatabaseVersion != dbVersion)
                {
                    // Database update!
                    UpdateDatabase(((App)App.Current).AppSettings.DatabaseVersion, dbVersion);
                }
                ((App)App.Current).AppSettings.DatabaseVersion = dbVersion;
            }

        }

        /// <summary>
        /// Only the old version decides what happens: version 1 rebuilds the cache tables, and
        /// version 5 empties the opensale and opendetail tables. Any other old version, such as 3,
        /// gets no cleanup, and CreateDatabase then simply records the new version.
        /// </summary>
        void UpdateDatabase(int oldVersion, int newVersion)
        {
            if (oldVersion == 1)
            {
                // ResetCache takes the same static lock again; C# locks are re-entrant on the same
                // thread, so this nested call does not block.
                ResetCache();
            }
            if (oldVersion == 5)
            {
                // Clears the rows of both open-sale tables but keeps the tables themselves.
                _connectionToDB.Execute("delete from opensale");
                _connectionToDB.Execute("delete from opendetail");
            }
        }

        /// <summary>
        /// Clears the loaded-data flag and the day-break setting before dropping every table, so
        /// the app sees an empty database and no loaded data. The stored version already equals
        /// dbVersion, so no upgrade step runs.
        /// </summary>
        public void ResetDatabase()
        {
            ((App)App.Current).AppSettings.DataLoaded = false;
            ((App)App.Current).AppSettings.GastroDayBreak = 0;
            CreateDatabase(true);
        }

        /// <summary>
        /// Rebuilds only the cached sale, clerk and plu record tables. Stores, sales, sum sales,
        /// top/flop, favourites, open sales and the clerk sale tables keep their rows.
        /// </summary>
        public void ResetCache()
        {
            lock (locker)
            {
                _connectionToDB.DropTable<DbPluSaleRecord>();
                _connectionToDB.DropTable<DbDayPluSaleRecord>();
                _connectionToDB.DropTable<DbCompanyPluSaleRecord>();

                _connectionToDB.DropTable<DbClerkSaleRecord>();
                _connectionToDB.DropTable<DbDayClerkSaleRecord>();

                _connectionToDB.DropTable<DbSaleRecord>();
                _connectionToDB.DropTable<DbDaySaleRecord>();

                _connectionToDB.CreateTable<DbPluSaleRecord>();
                _connectionToDB.CreateTable<DbDayPluSaleRecord>();
                _connectionToDB.CreateTable<DbCompanyPluSaleRecord>();

                _connectionToDB.CreateTable<DbClerkSaleRecord>();
                _connectionToDB.CreateTable<DbDayClerkSaleRecord>();

                _connectionToDB.CreateTable<DbSaleRecord>();
                _connectionToDB.CreateTable<DbDaySaleRecord>();
            }
        }

        /// <summary>
        /// Runs caller-supplied SQL with ? placeholders filled from args and returns the number of
        /// affected rows.
        /// </summary>
        public int ExecuteUpdate(string query, params object[] args)
        {
            lock (locker)
            {
                return _connectionToDB.Execute(query, args);
            }
        }

        // Site contains the stores. Site is a confusing name because it is used in the api 
        #region Site
        public void AddStore(Site newStore)
        {
            lock (locker)
            {
                // InsertOrReplace overwrites any existing row with the same primary key, so adding
                // a store that is already stored updates it.
                _connectionToDB.InsertOrReplace(newStore);
            }
        }

        /// <summary>
        /// Update returns the number of rows changed, so false means no stored row had this store's
        /// key.
        /// </summary>
        public bool UpdateStore(Site store)
        {
            lock (locker)
            {
                return _connectionToDB.Update(store) > 0;
            }
        }

        /// <summary>
        /// Removes every store whose marker differs from the given one. For example, if a refresh
        /// stamped current stores with marker 7, rows still carrying marker 5 are deleted.
        /// </summary>
        public void DeleteStoresWithoutMarker(long marker)
        {
            lock (locker)
            {
                // Loads the stale rows first and deletes them one at a time inside the same lock.
                var stores = _connectionToDB.Query<Site>("select * from stores where marker != ?", marker);

                foreach (var store in stores)
                {
                    _connectionToDB.Delete(store, true);
                }
            }
        }

        /// <summary>
        /// Runs caller-supplied SQL against the stores and returns the matching rows as Site
        /// objects.
        /// </summary>
        public List<Site> GetStores(string query, params object[] args)
        {
            lock (locker)
            {
                return _connectionToDB.Query<Site>(query, args);
            }
        }

        public IEnumerable<Site> GetStores()
        {
            lock (locker)
            {
                // ToList runs the query while the lock is held, so the caller gets a finished list
                // rather than a deferred query on the shared connection.
                return _connectionToDB.Table<Site>().Select(i => i).ToList();
            }
        }

        public Site GetStoreByID(string ID)
        {
            lock (locker)
            {
                // Looks the store up by primary key; sqlite-net's Find returns null when nothing
                // matches.
                return _connectionToDB.Find<Site>(ID);
            }
        }
        #endregion

        #region Sales
        /// <summary>
        /// A saleID of 0 is treated as a sale not yet stored and inserted; any other id updates the
        /// row with that key.
        /// </summary>
        public void InsertOrUpdateSale(Sale sale)
        {
            lock (locker)
            {
                if (sale.saleID == 0)
                {
                    _connectionToDB.Insert(sale);
                }
                else
                {
                    _connectionToDB.Update(sale);
                }
            }
        }

        /// <summary>
        /// Counts the sales that share the item's date, time and store, so 0 means no such sale
        /// exists yet. The time is passed as its ToString form.
        /// </summary>
        public int DateSalesExist(Sale item)
        {
            lock (locker)
            {
                return _connectionToDB.Query<Sale>("SELECT * from sales where date=? AND  time=? AND  storeId=? ; ", item.salesDate, item.salesTime.ToString(), item.storeId).Count();
            }
        }


        public IEnumerable<Sale> GetSales()
        {
            lock (locker)
            {
                return _connectionToDB.Table<Sale>().Select(i=>i).ToList();
            }
        }

        public IEnumerable<Sale> GetSalesPerStore(string storeID)
        {
            lock (locker)
            {
                // sqlite-net's Query returns a filled list, so the rows are complete before the
                // lock is released.
                return _connectionToDB.Query<Sale>("SELECT * from sales where storeId=? ; ", storeID);
            }
        }

        public IEnumerable<Sale> GetSalesPerDate(string date)
        {
            lock (locker)
            {
                return _connectionToDB.Query<Sale>("SELECT * from sales where date=? ; ", date);
            }
        }

        public IEnumerable<Sale> GetSalesStorePerDate(string storeID, string date)
        {
            lock (locker)
            {
                return _connectionToDB.Query<Sale>("SELECT * from sales where date=? AND storeId=?  ; ", date, storeID);
            }
        }

        /// <summary>
        /// Caller-supplied SQL with ? placeholders, mapped to Sale rows.
        /// </summary>
        public IEnumerable<Sale> GetSalesPerQuery(string query, params object[] args)
        {
            lock (locker)
            {
                return _connectionToDB.Query<Sale>(query, args);
            }
        }
        #endregion

        #region SumSales
        public IEnumerable<SumSale> GetSumSalesPerDate(string date)
        {
            lock (locker)
            {
                return _connectionToDB.Query<SumSale>("SELECT * from sumsales where date=?", date);
            }
        }

        /// <summary>
        /// Returns the first sum row for the store and date, or null when there is none.
        /// </summary>
        public SumSale GetSumSalePerStoreAndDate(string storeID, string date)
        {
            lock (locker)
            {
                return _connectionToDB.Query<SumSale>("SELECT * from sumsales where date=? AND storeId=?", date, storeID).FirstOrDefault();
            }
        }

        /// <summary>
        /// Same rule as InsertOrUpdateSale: saleID 0 inserts, anything else updates by key.
        /// </summary>
        public void InsertOrUpdateSumSales(SumSale sumsale)
        {
            lock (locker)
            {
                if (sumsale.saleID == 0)
                {
                    _connectionToDB.Insert(sumsale);
                }
                else
                {
                    _connectionToDB.Update(sumsale);
                }
            }
        }
        #endregion

        #region Sale
        /// <summary>
        /// An id of 0 inserts a new cache row; any other id updates the existing one.
        /// </summary>
        public void InsertOrUpdate(DbSaleRecord record)
        {
            lock (locker)
            {
                if (record.id == 0)
                {
                    _connectionToDB.Insert(record);
                }
                else
                {
                    _connectionToDB.Update(record);
                }
            }
        }

        /// <summary>
        /// When no end date is given, start and end are the same, so the lookup finds a single-day
        /// record. Both strings go through Localize.parseApiDate so they are compared as the stored
        /// date values.
        /// </summary>
        public DbSaleRecord GetSaleRecord(string siteid, string startdate, string enddate = null)
        {
            if (enddate == null) enddate = startdate;

            lock (locker)
            {
                return _connectionToDB.Query<DbSaleRecord>("SELECT * from salecache where startdate=? and enddate=? and siteid=?", Localize.parseApiDate(startdate), Localize.parseApiDate(enddate), siteid).FirstOrDefault();
            }
        }

        /// <summary>
        /// Deletes the old rows only when both siteid and date are given. The window runs from date
        /// to 23 hours later, and a row goes only if its startdate and enddate both lie inside it.
        /// Without both keys the records are just added.
        /// </summary>
        public void InsertAll(IEnumerable<DbDaySaleRecord> records, string siteid = null, DateTime? date = null)
        {
            lock (locker)
            {
                if (siteid != null && date != null)
                {
                    _connectionToDB.Execute("delete from daysalecache where siteid=? and startdate>=? and enddate<=?", siteid, date.Value, date.Value.AddHours(23));
                }
                _connectionToDB.InsertAll(records, true);
            }
        }

        public IEnumerable<DbDaySaleRecord> GetDaySaleRecords(string siteid, string date)
        {
            // Parsed outside the lock since it does not touch the connection.
            DateTime d = Localize.parseApiDate(date);
            lock (locker)
            {
                // Matches rows whose startdate lies from d up to d plus 23 hours, inclusive. For d
                // at 00:00 that covers 00:00 to 23:00.
                return _connectionToDB.Query<DbDaySaleRecord>("SELECT * from daysalecache where startdate>=? and startdate<=? and siteid=?", d, d.AddHours(23), siteid);
            }
        }
        #endregion

        #region ClerkSale
        public DbClerkSale GetClerkSale(string siteid, string clerkid, DateTime date)
        {
            lock (locker)
            {
                // Matches on the exact date value, so the caller must pass the same date value
                // that was stored.
                return _connectionToDB.Query<DbClerkSale>("SELECT * from clerksale where siteid=? and clerkid=? and date=?", siteid, clerkid, date).FirstOrDefault();
            }
        }

        public IEnumerable<DbClerkSale> GetClerksSale(string siteid, DateTime date)
        {
            lock (locker)
            {
                return _connectionToDB.Query<DbClerkSale>("SELECT * from clerksale where siteid=? and date=?", siteid, date);
            }
        }

        /// <summary>
        /// Zero id inserts; a nonzero id updates the stored clerk sale.
        /// </summary>
        public void InsertOrUpdate(DbClerkSale sale)
        {
            lock (locker)
            {
                if (sale.id == 0)
                {
                    _connectionToDB.Insert(sale);
                }
                else
                {
                    _connectionToDB.Update(sale);
                }
            }
        }

        /// <summary>
        /// Collects the distinct clerk ids for a site and period. It tries the clerksalecache table
        /// first and uses the clerksale table only when the cache has no rows. When neither has
        /// rows, it returns an empty array. The "__site__" id is removed from both results.
        /// </summary>
        public IEnumerable<string> GetClerks(string siteid, DateTime startDate, DateTime endDate)
        {
            lock (locker)
            {
                var result = _connectionToDB.Query<ClerkSaleRecord>("select distinct clerkid from clerksalecache where startdate>=? and enddate<=? and siteid=?", startDate, endDate, siteid);
                // Except also removes duplicates. It is evaluated lazily, but over the already
                // loaded list, so it does not use the connection after the lock is released.
                if (result.Count > 0) return result.Select(r => r.clerkid).Except(new[] { "__site__" });

                result = null;

                // The fallback filters on the single date column in place of the startdate and
                // enddate range.
                var result2 = _connectionToDB.Query<DbClerkSale>("select distinct clerkid from clerksale where date>=? and date<=? and siteid=?", startDate, endDate, siteid);
                if (result2.Count > 0) return result2.Select(r => r.clerkId).Except(new[] { "__site__" });

                return new string[0];
            }
        }

        public IEnumerable<DbDayClerkSale> GetDayClerkSales(string siteid, string clerkid, DateTime date)
        {
            lock (locker)
            {
                // Covers date up to 23 hours later, inclusive, sorted by date so the day's rows
                // come back in time order.
                return _connectionToDB.Query<DbDayClerkSale>("SELECT * from dayclerksale where siteid=? and clerkid=? and date>=? and date<=? order by date", siteid, clerkid, date, date.AddHours(23));
            }
        }

        /// <summary>
        /// Zero id inserts; a nonzero id updates the row with that id.
        /// </summary>
        public void InsertOrUpdate(DbDayClerkSale sale)
        {
            lock (locker)
            {
                if (sale.id == 0)
                {
                    _connectionToDB.Insert(sale);
                }
                else
                {
                    _connectionToDB.Update(sale);
                }
            }
        }

        #endregion

        #region ClerkSaleRecord
        public IEnumerable<DbClerkSaleRecord> GetClerksSaleRecord(string siteid, DateTime date)
        {
            lock (locker)
            {
                // Both startdate and enddate must equal the given date, so only single-day cache
                // records match, not ranges that contain that day.
                return _connectionToDB.Query<DbClerkSaleRecord>("select * from clerksalecache where siteid=? and startdate=? and enddate=?", siteid, date, date);
            }
        }

        public DbClerkSaleRecord GetClerkSaleRecord(string siteid, string clerkid, DateTime date)
        {
            lock (locker)
            {
                // Same single-day match as above, narrowed to one clerk; null when none is cached.
                return _connectionToDB.Query<DbClerkSaleRecord>("select * from clerksalecache where siteid=? and clerkid=? and startdate=? and enddate=?", siteid, clerkid, date, date).FirstOrDefault();
            }
        }

        /// <summary>
        /// As with the day sale records, the old rows go only when both siteid and date are given.
        /// A row is deleted only if its whole start to end span lies within date and date plus 23
        /// hours.
        /// </summary>
        public void InsertAll(IEnumerable<DbClerkSaleRecord> records, string siteid = null, DateTime? date = null)
        {
            lock (locker)
            {
                if (siteid != null && date != null)
                {
                    _connectionToDB.Execute("delete from clerksalecache where siteid=? and startdate>=? and enddate<=?", siteid, date.Value, date.Value.AddHours(23));
                }
                _connectionToDB.InsertAll(records, true);
            }
        }

        public IEnumerable<DbDayClerkSaleRecord> GetDayClerkSaleRecords(string siteid, string clerkid, DateTime date)
        {
            lock (locker)
            {
                // Returns a clerk's cached rows whose start and end both fall within the 23-hour
                // window after date.
                return _connectionToDB.Query<DbDayClerkSaleRecord>("select * from dayclerksalecache where siteid=? and clerkid=? and startdate>=? and enddate<=?", siteid, clerkid, date, date.AddHours(23));
            }
        }

        /// <summary>
        /// With clerkid null, every clerk's rows for the site in the window are deleted. Returns
        /// the number of rows removed.
        /// </summary>
        public int DeleteAllDayClerkSaleRecords(string siteid, DateTime date, string clerkid = null)
        {
            lock (locker)
            {
                if (clerkid == null)
                {
                    return _connectionToDB.Execute("delete from dayclerksalecache where siteid=? and startdate>=? and enddate<=?", siteid, date, date.AddHours(23));
                }
                else
                {
                    return _connectionToDB.Execute("delete from dayclerksalecache where siteid=? and clerkid=? and startdate>=? and enddate<=?", siteid, clerkid, date, date.AddHours(23));
                }
            }
        }

        /// <summary>
        /// The old rows for the clerk are replaced only when site, clerk and date are all given; if
        /// any of them is null the records are appended.
        /// </summary>
        public void InsertAll(IEnumerable<DbDayClerkSaleRecord> records, string siteid = null, string clerkid = null, DateTime? date = null)
        {
            lock (locker)
            {
                if (siteid != null && clerkid != null && date != null)
                {
                    _connectionToDB.Execute("delete from dayclerksalecache where siteid=? and clerkid=? and startdate>=? and enddate<=?", siteid, clerkid, date.Value, date.Value.AddHours(23));
                }
                _connectionToDB.InsertAll(records, true);
            }
        }
        #endregion

        #region TopFlop
        public IEnumerable<DbTopFlopPluSale> GetTopFlopPluSales(DateTime date)
        {
            lock (locker)
            {
                // date.Date moves the value to 00:00, and the range stops just before the next
                // 00:00. A value at 15:30 therefore selects that whole calendar day.
                return _connectionToDB.Query<DbTopFlopPluSale>("select * from topflopplusale where date>=? and date<?", date.Date, date.Date.AddDays(1));
            }
        }

        public IEnumerable<DbFavoritePluSale> GetFavoritePluSales(DateTime date)
        {
            lock (locker)
            {
                // Same whole-day range, leaving out rows whose pluno is 0.
                return _connectionToDB.Query<DbFavoritePluSale>("select * from favoriteproducts where date>=? and date<? and pluno!=0", date.Date, date.Date.AddDays(1));
            }
        }

        public int DeleteTopFlopPluSales(DateTime date)
        {
            lock (locker)
            {
                // Returns the count of removed rows for the whole calendar day of date.
                return _connectionToDB.Execute("delete from topflopplusale where date>=? and date<?", date.Date, date.Date.AddDays(1));
            }
        }

        public int DeleteFavoritePluSales(DateTime date)
        {
            lock (locker)
            {
                return _connectionToDB.Execute("delete from favoriteproducts where date>=? and date<?", date.Date, date.Date.AddDays(1));
            }
        }

        public void InsertAll(IEnumerable<DbTopFlopPluSale> records, DateTime date)
        {
            lock (locker)
            {
                // The delete method takes the same lock again; re-entry on the same thread is
                // allowed, so the delete and insert run as one locked step.
                DeleteTopFlopPluSales(date);
                _connectionToDB.InsertAll(records, true);
            }
        }

        public void InsertAll(IEnumerable<DbFavoritePluSale> records, DateTime date)
        {
            lock (locker)
            {
                // Clears that day's favourites first, so the batch replaces them instead of adding
                // to them.
                DeleteFavoritePluSales(date);
                _connectionToDB.InsertAll(records, true);
            }
        }

        /// <summary>
        /// InsertOrReplace overwrites a stored favourite with the same primary key. The date
        /// argument is not used in the body.
        /// </summary>
        public void InsertFavoriteProduct(DbFavoritePluSale product, DateTime date)
        {
            lock (locker)
            {
                _connectionToDB.InsertOrReplace(product);
            }
        }

        public void DeleteFavoriteProduct(DbFavoritePluSale product, DateTime date)
        {
            lock (locker)
            {
                // Deletes by the product's primary key; the date argument is not used here either.
                _connectionToDB.Delete(product);
            }
        }
        #endregion

        #region PluSale
        /// <summary>
        /// Returns the name stored for a plu number on a site, or null when the cache has no row
        /// for it.
        /// </summary>
        public string GetPluName(string siteid, string pluno)
        {
            lock (locker)
            {
                var result = _connectionToDB.Query<DbPluSaleRecord>("select distinct pluname from plusalecache where siteid=? and pluno=? limit 1", siteid, pluno);
                if (result == null || result.Count == 0) { return null; }
                return result.First().pluname;
            }
        }

        public IEnumerable<DbPluSaleRecord> GetPluSalesRecords(string siteid, DateTime date)
        {
            lock (locker)
            {
                // Compares with date.Date, so only rows stored at exactly 00:00 of that day match.
                return _connectionToDB.Query<DbPluSaleRecord>("select * from plusalecache where siteid=? and date=?", siteid, date.Date);
            }
        }

        public void InsertAll(IEnumerable<DbPluSaleRecord> records, string siteid, DateTime date)
        {
            lock (locker)
            {
                // Removes the site's rows for the whole calendar day before inserting, so a reload
                // of the same day does not duplicate entries.
                _connectionToDB.Execute("delete from plusalecache where date>=? and date<? and siteid=?", date.Date, date.Date.AddDays(1), siteid);
                _connectionToDB.InsertAll(records, true);
            }
        }

        /// <summary>
        /// Returns distinct number and name pairs for the site in the range, skipping pluno '0'. A
        /// number stored under two names yields two pairs.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> GetPlus(string siteid, DateTime startDate, DateTime endDate)
        {
            lock (locker)
            {
                var result = _connectionToDB.Query<DbPluSaleRecord>("select distinct pluno, pluname from plusalecache where date>=? and date<=? and siteid=? and pluno<>'0'", startDate, endDate, siteid);
                // Sized to the row count, since the result has exactly one pair per row.
                var retVal = new List<KeyValuePair<string, string>>(result.Count);
                foreach (var r in result)
                    retVal.Add(new KeyValuePair<string, string>(r.pluno, r.pluname));
                return retVal;
            }
        }

        /// <summary>
        /// Lists distinct plu numbers and names across all sites and dates, skipping pluno '0', as
        /// new PluRecord objects.
        /// </summary>
        public IEnumerable<PluRecord> GetPlus()
        {
            lock (locker)
            {
                var result = _connectionToDB.Query<PluRecord>("select distinct pluno, pluname from plusalecache where pluno<>'0'");
                var retVal = new List<PluRecord>(result.Count);
                foreach (var r in result)
                    retVal.Add(new PluRecord(r.pluno, r.pluname));
                return retVal;
            }
        }
        #endregion

        #region DayPluSale
        public IEnumerable<DbDayPluSaleRecord> GetDayPluSalesRecords(string siteid, string pluno, DateTime date)
        {
            lock (locker)
            {
                // Half-open whole-day range for one site and plu, ordered by date.
                return _connectionToDB.Query<DbDayPluSaleRecord>("select * from dayplusalecache where siteid=? and date>=? and date<? and pluno=? order by date", siteid, date.Date, date.Date.AddDays(1), pluno);
            }
        }

        public void InsertAll(IEnumerable<DbDayPluSaleRecord> records, string siteid, string pluno, DateTime date)
        {
            lock (locker)
            {
                // Clears that site's day rows for the given plu and calendar day before the batch
                // is inserted.
                _connectionToDB.Execute("delete from dayplusalecache where date>=? and date<? and pluno=? and siteid=?", date.Date, date.Date.AddDays(1), pluno, siteid);
                _connectionToDB.InsertAll(records, true);
            }
        }
        #endregion

        #region CompanyPluSale
        public IEnumerable<DbCompanyPluSaleRecord> GetCompanyPluSaleRecords(string pluno, DateTime date)
        {
            lock (locker)
            {
                // Not limited to one site; matches the plu on exactly date.Date.
                return _connectionToDB.Query<DbCompanyPluSaleRecord>("select * from companyplusalecache where pluno=? and date=?", pluno, date.Date);
            }
        }

        public void InsertAll(IEnumerable<DbCompanyPluSaleRecord> records, string pluno, DateTime date)
        {
            lock (locker)
            {
                // Replaces the whole day for one plu across all sites.
                _connectionToDB.Execute("delete from companyplusalecache where date>=? and date<? and pluno=?", date.Date, date.Date.AddDays(1), pluno);
                _connectionToDB.InsertAll(records, true);
            }
        }
        #endregion

        #region OpenSale
        public IEnumerable<DbOpenSale> GetOpenSales()
        {
            lock (locker)
            {
                return _connectionToDB.Query<DbOpenSale>("SELECT * from opensale");
            }
        }
            
        public DbOpenSale GetOpenSale(string siteid)
        {
            lock (locker)
            {
                // Returns the first open-sale row for the site, or null when none is stored.
                return _connectionToDB.Query<DbOpenSale>("SELECT * from opensale where siteid=?",siteid).FirstOrDefault();
            }
        }

        public void InsertAll(IEnumerable<DbOpenSale> records)
        {
            lock (locker)
            {
                // Empties the whole table first, so the batch becomes the complete set of open
                // sales.
                _connectionToDB.Execute("delete from opensale");
                _connectionToDB.InsertAll(records, true);
            }
        }
        #endregion

        #region OpenSaleDetail
        public IEnumerable<DbOpenSaleDetail> GetOpenSaleDetails(string siteid)
        {
            lock (locker)
            {
                // Returns only the detail rows for the given site.
                return _connectionToDB.Query<DbOpenSaleDetail>("SELECT * from opendetail WHERE siteid=?",siteid);
            }
        }

        public void InsertAll(IEnumerable<DbOpenSaleDetail> records)
        {
            lock (locker)
            {
                // As with the open sales, every detail row is removed before the new set is
                // inserted.
                _connectionToDB.Execute("delete from opendetail");
                _connectionToDB.InsertAll(records, true);
            }
        }
        #endregion
    }
}
