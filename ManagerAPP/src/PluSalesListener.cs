/*
 * Declares two callbacks for a Plu sales query: one takes finished and remaining counts, and one
 * takes a status, the query's site, Plu number, start date and period, and the records.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ManagerAPP
{
    /* Callback interface for getting Data from Server */
    public interface PluSalesListener
    {
        void QueryPluSalesProgress(int finished, int remaining);
        void QueryPluSalesResult(DataResult.Status status, String siteid, String pluno, String startdate, ReviewPeriod reviewPeriod, List<Model.PluSaleRecord> data);
    }

}
