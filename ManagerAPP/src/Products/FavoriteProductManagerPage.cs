/*
 * Wraps a FavoritProductManager view for the given PluDetail list in a page, hiding the menu bar
 * and removing content padding.
 */
using ManagerAPP.Model.ObvivoDTO.Sales;
using System.Collections.Generic;
using Xamarin.Forms;

namespace ManagerAPP.Products
{
    internal class FavoriteProductManagerPage : BasePage
    {
        public FavoriteProductManagerPage(List<PluDetail> list) : base("FavoriteProduct")
        {
            MenuBar.IsVisible = false;
            MainContent.Padding = 0;

            // The caller's list goes straight to the view.
            SetContent(new FavoritProductManager(list));
        }
    }
}
