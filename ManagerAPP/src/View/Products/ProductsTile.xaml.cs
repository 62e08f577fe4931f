/*
 * A Xamarin.Forms view that exposes its XAML-declared data grid and chart and styles the grid once
 * built; its tile hooks do nothing.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ManagerAPP {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ProductsTile : ContentView, ITile {
		public Syncfusion.SfDataGrid.XForms.SfDataGrid DataGrid => dataGrid;
		public Syncfusion.SfChart.XForms.SfChart Chart => chart;
		public ProductsTile () {
			InitializeComponent();
			// Must follow InitializeComponent, which assigns dataGrid.
			dataGrid.GridStyle = new ChartGridViewModel.CustomDataGridStyle ();
			dataGrid.HeaderRowHeight = 30;
		}

		public void TileAttached(BasePage page) {
		}

		public void TileDetached(BasePage page) {
		}
	}
}
