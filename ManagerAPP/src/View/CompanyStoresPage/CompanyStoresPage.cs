/*
 * A BasePage that puts a CompanyStoresView in its centre tile under a company menu bar, on the
 * S100 background.
 */
using Xamarin.Forms;

namespace ManagerAPP
{
    public class CompanyStoresPage : BasePage
    {
        public CompanyStoresPage() : base("StoresPage")
        {
            Content.BackgroundColor = AppColor.S100;
            MenuBar.BindingContext = new CompanyMenuBarViewModel("mbCompanySitesList");

            AddTile(new CompanyStoresView(), TilePosition.Center);
        }
    }
}
