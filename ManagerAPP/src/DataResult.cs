/*
 * Result containers returned by data queries. Each one carries a status and a site id, and each
 * subclass adds the payload of one kind of query. ClerkSalesHelper reads the status of the day
 * results to decide the overall outcome.
 */
using ManagerAPP.Model;
using System.Collections.Generic;

namespace ManagerAPP
{
    public class DataResult
    {
        /// <summary>
        /// Ok and Unauthorized carry the HTTP status numbers 200 and 401. Canceled and NetworkError
        /// use -1 and 0.
        /// </summary>
        public enum Status
        {
            Canceled = -1,
            NetworkError = 0,
			Ok = 200,
			ServerError = 400,
			Unauthorized = 401
        }

		public Status status { get; set; }
		public string siteid { get; set; }
    }

	public class SaleResult : DataResult
	{
		public string startDate { get; set; }
		public string endDate { get; set; }
		public SaleRecord sale { get; set; }
	}

	public class DaySalesResult : DataResult
	{
		public string date { get; set; }
		public IEnumerable<SaleRecord> sales { get; set; }
	}

	public class SiteClerkSalesResult : DataResult
	{
		public string date { get; set; }
		/// <summary>
		/// Null until filled; a day that is never queried gets an empty list instead.
		/// </summary>
		public IEnumerable<ClerkSaleRecord> clerks { get; set; }
	}

	public class DayClerkSalesResult : DataResult
	{
		public string date { get; set; }
		public string clerkid { get; set; }
		public IEnumerable<ClerkSaleRecord> sales { get; set; }
	}

	public class PluSalesResult : DataResult
	{
		public string date { get; set; }
		public string pluno { get; set; }
		public IEnumerable<PluSaleRecord> plus { get; set; }
	}

	public class DayPluSalesResult : PluSalesResult
	{
	}
}
