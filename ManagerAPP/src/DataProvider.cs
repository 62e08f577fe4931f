/*
 * Supplies sales, clerk and PLU figures to the app by checking a local database cache first and
 * calling the remote API through ApiService only when the cache has nothing usable. Most Query
 * methods follow the same path: work out the business ("gastro") date, use a summary row whose
 * lastSync shows whether that day's synced data is complete, then try cached result records, and
 * finally send a request and pass the returned DTOs to an Update...Cache helper that writes rows
 * and fills the result. Empty responses are stored as a single placeholder row (a negative cache),
 * and later reads turn that row back into an empty list. Several helpers insert new rows only for
 * days other than the current gastro day. The site id "__company__" stands for the figures of all
 * sites together, and MapToStatus turns HTTP codes into DataResult.Status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Fusillade;
using Acr.UserDialogs;

using ManagerAPP.DataBaseHandler;
using ManagerAPP.Model;
using ManagerAPP.Model.ObvivoDTO.Sales;
using ManagerAPP.Model.ObvivoDTO.Sites;
using ManagerAPP.Model.ObvivoDataManager;
using ManagerAPP.Model.ObvivoDataManager.DataBaseEntities;

namespace ManagerAPP
{
	/// <summary>
	/// One database handle and one ApiService are shared with the BackgroundTask created in the
	/// constructor, so background syncing and on-demand queries read and write the same cache.
	/// </summary>
	public class DataProvider
	{
		public static readonly int CORRECT_TODAY = 0;

		/// <summary>
		/// Read on every access through Application.Current cast to App; if the running application
		/// is not an App, the cast gives null and any settings access throws
		/// NullReferenceException.
		/// </summary>
		private AppSettings Settings { get { return (Application.Current as App).AppSettings; } }
		private readonly ApiService _apiService;
		private readonly BackgroundTask _backgroundTask;
		private readonly ManagerAPPDataBase _db;

		public BackgroundTask BackgroundTask { get { return _backgroundTask; }}

		public DataProvider(ManagerAPPDataBase db, ApiService apiService = null)
		{
			// When no service is injected, a new one is built, and that same instance is passed to
			// BackgroundTask.
			_apiService = apiService != null ? apiService : new ApiService(true);
			_backgroundTask = new BackgroundTask(_apiService, db);
			_db = db;
		}

		//Sites

		public async Task<IEnumerable<Model.ObvivoDataManager.DataBaseEntities.Site>> GetAllSites()
		{
			// Task.Run moves the synchronous database read off the calling thread; with
			// ConfigureAwait(false) the caller may resume on a pool thread, so any UI update must
			// be marshalled back.
			return await Task.Run(() => _db.GetStores()).ConfigureAwait(false);
		}

		public async Task<IEnumerable<Model.ObvivoDataManager.DataBaseEntities.Site>> GetLicencedSites()
		{
			// Keeps stores whose contract value is 2 or higher. Where is deferred, so the filter
			// runs when the caller enumerates the result, not inside Task.Run.
			return await Task.Run(() => _db.GetStores().Where(store => store.contract >= 2)).ConfigureAwait(false);
		}

		//SumSales

		public async Task<IEnumerable<SumSale>> GetAllSumSales(string date)
		{
			// date is an API-formatted date string, the same form Localize.formatApiDate produces
			// elsewhere in this class.
			return await Task.Run(() => _db.GetSumSalesPerDate(date)).ConfigureAwait(false);
		}

		public Model.ObvivoDataManager.DataBaseEntities.Site GetCompanyStore()
		{
			// The company store is resolved by the background task, not read directly from the
			// database here.
			return _backgroundTask.GetCompanyStore();
		}
		public Model.ObvivoDataManager.DataBaseEntities.Site GetSite(string siteid)
		{
			return _db.GetStoreByID(siteid);
		}

		public SumSale GetSumSale(string site, string date)
		{
			// A null site short-circuits to null without a database call; GetLastReading and the
			// Query methods treat null as "no summary yet".
			if (site == null)
			{
				return null;
			}

			return _db.GetSumSalePerStoreAndDate(site, date);
		}

		public string GetLastReading()
		{
			var company = GetCompanyStore();
			// Looks up the company store's summary for Settings.GastroToday; when either the
			// company store or its summary is missing, the text falls back to "no data".
			var sumSale = company != null ? GetSumSale(company.sitetoken, Localize.formatApiDate(Settings.GastroToday)) : null;
			// HH gives a 24-hour clock time of the last sync.
			return sumSale != null ? "last sync " + sumSale.lastSync.ToString("HH:mm:ss") : "no data";
		}

		// OpenSales

		public OpenSaleRecord GetOpenSale(string site)
		{
			// Null site returns null instead of querying the database.
			if (site == null)
			{
				return null;
			}

			return _db.GetOpenSale(site);
		}
		public IEnumerable<OpenSaleRecord> GetOpenSales()
		{
			return _db.GetOpenSales();
		}

		public IEnumerable<OpenSaleDetailRecord> GetOpenSaleDetails(string site)
		{
			return _db.GetOpenSaleDetails(site);
		}

		// Sales

		public async Task<IEnumerable<Sale>> GetSalesPerDay(string siteid, string date)
		{
			// Null siteid gives a null result, not an empty sequence.
			if (siteid == null)
			{
				return null;
			}
			IEnumerable<Sale> ret = null;
			// For the company, figures are summed over all sites per time slot in SQL, giving one
			// row per distinct time on that date.
			if(siteid == "__company__")
			{
				ret = await Task.Run(() => {
					try{
						// The ? placeholder is bound to date. Any exception from the query is
						// caught, and the task then returns null.
						return _db.GetSalesPerQuery("select saleid, sum(sales) as 'sales', sum(operatorcount) as 'operatorcount', sum(invoicescount) as 'invoicescount', date, time from sales where date=? group by time", date); 
					}
					catch(Exception){}
					return null;
				}).ConfigureAwait(false);
			}
			else{
				// For a single site, the per-store query returns its rows for the date unchanged.
				ret = await Task.Run(() => _db.GetSalesStorePerDate(siteid, date)).ConfigureAwait(false);
			}
			return ret;
		}

		/// <summary>
		/// Current local time moved back by GastroDayBreak hours, so sales after midnight still
		/// count toward the previous business day. Example: with a break of 4, at 02:30 GastroNow
		/// is 22:30 of the previous date.
		/// </summary>
		private DateTime GastroNow {
			get {
				return DateTime.Now.AddHours(-Settings.GastroDayBreak);
			}
		}

		/// <summary>
		/// Returns one total SaleRecord for a site or "__company__" over a date range, defaulting
		/// to the current gastro day. It tries the summary row, then the cached range record, then
		/// the API.
		/// </summary>
		public async Task<SaleResult> QuerySales(string siteid, string startdate = null, string enddate = null, CancellationToken? cancellationToken = null) {
			if (startdate == null) {
				startdate = Localize.formatApiDate(GastroNow);
			}
			if (enddate == null) {
				// Without an end date the range is the single start day, so the summary shortcut
				// below applies.
				enddate = startdate;
			}
			var result = new SaleResult ();
			result.status = DataResult.Status.Ok;
			result.siteid = siteid;
			result.startDate = startdate;
			result.endDate = enddate;
			result.sale = null;

			// Summary rows hold one day, so they are used only when start and end match.
			if (startdate == enddate) {
				var sumsale = GetSumSale (siteid, startdate);
				if (sumsale != null) {
					// A summary is trusted if it is for the current gastro day, or if its lastSync
					// lies after 23:00 of that day. Example: for an earlier day D, a sync at 22:00
					// on D fails this test and falls through, while a sync on the morning after D
					// passes.
					if (startdate == Localize.formatApiDate (GastroNow) || System.DateTime.Compare (sumsale.lastSync, Localize.parseApiDate (startdate).AddHours (23)) > 0) {
						result.sale = CreateSaleRecord (sumsale);
						return result;
					}
				}
				// For today, an empty record is set up front, so even a failed request returns a
				// record with zero figures together with the error status.
				if(startdate == Localize.formatApiDate(GastroNow)){
					result.sale = new SaleRecord(){ startdate=Localize.parseApiDate(startdate), enddate=Localize.parseApiDate(enddate) };
				}
			}
			// A stored record for exactly this range is returned as it is, without any network
			// call.
			var dbSale = _db.GetSaleRecord (siteid, startdate, enddate);
			if (dbSale != null) {
				result.sale = dbSale;
				return result;
			}

			var requestHeader = new RequestHeader ();
			requestHeader.datefrom = startdate;
			requestHeader.dateuntil = enddate;
			// The company total comes from the "sites" endpoint's per-site figures, which
			// UpdateSaleCache sums. A single site uses the "sales" endpoint with its sitetoken.
			if (siteid == "__company__") {
				var queryResult = await _apiService.SendRequestAsync<StoresDTO>("sites", requestHeader, Priority.UserInitiated, cancellationToken, true).ConfigureAwait(false);
				// The status is mapped before the 200 check, so non-OK results keep their error
				// status and leave result.sale as it was set earlier.
				result.status = MapToStatus (queryResult.status);
				if(queryResult.status == 200){
					UpdateSaleCache(queryResult.data?.sites, result);
				}
			} else {
				requestHeader.sitetoken = siteid;
				var queryResult = await _apiService.SendRequestAsync<SalesDTO>("sales", requestHeader, Priority.UserInitiated, cancellationToken, true).ConfigureAwait(false);
				result.status = MapToStatus (queryResult.status);
				if(queryResult.status == 200){
					UpdateSaleCache(queryResult.data?.sales, result);
				}
			}
			// A successful response that produced no record still yields a zero record, so Ok
			// never comes with a null sale.
			if (result.status == DataResult.Status.Ok && result.sale == null) {
				result.sale = new SaleRecord(){ startdate=Localize.parseApiDate(startdate), enddate=Localize.parseApiDate(enddate) };
			}

			return result;
		}

		// Day Sales 

		public async Task<DaySalesResult> QueryDaySales(string siteid, string date=null, CancellationToken? cancellationToken = null){
			if (date == null) {
				date = Localize.formatApiDate (GastroNow);
			}
			var result = new DaySalesResult ();
			result.status = DataResult.Status.Ok;
			result.siteid = siteid;
			result.date = date;
			result.sales = null;

			var sumsale = GetSumSale (siteid, date);
			if (sumsale != null) {
				// Same freshness rule as in QuerySales: the current gastro day, or a lastSync
				// after 23:00 of the requested day.
				if (date == Localize.formatApiDate (GastroNow) || System.DateTime.Compare (sumsale.lastSync, Localize.parseApiDate (date).AddHours (23)) > 0) {
					result.sales = new List<SaleRecord> ();
					var day = Localize.parseApiDate(date);
					var sales = await GetSalesPerDay(siteid, date).ConfigureAwait(false);
					foreach (var sale in sales) {
						var record = new SaleRecord ();
						// salesTime is used as an hour offset from the start of the day, so each
						// row becomes a one-hour record.
						record.startdate = day.AddHours(sale.salesTime);
						record.enddate = record.startdate;
						record.receipts = sale.salesAmount;
						record.invoices = sale.invoicesCount;
						record.operators = sale.operatorsCount;
						// An hour with receipts but an operator count of 0 is reported with one
						// operator.
						if (record.receipts > 0 && record.operators == 0) {
							record.operators = 1;
						}
						((List<SaleRecord>)result.sales).Add (record);
					}
					return result;
				}
			}
			// The current day is never fetched from the API here; without a fresh summary the list
			// stays empty.
			if(date == Localize.formatApiDate(GastroNow)){
				result.sales = new List<SaleRecord>();
				return result;
			}
			var daySales = _db.GetDaySaleRecords(siteid, date);
			// A single row with zero receipts is the negative-cache placeholder written by the
			// hourly UpdateDaySaleCache, so it is turned into an empty list. Otherwise the cached
			// rows are returned.
			if (daySales.Count() > 0) {
				result.sales = new List<SaleRecord> (daySales);
				if (result.sales.Count() == 1 && result.sales.ElementAt (0).receipts == 0) {
					result.sales = new List<SaleRecord>();
				} else {
					result.sales = daySales;
				}
				return result;
			}
			var requestHeader = new RequestHeader ();
			requestHeader.date = date;
			// Omitting sitetoken asks for every site, which the company branch of
			// UpdateDaySaleCache needs.
			if (siteid != "__company__"){
				requestHeader.sitetoken = siteid;
			}
			var queryResult = await _apiService.SendRequestAsync<GlobalSalesDTO>("globalsales", requestHeader, Priority.UserInitiated, cancellationToken, true).ConfigureAwait(false);
			result.status = MapToStatus (queryResult.status);
			if(queryResult.status == 200){
				// A 200 response without a globalsales payload is still cached, as a placeholder,
				// so the same day is not requested again.
				if (queryResult.data?.globalsales == null) {
					UpdateDaySaleCache (null, result);
				} else {
					UpdateDaySaleCache (queryResult.data?.globalsales?.sites, result);
				}
			}
			// When UpdateDaySaleCache left sales null (placeholder only, or no sites), Ok results
			// get an empty list.
			if (result.status == DataResult.Status.Ok && result.sales == null) {
				result.sales = new List<SaleRecord>();
			}

			return result;			
		}

		// ClerkSale

		public async Task<SiteClerkSalesResult> QueryClerksSale(string siteid, string date,CancellationToken? cancellationToken = null) {
			if (date == null) {
				date = Localize.formatApiDate (GastroNow);
			}
			var day = Localize.parseApiDate(date);
			var result = new SiteClerkSalesResult ();
			result.status = DataResult.Status.Ok;
			result.siteid = siteid;
			result.date = date;
			result.clerks = null;

			var sumsale = _db.GetClerkSale("__company__", "0", day);
			if (sumsale != null) {
				if (date == Localize.formatApiDate (GastroNow) || System.DateTime.Compare (sumsale.lastSync, day.AddHours (23)) > 0) {
					// Fresh data is read from the synced clerk sales table and converted with
					// CreateClerkSaleRecords.
					result.clerks = CreateClerkSaleRecords (_db.GetClerksSale (siteid, day));
					return result;
				}
			}
			if (date == Localize.formatApiDate (GastroNow)) {
				result.clerks = new List<ClerkSaleRecord> ();
				return result;
			}
			// Cached per-clerk totals are read first. Only when there are none is the
			// "operatorsales" endpoint queried, and the cache is then read again, because the
			// helper returns only a status.
			var records = _db.GetClerksSaleRecord(siteid, day);
			if (records == null || records.Count() == 0) {
				result.status = await QueryAndUpdateClerkSaleCache(siteid, day, cancellationToken);

				if (result.status == DataResult.Status.Ok) {
					records = _db.GetClerksSaleRecord (siteid, day);
				}
			}
			if (result.status == DataResult.Status.Ok && records != null) {
				// A lone "__site__" record is the placeholder UpdateClerkSaleCache stores when the
				// site had no operators, so it becomes an empty list.
				if (records.Count() != 1 || records.First ().clerkid != "__site__") {
					result.clerks = records;
					return result;
				}
			}
			// Reached on error status or placeholder data; clerks is an empty list in both cases.
			result.clerks = new List<ClerkSaleRecord>();
			return result;
		}

		/// <summary>
		/// Same flow as QueryClerksSale, narrowed to one clerk; the result always holds a list.
		/// </summary>
		public async Task<SiteClerkSalesResult> QueryClerkSale(string siteid, string clerkid, string date, CancellationToken? cancellationToken = null) {
			if (date == null) {
				date = Localize.formatApiDate (GastroNow);
			}
			var day = Localize.parseApiDate(date);

			var result = new SiteClerkSalesResult ();
			result.status = DataResult.Status.Ok;
			result.siteid = siteid;
			result.date = date;
			result.clerks = null;

			var sumsale = _db.GetClerkSale("__company__", "0", day);
			if (sumsale != null) {
				if (date == Localize.formatApiDate (GastroNow) || System.DateTime.Compare (sumsale.lastSync, day.AddHours (23)) > 0) {
					result.clerks = new List<ClerkSaleRecord>(1);
					sumsale = _db.GetClerkSale (siteid, clerkid, day);
					// A clerk absent from fresh synced data gets a zero record for the day instead
					// of an empty list.
					if (sumsale == null) {
						((List<ClerkSaleRecord>)result.clerks).Add (new ClerkSaleRecord () {
							clerkid = clerkid,
							enddate = day,
							startdate = day
						});
					} else {
						((List<ClerkSaleRecord>)result.clerks).Add (CreateClerkSaleRecord (sumsale));
					}
					return result;
				}
			}
			if (date == Localize.formatApiDate (GastroNow)) {
				result.clerks = new List<ClerkSaleRecord>(1);
				ClerkSaleRecord clerkSaleRecord = new ClerkSaleRecord (){
					clerkid = clerkid,
					enddate = day,
					startdate = day
				};
				((List<ClerkSaleRecord>)result.clerks).Add(clerkSaleRecord);
				// For the current gastro day without fresh data, the returned clerks list is
				// empty.
				result.clerks = new List<ClerkSaleRecord>();
				return result;
			}
			var record = _db.GetClerkSaleRecord (siteid, clerkid, day);
			// The API is called only if this clerk has no cached row and the site has no clerk
			// rows for the day. Any stored row, including the "__site__" placeholder, shows the
			// day was already fetched and this clerk simply had no sales.
			if (record == null && _db.GetClerksSaleRecord (siteid, day).Count () == 0) {
				result.status = await QueryAndUpdateClerkSaleCache (siteid, day, cancellationToken);

				if (result.status == DataResult.Status.Ok) {
					record = _db.GetClerkSaleRecord (siteid, clerkid, day);
				}
			}
			// On error, or when the clerk has no record, clerks is an empty list rather than null.
			result.clerks = new List<ClerkSaleRecord>();
			if (result.status == DataResult.Status.Ok && record != null){
				((List<ClerkSaleRecord>)result.clerks).Add(record);
			}
			return result;
		}

		/// <summary>
		/// Returns one clerk's hourly records for a day, with the same freshness, today and cache
		/// rules as QueryClerkSale.
		/// </summary>
		public async Task<DayClerkSalesResult> QueryDayClerkSales(string siteid, string clerkid, string date, CancellationToken? cancellationToken = null) {
			if (date == null) {
				date = Localize.formatApiDate (GastroNow);
			}
			var day = Localize.parseApiDate (date);
			var result = new DayClerkSalesResult ();
			result.status = DataResult.Status.Ok;
			result.siteid = siteid;
			result.clerkid = clerkid;
			result.date = date;
			result.sales = null;

			var sumsale = _db.GetClerkSale ("__company__", "0", day);
			if (sumsale != null) {
				if (date == Localize.formatApiDate (GastroNow) || System.DateTime.Compare (sumsale.lastSync, day.AddHours (23)) > 0) {
					result.sales = CreateClerkSaleRecords(_db.GetDayClerkSales (siteid, clerkid, day));
					return result;
				}
			}
			if(date == Localize.formatApiDate(GastroNow)){
				result.sales = new List<ClerkSaleRecord>();
				return result;
			}

			var dayRecords = _db.GetDayClerkSaleRecords (siteid, clerkid, day);

			// Hourly clerk rows are written by the same operatorsales fetch, so the site's clerk
			// totals are checked to tell "never fetched" from "no sales for this clerk".
			if (dayRecords.Count () == 0 && _db.GetClerksSaleRecord (siteid, day).Count () == 0) {
				result.status = await QueryAndUpdateClerkSaleCache (siteid, day, cancellationToken);

				if (result.status == DataResult.Status.Ok) {
					dayRecords = _db.GetDayClerkSaleRecords (siteid, clerkid, day);
				}
			}
			result.sales = dayRecords;
			return result;
		}

		public IEnumerable<string> GetClerks(string siteid, DateTime startDate, DateTime endDate){
			return _db.GetClerks(siteid, startDate, endDate);
		}

		// PLU

		public async Task<PluSalesResult> QueryPluSales(string siteid, string date, CancellationToken? cancellationToken = null) {
			if (date == null) {
				date = Localize.formatApiDate (GastroNow);
			}
			var day = Localize.parseApiDate(date);
			var result = new PluSalesResult ();
			result.status = DataResult.Status.Ok;
			result.siteid = siteid;
			result.date = date;

			var pluList = _db.GetPluSalesRecords (siteid, day);
			if (pluList == null || pluList.Count () == 0) {
				result.plus = new List<PluSaleRecord>();
				// The new list is passed by reference and filled by the helper, so result.plus
				// holds the fetched rows after the await.
				result.status = await QueryAndUpdatePluSalesCache (siteid, day, result.plus as List<PluSaleRecord>, cancellationToken).ConfigureAwait(false);
			} else if (pluList.Count () == 1 && pluList.First ().pluno=="0") {
				result.plus = new List<PluSaleRecord>();
			} else {
				result.plus = pluList;
			}
			return result;
		}

		public async Task<PluSalesResult> QueryPluSales(string siteid, string pluno, string date, CancellationToken? cancellationToken = null) {
			var result = await QueryPluSales (siteid, date, cancellationToken).ConfigureAwait(false);
			if (result.status == DataResult.Status.Ok) {
				// Filtering happens only on Ok; on error plus is left as returned. Where is
				// deferred and runs when the caller enumerates.
				result.plus = result.plus.Where (p => p.pluno == pluno);
			}
			return result;
		}

		public IEnumerable<KeyValuePair<string, string>> QueryCompanyPLU(string siteid, DateTime startDate, DateTime endDate) {
			return _db.GetPlus(siteid, startDate, endDate);
		}

		/// <summary>
		/// Hourly figures for one PLU at one site. A missing cache triggers
		/// "hourlyplusalesforsite", and a single record with an empty pluname is the stored
		/// placeholder, returned as an empty list.
		/// </summary>
		public async Task<DayPluSalesResult> QueryDayPluSales(string siteid, string pluno, string date, CancellationToken? cancellationToken = null) {
			if (date == null) {
				date = Localize.formatApiDate (GastroNow);
			}
			var day = Localize.parseApiDate(date);
			var result = new DayPluSalesResult ();
			result.status = DataResult.Status.Ok;
			result.siteid = siteid;
			result.pluno = pluno;
			result.date = date;

			var pluList = _db.GetDayPluSalesRecords (siteid, pluno, day);
			if (pluList == null || pluList.Count () == 0) {
				result.plus = new List<PluSaleRecord> ();
				result.status = await QueryAndUpdateDayPluSalesCache (siteid, pluno, day, result.plus as List<PluSaleRecord>, cancellationToken);
			} else if (pluList.Count () == 1 && pluList.First ().pluname == "") {
				result.plus = new List<PluSaleRecord> ();
			} else {
				result.plus = pluList;
			}
			return result;
		}

		/// <summary>
		/// One PLU's day figures per site across the company, cached in its own table and fetched
		/// from "plusalespersite" when absent.
		/// </summary>
		public async Task<PluSalesResult> QueryCompanyPluSales(string pluno, string date, CancellationToken? cancellationToken = null) {
			if (date == null) {
				date = Localize.formatApiDate (GastroNow);
			}
			var day = Localize.parseApiDate(date);
			var result = new PluSalesResult ();
			result.status = DataResult.Status.Ok;
			result.siteid = "__company__";
			result.pluno = pluno;
			result.date = date;

			var pluList = _db.GetCompanyPluSaleRecords (pluno, day);
			if (pluList == null || pluList.Count () == 0) {
				result.plus = new List<PluSaleRecord>();
				result.status = await QueryAndUpdateCompanyPluSalesCache (pluno, day, result.plus as List<PluSaleRecord>, cancellationToken);
			} else if (pluList.Count () == 1 && pluList.First ().pluname == "") {
				result.plus = new List<PluSaleRecord>();
			} else {
				result.plus = pluList;
			}
			return result;
		}

		/// <summary>
		/// Fills records with the converted rows on a usable 200 response. When the payload is
		/// missing, only the placeholder is stored and records stays empty.
		/// </summary>
		async Task<DataResult.Status> QueryAndUpdateCompanyPluSalesCache(string pluno, DateTime date, List<PluSaleRecord> records, CancellationToken? cancellationToken = null)
		{
			var requestHeader = new RequestHeader ();
			requestHeader.date = Localize.formatApiDate (date);
			requestHeader.pluno = pluno;
			var queryResult = await _apiService.SendRequestAsync<SitesPluSalesDTO>("plusalespersite", requestHeader, Priority.UserInitiated, cancellationToken, true).ConfigureAwait(false);
			var ret = MapToStatus (queryResult.status);
			if(queryResult.status == 200){
				if (queryResult.data != null && queryResult.data.plusales != null && queryResult.data.plusales.sites != null) {
					records.AddRange(UpdateCompanyPluSalesCache (pluno, date, queryResult.data.plusales.sites));
				} else {
					UpdateCompanyPluSalesCache (pluno, date, null);
				}
			}
			return ret;
		}

		/// <summary>
		/// Each watched PLU is queried in turn, and .Result blocks the calling thread until that
		/// query completes.
		/// </summary>
		public List<PluSalesResult> QueryCompanyFavoriteProductData(DateTime date){
			var items = new List<PluSalesResult> ();

			foreach (var item in ((App)Application.Current).AppSettings.PluWatchList) {
				var result = QueryCompanyPluSales (item.pluno, Localize.formatApiDate(date));
				items.Add (result.Result);
			}
			return items;
		}

		/// <summary>
		/// Converts per-site PLU figures into rows keyed by the requested pluno. A missing or empty
		/// list becomes one "__company__" site with an empty-named PLU as the negative-cache row.
		/// </summary>
		List<DbCompanyPluSaleRecord> UpdateCompanyPluSalesCache(string pluno, DateTime date, List<SitesPluSalesDTO.Site> sites)
		{
			if (sites == null || sites.Count () == 0) {
				sites = new List<SitesPluSalesDTO.Site> (1);
				sites.Add (new SitesPluSalesDTO.Site () {		
					site = "",
					sitetoken = "__company__"
				});
				sites [0].sitesales = new List<PluDetail> (1);
				sites [0].sitesales.Add (new PluDetail () {		
					pluno = pluno,
					pluname = ""
				});
			}
			var records = new List<DbCompanyPluSaleRecord> (sites.Count());
			foreach (var site in sites) {		// loop sites
				// Sites without a sitesales list contribute no rows.
				if (site.sitesales != null) {
					foreach (var plu in site.sitesales) {
						records.Add (new DbCompanyPluSaleRecord () {
							date = date,
							pluname = plu.pluname,
							pluno = pluno,
							quantity = plu.quantity,
							sales = plu.sales,
							siteid = site.sitetoken
						});
					}
				}
			}
			// The current gastro day is returned to the caller but never stored, so it is fetched
			// again on the next query.
			if (date != GastroNow.Date) {
				_db.InsertAll (records, pluno, date);
			}
			return records;
		}

		async Task<DataResult.Status> QueryAndUpdateDayPluSalesCache(string siteid, string pluno, DateTime date, List<PluSaleRecord> records, CancellationToken? cancellationToken = null)
		{
			var requestHeader = new RequestHeader ();
			requestHeader.date = Localize.formatApiDate (date);
			requestHeader.sitetoken = siteid;
			requestHeader.pluno = pluno;
			var queryResult = await _apiService.SendRequestAsync<PluSalesDTO>("hourlyplusalesforsite", requestHeader, Priority.UserInitiated, cancellationToken, true).ConfigureAwait(false);
			var ret = MapToStatus (queryResult.status);
			if(queryResult.status == 200){
				if (queryResult.data?.sales?.plusales != null) {
					records.AddRange(UpdateDayPluSalesCache (siteid, pluno, date, queryResult.data.sales.plusales));
				} else {
					UpdateDayPluSalesCache (siteid, pluno, date, null);
				}
			}
			return ret;
		}

		/// <summary>
		/// Builds hourly rows for one PLU. API hours are shifted by GastroDayBreak, so with a break
		/// of 4 an API hour of 2 becomes (24+2-4)%24 = 22 and hour 5 becomes 1.
		/// </summary>
		List<DbDayPluSaleRecord> UpdateDayPluSalesCache(string siteid, string pluno, DateTime date, IEnumerable<PluDetail> plus)
		{
			if (plus == null || plus.Count() == 0) {
				plus = new List<PluDetail> (1);
				(plus as List<PluDetail>).Add (new PluDetail () {		// if no PLUs exists add default to cache (->negativ cache)
					pluname = "",
					pluno = pluno
				});
			} else if (Settings.GastroDayBreak > 0) {
				foreach (var plu in plus) {
					// The shift changes the hour fields of the DTO objects themselves, not copies.
					plu.hour = (24 + plu.hour - Settings.GastroDayBreak) % 24;
				}
			}
			var records = new List<DbDayPluSaleRecord>(plus.Count());
			foreach (var plu in plus) {							// loop PLUs
				records.Add (new DbDayPluSaleRecord () {
					date = date.AddHours (plu.hour),
					pluname = plu.pluname,
					pluno = plu.pluno,
					quantity = plu.quantity,
					sales = plu.sales,
					siteid = siteid
				});
			}
			if (Settings.GastroDayBreak > 0) {
				// The shift moves early-morning hours to the end of the business day, so rows are
				// re-sorted by time.
				records.Sort ((r1, r2) => r1.date.CompareTo(r2.date));
			}
			if (date != GastroNow.Date) {
				_db.InsertAll (records, siteid, date);
			}
			return records;
		}

		async Task<DataResult.Status> QueryAndUpdatePluSalesCache(string siteid, DateTime date, List<PluSaleRecord> records, CancellationToken? cancellationToken = null)
		{
			var requestHeader = new RequestHeader ();
			requestHeader.date = Localize.formatApiDate (date);
			requestHeader.sitetoken = siteid;
			var queryResult = await _apiService.SendRequestAsync<PluSalesDTO>("plusalesforsite", requestHeader, Priority.UserInitiated, cancellationToken, true).ConfigureAwait(false);
			var ret = MapToStatus (queryResult.status);
			if(queryResult.status == 200){
				if (queryResult.data?.sales?.plusales != null) {
					records.AddRange(UpdatePluSalesCache (siteid, date, queryResult.data.sales.plusales));
				} else {
					UpdatePluSalesCache (siteid, date, null);
				}
			}
			return ret;
		}

		/// <summary>
		/// A null list stores one placeholder with pluno "0"; a non-null empty list produces no
		/// rows at all.
		/// </summary>
		List<DbPluSaleRecord> UpdatePluSalesCache(string siteid, DateTime date, IEnumerable<PluDetail> plus)
		{
			if (plus == null) {
				plus = new List<PluDetail> (1);
				(plus as List<PluDetail>).Add (new PluDetail () {		// if no PLUs exists add default to cache (->negativ cache)
					pluname = "",
					pluno = "0"
				});
			}
			var records = new List<DbPluSaleRecord>(plus.Count());
			foreach (var plu in plus) {							// loop PLUs
				records.Add (new DbPluSaleRecord () {
					date = date,
					pluname = plu.pluname,
					pluno = plu.pluno,
					quantity = plu.quantity,
					sales = plu.sales,
					siteid = siteid
				});
			}
			// As with the other PLU caches, rows for the current gastro day are returned but not
			// stored.
			if (date != GastroNow.Date) {
				_db.InsertAll (records, siteid, date);
			}
			return records;
		}

		List<ClerkSaleRecord> CreateClerkSaleRecords(IEnumerable<DbDayClerkSale> dbDayClerkSales) {
			var result = new List<ClerkSaleRecord> (dbDayClerkSales.Count());
			foreach(var item in dbDayClerkSales){
				result.Add (CreateClerkSaleRecord (item));
			}
			return result;
		}

		/// <summary>
		/// Each clerk row counts as exactly one operator, and the single date fills both start and
		/// end.
		/// </summary>
		ClerkSaleRecord CreateClerkSaleRecord(DbDayClerkSale item) {
			return new ClerkSaleRecord () {
				clerkid = item.clerkId,
				startdate = item.date,
				enddate = item.date,
				invoices = item.invoices,
				receipts = item.sales,
				operators = 1
			};
		}


		/// <summary>
		/// Only the first site in the response is used, and a missing payload still goes to the
		/// update so the placeholder rows are written.
		/// </summary>
		async Task<DataResult.Status> QueryAndUpdateClerkSaleCache(string siteid, DateTime date, CancellationToken? cancellationToken = null)
		{
			var requestHeader = new RequestHeader ();
			requestHeader.date = Localize.formatApiDate (date);
			requestHeader.sitetoken = siteid;
			var queryResult = await _apiService.SendRequestAsync<OperatorSalesDTO>("operatorsales", requestHeader, Priority.UserInitiated, cancellationToken, true).ConfigureAwait(false);
			var ret = MapToStatus (queryResult.status);
			if(queryResult.status == 200){
				if (queryResult.data != null && queryResult.data.operatorsales != null && queryResult.data.operatorsales.sites != null)
				{
					UpdateClerkSaleCache (siteid, date, queryResult.data.operatorsales.sites.FirstOrDefault());
				}
				else
				{
					UpdateClerkSaleCache(siteid, date, null);
				}
			}
			return ret;
		}

		/// <summary>
		/// Makes three totals in one pass over the operator rows: hourly site totals in dayArray,
		/// hourly totals per clerk in clerkDayArray, and day totals per clerk in clerkSaleArray. It
		/// then writes the day, hourly, clerk and hourly-clerk rows.
		/// </summary>
		void UpdateClerkSaleCache(string siteid, DateTime date, OperatorSalesDTO.SiteDetail site){
			if(site == null) site = new OperatorSalesDTO.SiteDetail();
			if(site.operators == null) site.operators = new List<OperatorSalesDTO.OperatorDetail>();

			var dayArray = new DbDaySaleRecord[24];
			var clerkDayArray = new Dictionary<string, DbDayClerkSaleRecord[]>();
			var clerkSaleArray = new Dictionary<string, DbClerkSaleRecord>();
			foreach(var user in site.operators)
			{
				DbDayClerkSaleRecord[] clerkArray;
				// Each distinct operator id gets its own 24-slot hourly array and its own
				// day-total record the first time it appears.
				if (!clerkDayArray.TryGetValue (user.id, out clerkArray)) {
					clerkArray = new DbDayClerkSaleRecord[24];
					clerkDayArray.Add (user.id, clerkArray);
				}
				DbClerkSaleRecord saleRecord;
				if (!clerkSaleArray.TryGetValue (user.id, out saleRecord)) {
					saleRecord = new DbClerkSaleRecord ();
					saleRecord.clerkid = user.id;
					saleRecord.siteid = siteid;
					saleRecord.startdate = date;
					saleRecord.enddate = date;
					saleRecord.operators = 1;
					clerkSaleArray.Add (user.id, saleRecord);
				}
				// Takes the hour before the first colon; int.Parse throws FormatException when
				// that part is not a number. The modulo shift maps it onto the business day.
				var hour = int.Parse (user.hour.Split(':')[0]);
				hour = (24 + hour - Settings.GastroDayBreak) % 24;
				var record = clerkArray [hour];
				var storeRecord = dayArray [hour];
				if (storeRecord == null) {
					storeRecord = new DbDaySaleRecord ();
					storeRecord.siteid = siteid;
					storeRecord.startdate = date.AddHours (hour);
					storeRecord.enddate = storeRecord.startdate;
					dayArray [hour] = storeRecord;
				}
				if (record == null) {
					record = new DbDayClerkSaleRecord ();
					record.clerkid = user.id;
					record.startdate = storeRecord.startdate;
					record.enddate = record.startdate;
					record.siteid = siteid;
					record.operators = 1;
					clerkArray [hour] = record;
					// The site's hourly operator count rises only when a clerk's hour slot is
					// first created. Example: clerk A twice in hour 10 and clerk B once gives
					// operators = 2.
					storeRecord.operators++;
				}
				storeRecord.invoices += user.invoicecount;
				storeRecord.receipts += user.sales;
				record.invoices += user.invoicecount;
				record.receipts += user.sales;
				saleRecord.invoices += user.invoicecount;
				saleRecord.receipts += user.sales;
			}
			// The day total reuses any stored row. Its operator count is the number of distinct
			// clerks, while receipts and invoices come from the site-level figures, not from the
			// summed operator rows.
			var sale = _db.GetSaleRecord (siteid, Localize.formatApiDate(date));
			if (sale == null) {
				sale = new DbSaleRecord ();
				sale.siteid = siteid;
				sale.startdate = date;
				sale.enddate = date;
			}
			sale.operators=clerkDayArray.Keys.Count;
			sale.receipts = site.sales;
			sale.invoices = site.invoicecount;
			_db.InsertOrUpdate (sale);
			_db.InsertAll (dayArray.Where (r => r != null), siteid, date);
			// With no operators at all, a "__site__" clerk row is stored so readers can tell the
			// day was fetched.
			if (clerkSaleArray.Count == 0) {
				var sale1 = new DbClerkSaleRecord ();
				sale1.clerkid = "__site__";
				sale1.siteid = siteid;
				sale1.startdate = date;
				sale1.enddate = date;
				clerkSaleArray.Add (sale1.clerkid, sale1);
			}
			_db.InsertAll (clerkSaleArray.Values, siteid, date);
			// Existing hourly clerk rows for the day are deleted before the new ones are inserted,
			// so the hourly clerk rows are replaced rather than added to.
			_db.DeleteAllDayClerkSaleRecords (siteid, date);
			foreach(var array in clerkDayArray.Values){
				_db.InsertAll (array.Where (r => r != null));
			}
		}

		/// <summary>
		/// Rebuilds the hourly cache for one day from per-site figures. Existing hourly rows from
		/// 00:00 to 23:00 of the day are deleted first: all sites for "__company__", otherwise only
		/// the requested site.
		/// </summary>
		void UpdateDaySaleCache(List<ManagerAPP.Model.ObvivoDTO.Sales.Site> sites, DaySalesResult result){
			List<DbDaySaleRecord> records = null;
			var day = Localize.parseApiDate (result.date);
			var receipts = new double[24];
			var operators =new int[24];
			var invoices =new int[24];
			if (result.siteid == "__company__") {
				_db.ExecuteUpdate("delete from daysalecache where startdate>=? and startdate<=?", day, day.AddHours(23));
			} else {
				_db.ExecuteUpdate("delete from daysalecache where siteid=? and startdate>=? and startdate<=?", result.siteid, day, day.AddHours(23));
			}
			if(sites == null) sites = new List<ManagerAPP.Model.ObvivoDTO.Sales.Site>(0);
			foreach(var site in sites){
				var hreceipts = new double[24];
				var hinvoices = new int[24];
				var hoperators = new int[24];
				if (site.sitesales != null) {
					foreach (var record in site.sitesales) {
						var hour = int.Parse (record.hour.Split (':') [0]);
						hour = (24 + hour - Settings.GastroDayBreak) % 24;
						hreceipts [hour] += record.sales;
						// Within one site, an hour's operators are the largest operatorcount among
						// that hour's rows, while receipts and invoices are summed. Across sites,
						// operators are added: 3 at one site and 4 at another make 7 for the
						// company.
						hoperators [hour] = Math.Max (hoperators [hour], record.operatorcount);
						hinvoices [hour] += record.invoicecount;
					}
					// Each site's hourly rows are stored separately. For a single-site query, the
					// last site's rows become the result.
					records = UpdateDaySaleCache (site.sitetoken, day, hreceipts, hoperators, hinvoices);
					for (int i = 0; i < 24; i++) {
						receipts [i] += hreceipts [i];
						invoices [i] += hinvoices [i];
						operators [i] += hoperators [i];
					}
				}
			}
			// The company rows are built from the totals summed across all sites and replace
			// records as the result.
			if (result.siteid == "__company__") {
				records = UpdateDaySaleCache (result.siteid, day, receipts, operators, invoices);
			}
			if (records != null) {
				// A single row with no receipts and no invoices is the placeholder, so sales stays
				// null and QueryDaySales returns an empty list.
				if (records.Count > 1 || records [0].receipts > 0 || records [0].invoices > 0) {
					result.sales = new List<SaleRecord> (records);
				}
			}
		}

		/// <summary>
		/// Stores one row per hour that has receipts or invoices and returns the stored rows. This
		/// helper inserts even for the current day.
		/// </summary>
		List<DbDaySaleRecord> UpdateDaySaleCache(string siteid, DateTime date, double[] hreceipts, int[] hoperators, int[] hinvoices)
		{
			var records = new List<DbDaySaleRecord> (24);
			for (int hour = 0; hour < 24; hour++) {		// loop hours
				if (hreceipts [hour] > 0 || hinvoices[hour] > 0) {
					var record = new DbDaySaleRecord ();
					record.siteid = siteid;
					record.startdate = date.AddHours (hour);
					record.enddate = record.startdate;
					record.receipts = hreceipts [hour];
					record.operators = hoperators [hour];
					record.invoices = hinvoices [hour];
					records.Add (record);
				}
			}
			// When no hour had activity, one zero row at the start of the day is stored.
			if (records.Count == 0) {		//cache the negative result
				var record = new DbDaySaleRecord ();
				record.siteid = siteid;
				record.startdate = date;
				record.enddate = record.startdate;
				records.Add (record);
			}
			_db.InsertAll (records);
			return records;
		}

		/// <summary>
		/// Computes the company total over a range from per-site figures, storing each site's
		/// record and the summed record.
		/// </summary>
		void UpdateSaleCache(List<ManagerAPP.Model.ObvivoDTO.Sites.Site> sites, SaleResult result) {

			var startdate = Localize.parseApiDate (result.startDate);
			var enddate = Localize.parseApiDate (result.endDate);
			var sumrecord = _db.GetSaleRecord(result.siteid, result.startDate, result.endDate);
			if (sumrecord == null) {
				sumrecord = new DbSaleRecord ();
				sumrecord.startdate = startdate;
				sumrecord.enddate = enddate;
				sumrecord.siteid = result.siteid;
			}
			// The total is reset, not added to, so repeated fetches of the same range do not
			// double it.
			sumrecord.receipts = 0;
			sumrecord.operators = 0;
			sumrecord.invoices = 0;
			if (sites != null) {
				foreach (var site in sites) {
					var record = _db.GetSaleRecord(site.sitetoken, result.startDate, result.endDate);
					if (record == null) {
						record = new DbSaleRecord ();
						record.startdate = startdate;
						record.enddate = enddate;
						record.siteid = site.sitetoken;
					}
					// A site without a sales object keeps its previously cached values, or zeros
					// if the record is new, and those values are still added to the total.
					if (site.sales != null) {
						record.invoices = site.sales.invoicecount;
						record.operators = site.sales.operatorcount;
						record.receipts = site.sales.sales;
					}
					// The sum is taken before the one-operator minimum below, so that minimum
					// changes the site row but not the company total.
					sumrecord.receipts += record.receipts;
					sumrecord.operators += record.operators;
					sumrecord.invoices += record.invoices;
					if(record.receipts>0 || record.invoices>0){
						if(record.operators==0){
							record.operators = 1;
						}
					}
					// A record not loaded from the database still has id 0. Stored rows are always
					// updated, but new rows are inserted only when the range does not end on the
					// current gastro day.
					if (record.id != 0 || Localize.parseApiDate (result.endDate) != GastroNow.Date) {
						_db.InsertOrUpdate (record);
					}
				}
			}
			if (sumrecord.receipts > 0 && sumrecord.operators == 0) {
				sumrecord.operators = 1;
			}
			// Same storage rule for the company total, which is then handed to the caller.
			if(sumrecord.id != 0 || Localize.parseApiDate(result.endDate) != GastroNow.Date){
				_db.InsertOrUpdate(sumrecord);
			}
			result.sale = sumrecord;
		}

		/// <summary>
		/// Single-site version: refreshes or creates the range record from the API totals, applying
		/// the same one-operator minimum and storage rule.
		/// </summary>
		void UpdateSaleCache(Sales sales, SaleResult result) {
			
			var record = _db.GetSaleRecord (result.siteid, result.startDate, result.endDate);
			if (record == null) {
				record = new DbSaleRecord ();
				record.startdate = Localize.parseApiDate(result.startDate);
				record.enddate = Localize.parseApiDate(result.endDate);
				record.siteid = result.siteid;
			}
			if (sales != null) {
				record.receipts = sales.sales;
				record.invoices = sales.invoicecount;
				record.operators = sales.operatorcount;
			}
			if(record.receipts>0 || record.invoices>0){
				if(record.operators==0){
					record.operators = 1;
				}
			}
			if (record.id != 0 || Localize.parseApiDate (result.endDate) != GastroNow.Date) {
				_db.InsertOrUpdate (record);
			}
			result.sale = record;
		}

		/// <summary>
		/// -1 maps to Canceled, 0 to NetworkError, 200 to Ok, 401 to Unauthorized, and every other
		/// code, 400 included, to ServerError.
		/// </summary>
		DataResult.Status MapToStatus(int status){
			if (status == -1) {
				return DataResult.Status.Canceled;
			}
			if (status == 0) {
				return DataResult.Status.NetworkError;
			}
			if (status == 200) {
				return DataResult.Status.Ok;				
			}
			if (status == 401) {
				return DataResult.Status.Unauthorized;						
			}
			if (status == 400) {
				return DataResult.Status.ServerError;						
			}
			return DataResult.Status.ServerError;
		}

		/// <summary>
		/// Turns a summary row into a one-day record whose start and end are the summary date.
		/// </summary>
		SaleRecord CreateSaleRecord(SumSale sumsale){
			var record = new SaleRecord (){ receipts = sumsale.salesAmount, invoices = sumsale.invoicesCount, operators = sumsale.operatorsCount, startdate = Localize.parseApiDate(sumsale.salesDate) };
			record.enddate = record.startdate;
			return record;
		}

		/// <summary>
		/// Returns the company's top and bottom selling PLUs for today merged with those of the
		/// strongest day in the previous week. It returns null when no company store is known.
		/// </summary>
		public async Task<IEnumerable<Model.ObvivoDTO.Sales.PluDetail>> QueryCompanyPLU(CancellationToken? cancellationToken = null, Priority priority = Priority.UserInitiated) {
			var companyStore = GetCompanyStore ();
			if (companyStore == null)
				return null;
			var pluDate = GastroNow.Date;
			var lastDate = pluDate;
			var weekSales = 0.0;
			// Scans the seven days before today and keeps the one with the highest summary
			// salesAmount. Example: amounts 0, 500, 0, 800 for days 1 to 4 back select day 4; ties
			// keep the more recent day because the comparison is strict.
			for (int i = 1; i < 8; i++) {
				var sale = _db.GetSumSalePerStoreAndDate (companyStore.sitetoken, Localize.formatApiDate(pluDate.AddDays (-i)));
				if (sale != null && sale.salesAmount > weekSales) {
					weekSales = sale.salesAmount;
					lastDate = pluDate.AddDays (-i);
				}
			}

			IEnumerable<Model.ObvivoDTO.Sales.PluDetail> plusWeek = null;
			// Today's request starts before the weekly one is awaited, so both can run at the same
			// time.
			var taskToday = QueryCompanyPLU (pluDate, cancellationToken);
			if (weekSales > 0) {
				plusWeek = await QueryCompanyPLU(lastDate, cancellationToken);
			}
			var pluToday = await taskToday;
			if (pluToday != null) {
				if(plusWeek == null){
					return pluToday;
				}
				// Union keeps the weekly items first and adds today's items that
				// PluDetailEqualityComparer does not match; it is deferred until the caller
				// enumerates.
				return plusWeek.Union<Model.ObvivoDTO.Sales.PluDetail>(pluToday, new PluDetailEqualityComparer());
			}
			// Without today's data, the weekly list is returned, which is null if there were no
			// sales that week or the request failed.
			return plusWeek;
		}

		/// <summary>
		/// Requests up to 500 top and bottom PLUs for one company day and merges them into one
		/// list. It returns null on any non-200 status or a missing payload.
		/// </summary>
		public async Task<IEnumerable<Model.ObvivoDTO.Sales.PluDetail>> QueryCompanyPLU(DateTime date, CancellationToken? cancellationToken = null) {
			var requestHeader = new RequestHeader ();
			requestHeader.date = Localize.formatApiDate (date);
			requestHeader.limit = "500";

			var queryResult = await _apiService.SendRequestAsync<TopFlopPluSalesDTO>("topflopplusales", requestHeader, Priority.UserInitiated, cancellationToken, true).ConfigureAwait(false);
			if(queryResult.status == 200){
				if (queryResult.data?.topflopplus != null) {
					var topPlus = queryResult.data.topflopplus.topplus;
					if (topPlus == null) {
						topPlus = new List<Model.ObvivoDTO.Sales.PluDetail> ();
					}
					var flopPlus = queryResult.data.topflopplus.flopplus;
					if (flopPlus != null) {
						// The bottom list is merged into the top list with the same comparer, so
						// items matched by it appear once.
						topPlus = topPlus.Union (flopPlus, new PluDetailEqualityComparer ()).ToList ();
					}
					return topPlus;
				}
			}
			return null;
		}

	}
}
