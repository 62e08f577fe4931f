/*
 * Hosts a data grid declared in XAML, gives it a custom grid style and a 30-unit header row, and
 * exposes it through a read-only property; the page attach and detach hooks do nothing.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Rect = Xamarin.Forms.Rectangle;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.SfChart.XForms;


namespace ManagerAPP
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ColumnChartGridTile : ITile
    {
        #region Fields
        /// <summary>
        /// Returns the grid instance itself, so changes made through it show in the tile.
        /// </summary>
        public SfDataGrid DataGrid { get { return dataGrid; } }
        #endregion


        #region Ctor
        public ColumnChartGridTile()
        {
            InitializeComponent();

            // Must follow InitializeComponent, which assigns the dataGrid field this line styles.
            dataGrid.GridStyle = new ChartGridViewModel.CustomDataGridStyle();
            dataGrid.HeaderRowHeight = 30;
        }
        #endregion


        #region Overrides
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
        }
        #endregion


        #region ITile Implementation
        public void TileAttached(BasePage page)
        {
        }
        public void TileDetached(BasePage page)
        {
        }
        #endregion
    }
}
