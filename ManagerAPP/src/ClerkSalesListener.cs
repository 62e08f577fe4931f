/*
 * Declares two callbacks for a clerk sales query: one takes finished and remaining counts, and one
 * takes a status, the query's site, clerk, start date and period, and the clerk sale records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ManagerAPP.Model;

namespace ManagerAPP
{
    /* Callback interface for getting Data from Server */
    public interface ClerkSalesListener
    {
        void QueryClerkSalesProgress(int finished, int remaining);
        void QueryClerkSalesResult(DataResult.Status status, String siteid, String clerkid, String startdate, ReviewPeriod reviewPeriod, List<ClerkSaleRecord> data);
    }

}
