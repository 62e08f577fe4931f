/*
 * Defines two chart-and-grid pages that show average receipts per period: one divides by invoices,
 * the other by operators. Each page adds three columns to the base set: the primary average, the
 * comparison average and the raw count. CreateRecord then fills the matching record fields from
 * the period's data and the optional comparison data.
 */
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using ManagerAPP.Model;
using ManagerAPP.GlobalizationHandler.Languages;
using ManagerAPP.Model.ObvivoDataManager;

namespace ManagerAPP
{
    public class AvgSalesInvoicePeriodPage : ColumnChartGridBasePage
    {
        public AvgSalesInvoicePeriodPage(int pageIndex)
        : base("AvgSalesInvoicePeriodPage", pageIndex, false)
        {
            captionFirstLine = AppResources.AvgSalesInvoicePeriodPage_headline;
        }

        protected override Columns CreateColumns()
        {
            var cols = base.CreateColumns();
            // The column keys First, Second and Third match the record members set in
            // CreateRecord; the count column uses the "F0" format.
            cols.Add(ChartGridViewModel.CreateGridColumn(getTitlePrimaryColumn(), "First", null, TextAlignment.End, 0, true));
            cols.Add(ChartGridViewModel.CreateGridColumn(getTitleComparisonColumn(), "Second", null, TextAlignment.End, 0, true));
            cols.Add(ChartGridViewModel.CreateGridColumn(AppResources.invoices, "Third", "F0", TextAlignment.Center, 0));
            return cols;
        }

        protected override ChartGridViewModel.Record CreateRecord(SaleRecord data, SaleRecord compareData)
        {

            ChartGridViewModel.Record record = base.CreateRecord(data, compareData);

            // Average per invoice, computed in floating point. With no invoices the raw receipts
            // are used, so 1200 over 40 invoices gives 30, and 1200 over 0 invoices gives 1200.
            record.First = data.invoices > 0 ? (data.receipts / (double)data.invoices) : data.receipts;
            // Without comparison data, Second keeps whatever the base record set.
            if (compareData != null)
            {
                record.Second = compareData.invoices > 0 ? (compareData.receipts / (double)compareData.invoices) : compareData.receipts;
            }
            record.Third = data.invoices;
            return record;
        }

    }

    public class AvgSalesOperatorPeriodPage : ColumnChartGridBasePage
    {
        public AvgSalesOperatorPeriodPage(int pageIndex)
        : base("AvgSalesOperatorPeriodPage", pageIndex, false)
        {
            captionFirstLine = AppResources.AvgSalesOperatorPeriodPage_headline;
        }

        protected override Columns CreateColumns()
        {
            var cols = base.CreateColumns();
            cols.Add(ChartGridViewModel.CreateGridColumn(getTitlePrimaryColumn(), "First", null, TextAlignment.End, 0, true));
            cols.Add(ChartGridViewModel.CreateGridColumn(getTitleComparisonColumn(), "Second", null, TextAlignment.End, 0, true));
            cols.Add(ChartGridViewModel.CreateGridColumn(AppResources.operators, "Third", "F0", TextAlignment.Center, 0));
            return cols;
        }

        protected override ChartGridViewModel.Record CreateRecord(SaleRecord data, SaleRecord compareData)
        {

            ChartGridViewModel.Record record = base.CreateRecord(data, compareData);

            // Same rule per operator: 900 receipts over 3 operators gives 300, and with no
            // operators the receipts are used as they are.
            record.First = data.operators > 0 ? (data.receipts / (double)data.operators) : data.receipts;
            if (compareData != null)
            {
                record.Second = compareData.operators > 0 ? (compareData.receipts / (double)compareData.operators) : compareData.receipts;
            }
            record.Third = data.operators;
            return record;
        }

    }


}
