/*
 * Loads PLU sales for a site, a single PLU or a company-wide PLU, for one day or a
 * Monday-to-Sunday week, by issuing one asynchronous data-provider request per day up to
 * GastroToday. QueryPluSales resets the shared state and counts each issued request in remaining,
 * and each continuation decrements it under lock(this). The reply that brings remaining to zero
 * calls FinishSaleQuery, which aggregates the collected days and posts the result to the listener
 * on the main thread. A single-PLU, single-site day query instead goes through ExecuteDayQuery and
 * finishDayQuery, which return an hourly breakdown. cancel signals the shared token while a query
 * is pending.
 */
namespace ManagerAPP
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading;
	using System.Threading.Tasks;
	
	using Xamarin.Forms;
	
	using ManagerAPP.Model;
	
	class PluSalesHelper
	{
		PluSalesListener listener;
		CancellationTokenSource cancellationToken;
		/// <summary>
		/// One entry per requested day, in request order; replies are matched into it by date, and
		/// it is cleared once results are handed off.
		/// </summary>
		List<PluSalesResult> data;
		
		DataProvider dataProvider;
		App app = Application.Current as App;
		/// <summary>
		/// finished and remaining count completed and outstanding provider requests; remaining
		/// reaching zero marks the query as done.
		/// </summary>
		int finished;
		int remaining = int.MaxValue;
		ReviewPeriod reviewPeriod;
		/// <summary>
		/// Holds the first non-Ok status reported by any reply; later failures do not overwrite it.
		/// </summary>
		DataResult.Status status = DataResult.Status.Ok;
		string startDate;
		string siteid, pluno;
		
		public PluSalesHelper(PluSalesListener listener = null)
		{
			this.listener = listener;
		}
	
		public void QueryPluSales(string siteid, string pluno, string startdate, ReviewPeriod reviewPeriod)
		{
			this.data = null;
			this.finished = 0;
			this.remaining = 0;
			this.status = DataResult.Status.Ok;
			this.startDate = startdate;
			this.siteid = siteid;
			this.reviewPeriod = reviewPeriod;
			this.pluno = pluno;
			
			cancellationToken = new CancellationTokenSource();
			
			DateTime date = Localize.parseApiDate(startdate);
	
			dataProvider = ((App)Application.Current).dataProvider;
			
			data = new List<PluSalesResult>();
			// The lock is held while requests are issued, so no continuation can bring remaining
			// to zero before every request has been counted.
			lock (this)
			{
				if (reviewPeriod == ReviewPeriod.DAY)
				{
					// A null pluno means all PLUs of a site, and the "__company__" site id means
					// one PLU across sites; both go through the per-day aggregation path, and only
					// a single PLU at one site gets the hourly breakdown.
					if (pluno == null || siteid == "__company__")
					{
						ExecuteQuery(siteid, pluno, date, data);
					} else
						ExecuteDayQuery(siteid, pluno, date);
				}
				else if (reviewPeriod == ReviewPeriod.WEEK)
				{
					ExecuteWeekQueries(siteid, pluno, date, data);
				}

				if (listener != null)
				{
					FireQuerySalesProgress(listener, finished, remaining);
				}
				// Zero here means every requested day lies after GastroToday, so no reply will
				// arrive to finish the query.
				if (remaining == 0)
				{
					FinishSaleQuery();
				}
			}
		}
		
		void ExecuteDayQuery(string siteid, string pluno, DateTime startdate)
		{
			this.remaining++;

			string date = Localize.formatApiDate(startdate);
			// No request is made for a day after GastroToday, but a null result is still routed
			// through the same handler, so the counter is balanced and the listener gets an empty
			// hourly list.
			if (startdate.CompareTo(app.AppSettings.GastroToday) > 0)
			{
				Task.Run(() => (DayPluSalesResult)null)
					.ContinueWith(HandleDayQuerySalesResult);
			} else
			this.dataProvider.QueryDayPluSales(siteid, pluno, date, cancellationToken.Token)
				.ContinueWith(HandleDayQuerySalesResult);
		}
		

		
		void ExecuteWeekQueries(string siteid, string pluno, DateTime startdate, List<PluSalesResult> PluSales)
		{
			
			// Steps back to the Monday on or before the start date; a Thursday, for example, moves
			// back three days.
			for (; startdate.DayOfWeek != DayOfWeek.Monday; startdate = startdate.AddDays(-1))
			{ }
			
			for (int i = 0; i < 7; i++)
			{
				DateTime date = startdate.AddDays(i);
				ExecuteQuery(siteid, pluno, date, PluSales);
				
			}
		}
		
		void ExecuteQuery(string siteid, string pluno, DateTime startdate, List<PluSalesResult> sales)
		{
			PluSalesResult tqresult = new PluSalesResult();
			tqresult.date = Localize.formatApiDate(startdate);

			// Future days get an empty plus list and are not counted in remaining, so nothing
			// waits for them.
			if (startdate.CompareTo(app.AppSettings.GastroToday) > 0)
			{
				tqresult.plus = new List<PluSaleRecord>();
				sales.Add (tqresult);
				return;
			} else
				sales.Add (tqresult);
			this.remaining++;
	
			if (pluno == null)
				this.dataProvider.QueryPluSales(siteid, tqresult.date, cancellationToken.Token)
					.ContinueWith(HandleQuerySalesResult);
			else {
				if (siteid == "__company__")
					this.dataProvider.QueryCompanyPluSales(pluno, tqresult.date, cancellationToken.Token)
					.ContinueWith(HandleQuerySalesResult);
				else
				this.dataProvider.QueryPluSales(siteid, pluno, tqresult.date, cancellationToken.Token)
					.ContinueWith(HandleQuerySalesResult);
			}
		}
		
		void HandleDayQuerySalesResult(Task<DayPluSalesResult> taskSaleResult)
		{
			lock (this)
			{
				var saleResult = taskSaleResult.Result;
				// saleResult is null for a future day, which leaves status unchanged.
				if (saleResult != null && saleResult.status != DataResult.Status.Ok && this.status == DataResult.Status.Ok)
				{
					this.status = saleResult.status;
				}

				finished++;
				remaining--;
				
				if (listener != null) {
					FireQuerySalesProgress (listener, finished, remaining);
				}
				// Called on every reply because the day path issues exactly one request.
				finishDayQuery(saleResult);
			}	
		}	
		
		void finishDayQuery(DayPluSalesResult dayData)
		{
			// Disposing and nulling the token makes cancel return false from here on.
			cancellationToken.Dispose();
			cancellationToken = null;
			dataProvider = null;
			
			if (listener != null)
			{
				var statuscode = this.status;
				var pluslistener = listener;
				var siteID = siteid;
				var plu = pluno;
				var dateS = startDate;
				var date = Localize.parseApiDate(startDate);
				var revP = reviewPeriod;
				var outsales = new List<PluSaleRecord>();
				
				IEnumerable<PluSaleRecord> sales = outsales;
				if (dayData != null && dayData.plus != null)
					sales = dayData.plus;

				// Fills missing hours between sale hours with empty records dated at startDate
				// plus that hour. The first sale only seeds lastHour to its hour minus one, so
				// nothing is inserted before it. Example: sales at hours 9 and 12 give 9, empty
				// 10, empty 11, 12.
				int lastHour = -1;
				
				foreach(var sale in sales) {
					int hour = sale.date.Hour;
					if (lastHour == -1)
						lastHour = hour - 1;
					for (lastHour++; lastHour < hour; lastHour++) {
						var ss = new PluSaleRecord ();
						ss.pluno = plu;
						ss.date = date.AddHours(lastHour);
						outsales.Add (ss);
					}
					
					outsales.Add (sale);
					
				}
				
				data = null;
				Device.BeginInvokeOnMainThread(() =>
			        pluslistener.QueryPluSalesResult(statuscode, siteID, plu, dateS, revP, outsales));
			}
		}	
		
		void HandleQuerySalesResult(Task<PluSalesResult> taskSaleResult)
		{
			lock (this)
			{
				var saleResult = taskSaleResult.Result;
				
				if (saleResult.status != DataResult.Status.Ok && this.status == DataResult.Status.Ok)
				{
					this.status = saleResult.status;
				}

				// Replies are matched to their placeholder by date string, so the final list keeps
				// request order whatever order the replies arrive in.
				var item = this.data.FirstOrDefault(i => i.date == saleResult.date);
				if (item != null)
				{
					item.plus = saleResult.plus;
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
				var statuscode = this.status;
				var pluslistener = listener;
				var siteID = siteid;
				var dateS = startDate;
				var revP = reviewPeriod;
				var plu = pluno;	
				List<PluSaleRecord> sales;
				// Picks the aggregation by query shape: per PLU when all PLUs were requested, per
				// site for a company-wide PLU, and otherwise one record per day.
				if (pluno == null)
					sales = CreatePlusSaleRecords ();
				else if (siteid == "__company__")
					sales = CreateSitesSaleRecords ();
				else
					sales = CreatePluSaleRecords ();
				
				// The lambda captures the local sales list, so clearing data does not change what
				// the listener receives.
				data = null;
				Device.BeginInvokeOnMainThread(() =>
			        pluslistener.QueryPluSalesResult(statuscode, siteID, plu, dateS, revP, sales));
			}
		}
		
		List<PluSaleRecord>	CreatePlusSaleRecords() {
			var sales = new List<PluSaleRecord>();
			
			// Every aggregated record is dated with the first requested day.
			var date = Localize.parseApiDate(data.FirstOrDefault().date);
			var enddate = Localize.parseApiDate(data.LastOrDefault().date);

			foreach (var s in data)
			{
				foreach (var item in s.plus) {
					// Sums quantity and sales across all days per pluno; for example, 3 sold on
					// Monday and 2 on Tuesday give one record with quantity 5.
					var sale = sales.FirstOrDefault((r) => r.pluno == item.pluno );
					if (sale == null) {
						sale = new PluSaleRecord ();
						sale.pluno = item.pluno;
						sale.date = date;
						sale.pluname = item.pluname;
						sales.Add (sale);
					}
					sale.quantity += item.quantity;
					sale.sales += item.sales;
					
				}
     		}
			
			return sales;
		}
		
		List<PluSaleRecord>	CreateSitesSaleRecords() {
			var sales = new List<PluSaleRecord>();
			
			var date = Localize.parseApiDate(data.FirstOrDefault().date);
			var enddate = Localize.parseApiDate(data.LastOrDefault().date);

			foreach (var s in data)
			{
				foreach (var item in s.plus) {
					// Same summation as CreatePlusSaleRecords, keyed by siteid instead of pluno,
					// so each site gets one record.
					var sale = sales.FirstOrDefault((r) => r.siteid == item.siteid );
					if (sale == null) {
						sale = new PluSaleRecord ();
						sale.pluno = item.pluno;
						sale.date = date;
						sale.pluname = item.pluname;
						sale.siteid = item.siteid;
						sales.Add (sale);
					}
					sale.quantity += item.quantity;
					sale.sales += item.sales;
					
				}
     		}
			
			return sales;
		}
		
		List<PluSaleRecord> CreatePluSaleRecords() {
			var sales = new List<PluSaleRecord>(data.Count);
			
			foreach (var rec in data) {
				// Takes each day's first record, or a zero record for the requested pluno with an
				// empty name when the day has none, so the list has exactly one entry per day.
				var item = rec.plus.FirstOrDefault();
				if (item == null) {
					item = new PluSaleRecord ();
					item.pluno = this.pluno;
					item.date = Localize.parseApiDate(rec.date);
					item.pluname = "";
				}
				
				sales.Add (item);
			}
			
			
			return sales;
		}
		
		void FireQuerySalesProgress(PluSalesListener listener, int finished, int remaining)
		{
			// finished and remaining arrive as arguments, so the posted lambda reports their
			// values at call time rather than later field values.
			Device.BeginInvokeOnMainThread(() => listener.QueryPluSalesProgress(finished, remaining));
		}
		
		// Return true if there is a query to cancel
		public bool cancel()
		{
			// Both finish methods null the token while holding this same lock, so a completed
			// query returns false here.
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
