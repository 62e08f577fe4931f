/*
 * Wraps an XAML-defined grid and chart as a tile, styling the grid with a custom style and 30-unit
 * headers, and does nothing on attach or detach.
 */
using Xamarin.Forms;
using Syncfusion.SfDataGrid.XForms;

namespace ManagerAPP
{
    public partial class CompanyProductTile : ContentView, ITile
    {
        public SfDataGrid DataGrid => dataGrid;
        public Syncfusion.SfChart.XForms.SfChart Chart => chart;
        public CompanyProductTile()
        {
            // This must run first, because the grid field is only set once the XAML has loaded.
            InitializeComponent();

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
