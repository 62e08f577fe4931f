/*
 * Lets the user move products between a product list and a selected list, with a view model built
 * from the given list as binding context. Tapping a product moves it into the selected list, up to
 * ten items, and tapping a selected product moves it back. Both moves go through UpdateListView,
 * which keeps the destination ordered by name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Acr.UserDialogs;
using Syncfusion.SfDataGrid.XForms;
using Syncfusion.SfBusyIndicator.XForms;

using ManagerAPP.Model;
using ManagerAPP.Model.ObvivoDTO.Sales;
using ManagerAPP.ViewModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ManagerAPP.GlobalizationHandler.Languages;

namespace ManagerAPP.Products

{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FavoritProductManager : ContentView
    {

        private List<PluDetail> temp = new List<PluDetail>();
        private ProductSelectorViewModel _prdMV = null;
        
        public ListView LIST_SELECTED_PRODUCTS
        {
            get
            {
                return SelectedProducts;
            }
        }

        private SearchBar mySearchBar
        {
            get
            {
                return mSearchBar;
            }
        }
        
        public FavoritProductManager()
        {
            
        }

        /// <summary>
        /// InitializeComponent runs before the binding context is set, so the named controls exist.
        /// </summary>
        public FavoritProductManager(List<PluDetail> list)
        {
            temp = new List<PluDetail>();

            InitializeComponent();
            temp = list;

            BindingContext = _prdMV = new ProductSelectorViewModel(list);

            
        }

        private void Products_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // The count is checked before adding, so at most ten products end up selected; further
            // taps show a two-second toast instead.
            if (_prdMV.SelectedProduct.Count() < 10)
            {
                UpdateListView(_prdMV.ProductList, _prdMV.SelectedProduct, (PluRecord)e.Item);
                LIST_SELECTED_PRODUCTS.ScrollTo((PluRecord)e.Item, ScrollToPosition.Center, true);
                _prdMV.initializeButtons(false, true, true, _prdMV.SelectedProduct.Count());
            }
            else {
                // Literal backslash-n sequences in the resource text become real line breaks.
                UserDialogs.Instance.Toast(AppResources.productlimit.Replace("\\n", "\n"), TimeSpan.FromSeconds(2));
                
            }
        }


        private void SelectedProduct_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (_prdMV.SelectedProduct.Count() != 0)
            {
                UpdateListView(_prdMV.SelectedProduct, _prdMV.ProductList, (PluRecord)e.Item);
                _prdMV.initializeButtons(false, true, true, _prdMV.SelectedProduct.Count());
                // The returned product lands in ProductList, so during a search the current search
                // text is applied again to MainList.
                if (_prdMV.searchON)
                {
                        _prdMV.SearchIntoProducts(mSearchBar.Text, _prdMV.MainList);
                }
            }
        }

        private void UpdateListView(ObservableCollection<PluRecord> Source, ObservableCollection<PluRecord> destination, PluRecord Item)
        {
            PluRecord prod = Item;
            // Products match on both pluname and pluno; if the destination already holds a match,
            // the item is only removed from the source, so no duplicate appears.
            if (destination.ToList().Exists(delegate (PluRecord u) { return u.pluname == prod.pluname && u.pluno == prod.pluno; }))
            {
                Source.Remove(Item);
            }
            else
            {
                // Example: destination Apple, Cherry and item Banana; Apple sorts lower so key
                // becomes 1, Cherry sorts higher so Banana goes in at index 1.
                int key = 0;
                foreach(PluRecord j in destination)
                {
                    if (j.pluname.CompareTo(Item.pluname) > 0)
                    {
                        destination.Insert(key, Item);
                        key = -1;
                        // Leaving the loop right after Insert avoids enumerating a modified
                        // collection; -1 marks the item as placed.
                        break;
                    }
                    else
                    {
                        key++;
                    }
                }

                if (key != -1){
                    destination.Add(Item);
                }
                
                Source.Remove(Item);
            }
        }

        private void SearchBar_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each text change reruns the search over MainList.
            _prdMV.SearchIntoProducts(e.NewTextValue, _prdMV.MainList);
        }

    }

}
