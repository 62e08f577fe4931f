/*
 * A tile view that exposes the data grid and chart from its XAML layout, styling the grid on
 * construction; its attach and detach hooks do nothing.
 */
using Xamarin.Forms;

using Syncfusion.SfDataGrid.XForms;
using Syncfusion.SfChart.XForms;

namespace ManagerAPP
{
    public partial class CompanyOpenInvoicesTile : ContentView, ITile
	{
		public SfDataGrid DataGrid
		{
			get { return this.dataGrid; }
		}
			
		public SfChart Chart
		{
			get { return this.chart; }
		}
			
		public CompanyOpenInvoicesTile()
		{
			InitializeComponent();
		    // This must follow InitializeComponent, which creates the grid.
		    dataGrid.GridStyle = new ChartGridViewModel.CustomDataGridStyle();
            DataGrid.HeaderRowHeight = 30;
		}

		public void TileAttached(BasePage page)
		{
		}

		public void TileDetached(BasePage page)
		{
		}
	}
}
