/*
 * Loads sales totals for a site over a day, week, month or year together with a comparison period,
 * issuing one asynchronous data-provider request per slot. QuerySales resets the shared state and
 * dispatches by period, and each continuation decrements remaining under lock(this). The reply
 * that brings remaining to zero calls the matching finish method, which posts main and comparison
 * lists to the listener on the main thread. Day queries take a separate path that compares hour by
 * hour with the same weekday a week earlier. cancel signals the shared token while requests are
 * pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Xamarin.Forms;

using ManagerAPP.Model;

namespace ManagerAPP
{
	public class QuerySalesHelper
	{
		QuerySalesListener listener;
		CancellationTokenSource cancellationToken;
		List<SaleResult> data;
		/// <summary>
		/// Day-mode replies: dayData for the requested date and dayCompareData for seven days
		/// earlier.
		/// </summary>
		DaySalesResult dayData, dayCompareData;
		List<SaleResult> compareData;
		DataProvider dataProvider;
		App app = Application.Current as App;
		int finished;
		int remaining = int.MaxValue;
		ReviewPeriod reviewPeriod;
		DataResult.Status status = DataResult.Status.Ok;
		string startDate;
		string siteid;
		
		
		public QuerySalesHelper(QuerySalesListener listener = null)
		{
			this.listener = listener;
		}
	
		public void QuerySales(string siteid, string startdate, ReviewPeriod reviewPeriod)
		{
			this.data = null;
			this.compareData = null;
			this.dayData = null;
			this.dayCompareData = null;
			this.finished = 0;
			this.remaining = 0;
			this.status = DataResult.Status.Ok;
			this.startDate = startdate;
			this.siteid = siteid;
			this.reviewPeriod = reviewPeriod;
			
			cancellationToken = new CancellationTokenSource();
			
			DateTime date = Localize.parseApiDate(startdate);
	
			dataProvider = ((App)Application.Current).dataProvider;
			
			if (reviewPeriod ==	ReviewPeriod.DAY)
			{
				// Day mode returns before the lock; ExecuteDaySaleQueries sets remaining to its
				// final count of 2 before starting either request.
				ExecuteDaySaleQueries(siteid, startdate);
				return;
			}
			   
			data = new List<SaleResult>();
			compareData = new List<SaleResult>();
			// Holding the lock while requests are issued keeps continuations from reaching zero
			// before all requests are counted.
			lock (this)
			{
				if (reviewPeriod == ReviewPeriod.WEEK)
				{
					ExecuteWeekSaleQueries(siteid, date, data);
					// The comparison is the previous week, and both lists are Monday-aligned, so
					// entry i of each holds the same weekday.
					ExecuteWeekSaleQueries(siteid, date.AddDays(-7), compareData);
				} else
				if (reviewPeriod == ReviewPeriod.MONTH)
				{
					// Month mode starts from the first of the month and compares week by week with
					// the same period a year earlier.
					date = new DateTime(date.Year, date.Month, 1);
					ExecuteMonthSaleQueries(siteid, date);
				}
				else if (reviewPeriod == ReviewPeriod.YEAR)
				{
					// Twelve calendar months of this year and of the previous year, aligned by
					// month index.
					ExecuteYearSaleQueries(siteid, date.Year, data);
					ExecuteYearSaleQueries(siteid, date.Year-1, compareData);
				}

				if (listener != null)
				{
					FireQuerySalesProgress(listener, finished, remaining);
				}
			}
		}
		
		void ExecuteDaySaleQueries(string site, string date)
		{
			this.remaining = 2;

			if (listener != null) {
				// Unlike the other progress reports, this one runs on the calling thread instead
				// of being posted to the main thread.
				listener.QuerySalesProgress (finished, remaining);
			}

				this.dataProvider.QueryDaySales (site, date, cancellationToken.Token)
					.ContinueWith (HandleQueryDaySalesResult);
			// The comparison day is seven days earlier, the same weekday of the previous week.
			this.dataProvider.QueryDaySales (site, Localize.formatApiDate (Localize.parseApiDate (date).AddDays (-7)), cancellationToken.Token)
				.ContinueWith (HandleQueryDaySalesResult);
			
		}
		
		void HandleQueryDaySalesResult (Task<DaySalesResult> result)
		{
			lock (this)
			{
				var sales = result.Result;
 
				if (sales.status != DataResult.Status.Ok && this.status == DataResult.Status.Ok)
				{
					this.status = sales.status;
				}
				// The two replies are told apart by date: the one equal to startDate is the main
				// day, and the other is the comparison day.
				if (sales.date == startDate) {
					dayData = sales;
				} else
 				dayCompareData = sales;
 
				finished++;
				remaining--;
				
				if (listener != null)
				{
					var lst = listener;
					var fin = finished;
					var rem = remaining;
					// Counts are copied to locals so the posted lambda reports them as of this
					// reply, not as later field values.
					Device.BeginInvokeOnMainThread(() => lst.QuerySalesProgress (fin, rem));
				}

				if (remaining == 0)
				{
					FinishDaySalesQuery();
				}
			}
		}
		
		void FinishDaySalesQuery()
		{
			this.cancellationToken.Dispose();
			cancellationToken = null;
			dataProvider = null;

			if (listener == null)
				return;
				
				List<SaleRecord> outsales = new List<SaleRecord>();
				List<SaleRecord> outCompareSales = new List<SaleRecord>();
			
			// On a non-Ok status both lists stay empty, and only the status tells the listener
			// what happened.
			if (status == DataResult.Status.Ok)
			{
				PrepareDaySales(dayData.sales, outsales, dayCompareData.sales, outCompareSales);
			}
				var statuscode = this.status;
				var siteID = siteid;
				var date = startDate;
				var revP = reviewPeriod;
			var lst = listener;
			
			Device.BeginInvokeOnMainThread(() =>
				lst.QuerySalesResult (statuscode, siteID, date, revP, outsales, outCompareSales));
			
		}	
		
		void PrepareDaySales(IEnumerable<SaleRecord> sales, List<SaleRecord> outsales, IEnumerable<SaleRecord> compareSales, List<SaleRecord> outCompareSales) {
			var date = Localize.parseApiDate(startDate);
			var comparedate = date.AddDays(-7);

			
			// One slot per hour of the day; a later record for the same hour replaces an earlier
			// one.
			var salesA = new SaleRecord[24];
			var salesB = new SaleRecord[24];
			
			foreach (var s in sales) {
				salesA[s.startdate.Hour] = s;
			}
			foreach (var s in compareSales) {
				salesB[s.startdate.Hour] = s;
			}
			// startH and endH bound the hours where either day has data, so both outputs cover the
			// same range and stay index-aligned. Example: main sales at 10 and 12 and comparison
			// at 11 give main [10, empty 11, 12] and comparison [empty 10, 11, empty 12]. With no
			// data endH stays -1 and both lists stay empty.
			int startH = -1, endH = -1;
			for (int i = 0; i < 24; i++)
			{
				if (salesA[i] != null || salesB[i] != null) {
					if (startH == -1)
						startH = i;
					endH = i;
				}
			}
			for (int i = startH; endH > -1 && i <= endH; i++) {
				
				if (salesA[i] == null) {
					var ss = new SaleRecord();
					ss.startdate = date.AddHours(i);
					ss.enddate = ss.startdate;
					outsales.Add(ss);
				} else {
					outsales.Add(salesA[i]);
				}
				
				if (salesB[i] == null) {
					var ss = new SaleRecord();
					ss.startdate = comparedate.AddHours(i);
					ss.enddate = ss.startdate;
					outCompareSales.Add(ss);
				} else {
					outCompareSales.Add(salesB[i]);
				}				
			}
		}
		
		void ExecuteWeekSaleQueries(string siteid, DateTime startdate, List<SaleResult> sales)
		{
			
			for (; startdate.DayOfWeek != DayOfWeek.Monday; startdate = startdate.AddDays(-1))
			{ }
			
			for (int i = 0; i < 7; i++)
			{
				DateTime date = startdate.AddDays(i);
				ExecuteSaleQuery(siteid, date, date, sales);
				
			}
		}
		
		void ExecuteMonthSaleQueries(string siteid, DateTime startDate)
		{
			DateTime date1 = startDate;
			int actualmonth = date1.Month;
			
			DateTime yearago = date1.AddYears(-1);
			
			// date1 becomes the Monday on or before the first of the month.
			for (; date1.DayOfWeek != DayOfWeek.Monday; date1 = date1.AddDays(-1))
			{ }
			DateTime date2 = yearago;
			
			for (; date2.DayOfWeek != DayOfWeek.Monday; date2 = date2.AddDays(-1))
			{ }
			
			// Picks the Monday nearest the date a year ago: if the Monday before is more than
			// three days back, the following Monday is used. Example: a Friday is four days past
			// its Monday, so the next Monday, three days ahead, is taken, while a Thursday keeps
			// its Monday three days back.
			if (yearago.Subtract(date2).TotalDays > 3f)
			{
				date2 = yearago;
				for (; date2.DayOfWeek != DayOfWeek.Monday; date2 = date2.AddDays(1))
				{ }
				
				
			}
			
			
			yearago = date2;
			
			// Walks 7-day blocks while date1 lies in the month or still before the 1st, so a first
			// week that starts in the previous month is included and the last block may run into
			// the next month. Each block is paired with the block at the same offset a year
			// earlier.
			while (actualmonth == date1.Month || startDate.CompareTo(date1) > 0)
			{
				ExecuteSaleQuery(siteid, date1, date1.AddDays(6), data);
				ExecuteSaleQuery(siteid, yearago, yearago.AddDays(6), compareData);
				
				date1 = date1.AddDays(7);
				yearago = yearago.AddDays(7);
				
				
			}
		}
		
		void ExecuteYearSaleQueries(string siteid, int year, List<SaleResult> sales)
		{
			for (int i = 0; i < 12; i++)
			{
				DateTime startdate = new DateTime(year, i + 1, 1);
				// Last day of the month, computed as the first of the next month minus one day.
				DateTime enddate = startdate.AddMonths(1).AddDays(-1);
				ExecuteSaleQuery(siteid, startdate, enddate, sales);
				
			}
		}
		
		void ExecuteSaleQuery(string siteid, DateTime startdate, DateTime enddate, List<SaleResult> sales)
		{
			var tqresult = new SaleResult();
			tqresult.startDate = Localize.formatApiDate(startdate);
			tqresult.endDate = Localize.formatApiDate(enddate);

			// A period starting after GastroToday gets an empty SaleRecord spanning its dates and
			// is neither counted nor requested.
			if (startdate.CompareTo(app.AppSettings.GastroToday) > 0)
			{
				var s = new SaleRecord ();
				s.startdate = startdate;
				s.enddate = enddate;
				tqresult.sale = s;
				sales.Add (tqresult);
				return;
			} else
			sales.Add(tqresult);
			
			this.remaining++;

			// A period that runs past GastroToday is requested only up to GastroToday, while the
			// placeholder keeps its full end date.
			if (enddate.CompareTo (app.AppSettings.GastroToday) > 0) {
				this.dataProvider.QuerySales(siteid, tqresult.startDate,
					Localize.formatApiDate(app.AppSettings.GastroToday),cancellationToken.Token)
					.ContinueWith (HandleQuerySalesResult);
			} else
				
			this.dataProvider.QuerySales(siteid, tqresult.startDate, tqresult.endDate, cancellationToken.Token)
				.ContinueWith(HandleQuerySalesResult);
 		}

		
		void HandleQuerySalesResult(Task<SaleResult> taskSaleResult)
		{
			lock (this)
			{
				var saleResult = taskSaleResult.Result;
				if (saleResult.status != DataResult.Status.Ok && this.status == DataResult.Status.Ok)
				{
					this.status = saleResult.status;
				}
				// A reply is looked up by start date, first in data and then in compareData. The
				// start dates of the two periods differ, so each reply lands in its own slot and
				// both lists keep request order.
				var item = this.data.FirstOrDefault(i => i.startDate == saleResult.startDate);
				if (item == null) {
					item = this.compareData.FirstOrDefault (i => i.startDate == saleResult.startDate);
				}
				if (item != null)
				{
					item.sale = saleResult.sale;
				}

				finished++;
				remaining--;
				
				if (listener != null)
				{
					FireQuerySalesProgress(listener, finished, remaining);
				}
				
				if (remaining == 0)
				{
					FinishSaleQuery();
				}
			}
		}	
		
		void FinishSaleQuery()
		{
			this.cancellationToken.Dispose();
			cancellationToken = null;
			this.dataProvider = null;
			
			if (listener != null)
			{
				// One SaleRecord per requested slot, with future slots included as their empty
				// placeholders.
				var sales = new List<SaleRecord> (data.Count);
				foreach (var d in data)
				{
					sales.Add (d.sale);
				}
				var salesC = new List<SaleRecord> (compareData.Count);
				foreach (var d in compareData)
				{
					salesC.Add (d.sale);
				}
				var statuscode = this.status;
				var lst = listener;
				var siteID = siteid;
				var date = startDate;
				var revP = reviewPeriod;
				
				Device.BeginInvokeOnMainThread(() =>
			        lst.QuerySalesResult(statuscode, siteID, date, revP, sales, salesC));
			}
		}
		
		void FireQuerySalesProgress(QuerySalesListener listener, int finished, int remaining)
		{
			Device.BeginInvokeOnMainThread(() => listener.QuerySalesProgress(finished, remaining));
		}
		
		// Return true if there is a query to cancel
		public bool cancel()
		{
			// Returns false once a finish method has disposed and nulled the token.
			lock (this)
			{
				if (cancellationToken == null)
				{
					return false;
				}
				cancellationToken.Cancel ();
				return true;
			}
		}
	}
}
