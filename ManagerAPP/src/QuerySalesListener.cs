/*
 * Declares callbacks for a site sales query; alongside progress counts, the result carries both
 * the main sale records and a separate compare list.
 */
using ManagerAPP.Model;
using System;
using System.Collections.Generic;

namespace ManagerAPP
{
    public interface QuerySalesListener
    {
        void QuerySalesProgress(int finished, int remaining);
        void QuerySalesResult(DataResult.Status status, String siteid, String startdate, ReviewPeriod reviewPeriod, List<SaleRecord> data, List<SaleRecord> compareData);
    }
}
