/*
 * Adds sales columns and captions to the shared chart-and-grid page in ColumnChartGridBasePage.
 * CreateColumns appends three columns to the base set, and CreateRecord fills the matching First,
 * Second and Third fields of each row from SaleRecord data. The caption follows the current review
 * period.
 */
using ManagerAPP.GlobalizationHandler.Languages;
using ManagerAPP.Model;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;

namespace ManagerAPP
{
    public class SalesPeriodPage : ColumnChartGridBasePage
    {
        public SalesPeriodPage(int pageIndex, bool addTile = false)
            : base("SalesPeriodPage", pageIndex, addTile)
        {
            captionFirstLine = AppResources.sales;
        }

        protected override Columns CreateColumns()
        {
            var gridColumns = base.CreateColumns();
            // First and Second hold the receipts of the shown period and of the comparison period.
            // They are right-aligned with no format string, while Third uses "F0" and centre
            // alignment, so the invoice count shows with no decimals.
            gridColumns.Add(ChartGridViewModel.CreateGridColumn(getTitlePrimaryColumn(), nameof(ChartGridViewModel.Record.First), null, TextAlignment.End, 0, true, false));
            gridColumns.Add(ChartGridViewModel.CreateGridColumn(getTitleComparisonColumn(), nameof(ChartGridViewModel.Record.Second), null, TextAlignment.End, 0, true, false));
            gridColumns.Add(ChartGridViewModel.CreateGridColumn(AppResources.invoices, nameof(ChartGridViewModel.Record.Third), "F0", TextAlignment.Center, 0, false, false));
            return gridColumns;
        }

        protected override ChartGridViewModel.Record CreateRecord(SaleRecord data, SaleRecord compareData)
        {
            ChartGridViewModel.Record record = base.CreateRecord(data, compareData);
            record.First = data.receipts;
            // With no comparison data, Second is left at whatever base.CreateRecord set, and only
            // First and Third come from this method.
            if(compareData != null)
            {
                record.Second = compareData.receipts;
            }
            record.Third = data.invoices;
            return record;
        }

        protected override string getCaptionFirstLine()
        {
            if (this.reviewPeriod == ReviewPeriod.DAY)
            {
                return AppResources.dailySales;
            }
            else if (this.reviewPeriod == ReviewPeriod.WEEK)
            {
                return AppResources.weeklySales;
            }
            else if (this.reviewPeriod == ReviewPeriod.MONTH)
            {
                return AppResources.monthlySales;
            }
            else if (this.reviewPeriod == ReviewPeriod.YEAR)
            {
                return AppResources.yearlySales;
            }

            // Any review period other than the four listed falls back to the base caption.
            return base.getCaptionFirstLine();
        }
    }
}
