/*
 * Builds the XAML layout, then binds it to a new MissingProductViewModel instance.
 */
using ManagerAPP.ViewModel;

using Xamarin.Forms;

namespace ManagerAPP.Products
{
	public partial class FavoriteNewProductView : ContentView
	{
		public FavoriteNewProductView()
		{
			InitializeComponent();
			BindingContext = new MissingProductViewModel();
		}
	}
}
