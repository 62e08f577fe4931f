/*
 * Fetches clerk sales for one site, either for a day or for the Monday-to-Sunday week containing a
 * date, and hands the combined result to a listener on the UI thread. QueryClerksSale resets the
 * shared counters, then starts one asynchronous data-provider query per non-future day. Each
 * continuation takes the lock, stores its day's clerks and decrements remaining. The last one to
 * finish builds the listener's record list. A single-clerk day query instead goes to
 * HandleDayQuerySalesResult, which reports on its own.
 */
using ManagerAPP.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ManagerAPP
{
	class ClerkSalesHelper
	{
		/// <summary>
		/// Optional; when null, queries still run, but no progress or result is reported.
		/// </summary>
		ClerkSalesListener listener;
		private CancellationTokenSource cancellationToken;
		private List<SiteClerkSalesResult> data;
		private DataProvider dataProvider;
		/// <summary>
		/// Per-query counters of completed and outstanding provider calls; QueryClerksSale resets
		/// both to zero before dispatching.
		/// </summary>
		private int finished = 0;
		private int remaining = Int32.MaxValue;
		/// <summary>
		/// Keeps the first non-Ok status returned by any day's query; later errors do not overwrite
		/// it.
		/// </summary>
		private DataResult.Status status = DataResult.Status.Ok;
		App app = Application.Current as App;

		private ReviewPeriod reviewPeriod;
		string startDate;
		string siteid;
		string clerkid;

		public ClerkSalesHelper(ClerkSalesListener listener = null)
		{
			this.listener = listener;
		}

		public void QueryClerksSale(string siteid, string clerkid, string startdate, ReviewPeriod reviewPeriod)
		{
			data = null;
			finished = 0;
			remaining = 0;
			status = DataResult.Status.Ok;
			this.startDate = startdate;

			this.siteid = siteid;
			this.reviewPeriod = reviewPeriod;
			this.clerkid = clerkid;
			cancellationToken = new CancellationTokenSource();
			DateTime startDate = Localize.parseApiDate(startdate);
			dataProvider = ((App)Xamarin.Forms.Application.Current).dataProvider;
			data = new List<SiteClerkSalesResult>();
			// The lock is held while every query is dispatched, so no continuation can decrement
			// remaining to zero before the full count is in place. If every day is in the future,
			// remaining stays 0 and the result is finished here.
			lock (this)
			{
				if (reviewPeriod == ReviewPeriod.DAY)
				{
					if (clerkid == null)
					{
						ExecuteQuery(siteid, clerkid, startDate, data);
					}
					else
					{
						ExecuteDayQuery(siteid, clerkid, startDate);
					}
				}
				else if (reviewPeriod == ReviewPeriod.WEEK)
				{
					ExecuteWeekQueries(siteid, clerkid, startDate, data);
				}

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

		private void ExecuteDayQuery(string siteid, string clerkid, DateTime startdate)
		{
			// Counting this call keeps remaining at 1, so the caller's remaining == 0 check does
			// not finish the query; HandleDayQuerySalesResult reports instead.
			remaining++;
			string wrkDate = Localize.formatApiDate(startdate);
			if (startdate.CompareTo(app.AppSettings.GastroToday) > 0)
			{
				// A future day is not queried; a task yielding null still goes through the
				// handler, which treats null as no sales.
				Task.Run(() => ((DayClerkSalesResult)null)).ContinueWith(HandleDayQuerySalesResult);
				return;
			}
			else
			{
				dataProvider.QueryDayClerkSales(siteid, clerkid, wrkDate, cancellationToken.Token)
				    .ContinueWith(HandleDayQuerySalesResult);
			}
		}

		private void ExecuteWeekQueries(string siteid, string clerkid, DateTime startdate, List<SiteClerkSalesResult> sales)
		{
			// Steps back to the week's Monday, for example three days from a Thursday, then
			// queries seven consecutive days.
			while (startdate.DayOfWeek != DayOfWeek.Monday)
			{
				startdate = startdate.AddDays(-1);
			}
			for (int day = 0; day < 7; day++)
			{
				DateTime wrkDate = startdate.AddDays(day);
				ExecuteQuery(siteid, clerkid, wrkDate, sales);
			}
		}

		private void ExecuteQuery(string siteid, string clerkid, DateTime startdate, List<SiteClerkSalesResult> sales)
		{
			SiteClerkSalesResult siteSaleResult = new SiteClerkSalesResult();
			siteSaleResult.date = Localize.formatApiDate(startdate);
			// Ikke spørg for fremtidige dage
			if (startdate.CompareTo(app.AppSettings.GastroToday) > 0)
			{
				siteSaleResult.clerks = new List<ClerkSaleRecord>();
				sales.Add(siteSaleResult);
			}
			else
			{
				// The entry is added before the query starts, so HandleQuerySalesResult can find
				// it by date and fill in its clerks.
				sales.Add(siteSaleResult);
				remaining++;
				if (clerkid == null)
				{
					dataProvider.QueryClerksSale(siteid, siteSaleResult.date, cancellationToken.Token)
						.ContinueWith(HandleQuerySalesResult);
				}
				else
				{
					dataProvider.QueryClerkSale(siteid, clerkid, siteSaleResult.date, cancellationToken.Token)
						.ContinueWith(HandleQuerySalesResult);
				}
			}
		}

		private void HandleDayQuerySalesResult(Task<DayClerkSalesResult> taskSaleResult)
		{
			lock (this)
			{
				DayClerkSalesResult saleResult = taskSaleResult.Result;
				if (saleResult != null && saleResult.status != DataResult.Status.Ok && status == DataResult.Status.Ok)
				{
					status = saleResult.status;
				}
				finished++;
				remaining--;
				if (listener != null)
				{
					FireQuerySalesProgress(listener, finished, remaining);
				}
				cancellationToken.Dispose();
				cancellationToken = null;
				dataProvider = null;

				if (listener != null)
				{
					// Sæt evt. manglende timer til med 0
					DataResult.Status statusTmp = status;
					ClerkSalesListener listenerTmp = listener;
					string siteidTmp = siteid;
					string clerkidTmp = clerkid;
					string startDateTmp = startDate;
					DateTime startdate = Localize.parseApiDate(startDate);
					ReviewPeriod reviewPeriodTmp = reviewPeriod;
					List<ClerkSaleRecord> clerksaleTmp = new List<ClerkSaleRecord>();
					int hour = -1;
					// Gaps between recorded hours are filled with empty records. Sales at 10 and
					// 13 yield 10, 11, 12 and 13. Hours before the first sale and after the last
					// are not added.
					foreach (ClerkSaleRecord clerksale in (saleResult != null ? saleResult.sales : null) ?? clerksaleTmp)
					{
						if (hour == -1)
							hour = clerksale.startdate.Hour - 1;
						hour++;
						while (hour < clerksale.startdate.Hour)
						{
							ClerkSaleRecord saleRecord = new ClerkSaleRecord();
							saleRecord.clerkid = clerkidTmp;
							saleRecord.startdate = startdate.AddHours(hour++);
							saleRecord.enddate = saleRecord.startdate;
							clerksaleTmp.Add(saleRecord);
						}
						clerksaleTmp.Add(clerksale);
					}
					data = null;
					Device.BeginInvokeOnMainThread(() =>
						listenerTmp.QueryClerkSalesResult(statusTmp, siteidTmp, clerkidTmp, startDateTmp, reviewPeriodTmp, clerksaleTmp)
					);
				}
			}
		}

		private void HandleQuerySalesResult(Task<SiteClerkSalesResult> taskSaleResult)
		{
			lock (this)
			{
				SiteClerkSalesResult saleResult = taskSaleResult.Result;
				if (saleResult.status != DataResult.Status.Ok && status == DataResult.Status.Ok)
				{
					status = saleResult.status;
				}
				// Matches the response to its pre-added entry by date string; if no entry matches,
				// the response's clerks are dropped, though it still counts as finished.
				SiteClerkSalesResult siteResult = data.FirstOrDefault(item => item.date == saleResult.date);
				if (siteResult != null)
				{
					siteResult.clerks = saleResult.clerks;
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

		private void FinishSaleQuery()
		{
			// Disposing and nulling the token makes cancel() return false from now on.
			cancellationToken.Dispose();
			cancellationToken = null;
			dataProvider = null;

			if (listener != null)
			{
				List<ClerkSaleRecord> sales;
				// Fields are copied to locals because the main-thread lambda would otherwise read
				// them later, after a new QueryClerksSale may have overwritten them.
				DataResult.Status statusTmp = status;
				ClerkSalesListener listenerTmp = listener;
				string siteidTmp = siteid;
				string startDateTmp = startDate;
				ReviewPeriod reviewPeriodTmp = reviewPeriod;
				string clerkidTmp = clerkid;
				if (clerkid == null)
				{
					sales = CreateClerksSaleRecords();
				}
				else
				{
					sales = CreateClerkSaleRecords();
				}
				data = null;
				Device.BeginInvokeOnMainThread(() =>
					listenerTmp.QueryClerkSalesResult(statusTmp, siteidTmp, clerkidTmp, startDateTmp, reviewPeriodTmp, sales)
				);
			}
		}

		/// <summary>
		/// Merges all days into one record per clerk, summing invoices and receipts across the
		/// period. For example, 3 invoices on Monday and 2 on Tuesday give 5. Start and end dates
		/// come from the first and last day entries.
		/// </summary>
		private List<ClerkSaleRecord> CreateClerksSaleRecords()
		{
			List<ClerkSaleRecord> sales = new List<ClerkSaleRecord>();

			DateTime startdate = Localize.parseApiDate(data.FirstOrDefault().date);
			DateTime enddate = Localize.parseApiDate(data.LastOrDefault().date);

			foreach (SiteClerkSalesResult dayResult in data)
			{
				foreach (ClerkSaleRecord item in dayResult.clerks)
				{
					ClerkSaleRecord record = sales.FirstOrDefault(r=>r.clerkid == item.clerkid);
					if (record == null)
					{
						record = new ClerkSaleRecord();
						record.clerkid = item.clerkid;
						record.startdate = startdate;
						record.enddate = enddate;
						record.operators = 1;
						sales.Add(record);
					}
				    record.invoices += item.invoices;
				    record.receipts += item.receipts;
				}
			}
			return sales;
		}

		/// <summary>
		/// Produces one record per day for the single clerk: the day's first record, or an empty
		/// one dated that day.
		/// </summary>
		private List<ClerkSaleRecord> CreateClerkSaleRecords()
		{
			List<ClerkSaleRecord> sales = new List<ClerkSaleRecord>(data.Count);
			foreach (SiteClerkSalesResult dayResult in data)
			{
				ClerkSaleRecord item = dayResult.clerks.FirstOrDefault();
				if (item == null)
				{
					item = new ClerkSaleRecord();
					item.clerkid = clerkid;
					item.startdate = Localize.parseApiDate(dayResult.date);
					item.enddate = item.startdate;
				}
				sales.Add(item);
			}
			return sales;
		}

		private void FireQuerySalesProgress(ClerkSalesListener listener, int finished, int remaining)
		{
			Device.BeginInvokeOnMainThread(() =>
				listener.QueryClerkSalesProgress(finished, remaining)
			);
		}

		/// <summary>
		/// Returns true only while a query still owns a token; calling it before any query, or
		/// after completion, returns false.
		/// </summary>
		public bool cancel()
		{
			lock (this)
			{
				if (cancellationToken == null)
				{
					return false;
				}
				else
				{
					cancellationToken.Cancel();
					return true;
				}
			}
		}
	}
}
