/*
 * A tile view that exposes its grid and chart, both declared in XAML, through read-only properties
 * and gives the grid a custom style and a 30-unit header row when built; its attach and detach
 * hooks do nothing.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ManagerAPP
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class OpenInvoicesTile : ContentView, ITile
    {
        public Syncfusion.SfDataGrid.XForms.SfDataGrid DataGrid
        {
            get
            {
                return dataGrid;
            }
        }
        public Syncfusion.SfChart.XForms.SfChart Chart
        {
            get
            {
                return chart;
            }
        }

        public OpenInvoicesTile()
        {
            // This must run first, because it creates dataGrid; styling the grid before it would
            // find no grid.
            this.InitializeComponent();

            dataGrid.GridStyle = new ChartGridViewModel.CustomDataGridStyle();
            dataGrid.HeaderRowHeight = 30;
        }
        public void TileAttached(BasePage page)
        {
        }

        public void TileDetached(BasePage page)
        {
        }
    }

}
