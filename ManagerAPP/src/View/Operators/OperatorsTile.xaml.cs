/*
 * A Xamarin.Forms tile view that exposes its XAML-defined data grid and chart, then restyles the
 * grid with a custom style and 30-unit header rows.
 */
using Syncfusion.SfChart.XForms;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;

namespace ManagerAPP
{
    public partial class OperatorsTile : ContentView, ITile
    {
        public SfDataGrid DataGrid { get { return dataGrid; } }

        public SfChart Chart { get { return this.chart; } }

        public OperatorsTile()
        {
            InitializeComponent();
            // This must follow InitializeComponent, because that call creates dataGrid.
            this.dataGrid.GridStyle = new ChartGridViewModel.CustomDataGridStyle();
            this.dataGrid.HeaderRowHeight = 30;
        }

        /// <summary>
        /// Attaching and detaching do nothing, so the tile keeps no state tied to a page.
        /// </summary>
        public void TileAttached(BasePage page)
        {
        }

        public void TileDetached(BasePage page)
        {
        }
    }
}
