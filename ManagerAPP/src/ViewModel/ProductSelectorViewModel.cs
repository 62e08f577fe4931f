/*
 * Drives a picker for the PLU watch list. The constructor turns the given PluDetail list into
 * PluRecords, drops those already in the saved watch list from AppSettings, and shows the rest
 * sorted by name in ProductList, with the saved ones in SelectedProduct. Clear moves the selection
 * back into ProductList; Cancel rebuilds both lists from MainList and the stored watch list; Save
 * writes SelectedProduct to AppSettings.PluWatchList and pops the modal. A MessagingCenter
 * subscription adds products from the missing-product form to the selection, and initializeButtons
 * resets the footer flags after each change.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using ManagerAPP.Messages;
using ManagerAPP.Model;
using ManagerAPP.Model.ObvivoDTO.Sales;
using ManagerAPP.Products;
using Xamarin.Forms;

namespace ManagerAPP.ViewModel
{
    public class ProductSelectorViewModel : ViewModelBase
    {
        AppSettings _appset;
        /// <summary>
        /// Set by SearchIntoProducts: true while a non-blank filter is applied.
        /// </summary>
        public bool searchON { get; set; }
        /// <summary>
        /// Keeps the constructor's PluDetail list; GetCompanySelectedProducts looks details up in
        /// it.
        /// </summary>
        List<PluDetail> companyProducts;

        /// <summary>
        /// Products offered for picking: the passed list minus saved watch-list entries.
        /// CancelAction rebuilds ProductList from it.
        /// </summary>
        List<PluRecord> mainList;
        public List<PluRecord> MainList { get { return mainList; } set { mainList = value; } }

        List<PluRecord> savedproducts;
        public List<PluRecord> SavedProducts { get { return this.savedproducts; } set { this.savedproducts = value; } }

        ObservableCollection<PluRecord> productList;
        public ObservableCollection<PluRecord> ProductList { get { return productList; } set { productList = value; } }

        ObservableCollection<PluRecord> selectedProduct;
        public ObservableCollection<PluRecord> SelectedProduct { get { return selectedProduct; } set { selectedProduct = value; } }

        bool hascancel = false;
        /// <summary>
        /// Footer visibility flags that raise change notifications through SetProperty;
        /// initializeButtons sets all four together.
        /// </summary>
        public bool hasCancel { get { return hascancel; } set { SetProperty(ref hascancel, value, "hasCancel"); } }
        bool hasconfirm = false;
        public bool hasConfirm { get { return hasconfirm; } set { SetProperty(ref hasconfirm, value, "hasConfirm"); } }
        bool hasback = false;
        public bool hasBack { get { return hasback; } set { SetProperty(ref hasback, value, "hasBack"); } }
        bool hasclear = false;
        public bool hasClear { get { return hasclear; } set { SetProperty(ref hasclear, value, "hasClear"); } }

        /// <summary>
        /// Top padding is 0 on Android or in full screen, 35 when AppDefines.IS_IPHONE_X is set,
        /// and 15 otherwise; the side padding is 8 in every case.
        /// </summary>
        public Thickness MenuBarPadding
        {
            get
            {
                if (Device.OS == TargetPlatform.Android || ((App)Application.Current).AppSettings.FullScreen)
                {
                    return new Thickness(8, 0, 8, 0);
                }
                else
                {
                    if (AppDefines.IS_IPHONE_X)
                    {
                        return new Thickness(8, 35, 8, 0);
                    }
                    else
                    {
                        return new Thickness(8, 15, 8, 0);
                    }
                }
            }
        }

        Command addLMissingProduct;
        public Command AddLMissingProduct { get { return addLMissingProduct; } set { addLMissingProduct = value; } }
        Command clearProductList;
        public Command ClearSelection { get { return clearProductList; } set { clearProductList = value; } }
        Command cancelCommand;
        public Command CancelCommand { get { return cancelCommand; } set { cancelCommand = value; } }
        Command saveCommand;
        public Command SaveCommand { get { return saveCommand; } set { saveCommand = value; } }
        Command backCommand;
        public Command BackCommand { get { return backCommand; } set { backCommand = value; } }

        public ProductSelectorViewModel(List<PluDetail> list)
        {
            this._appset = ((App)App.Current).AppSettings;
            this.companyProducts = new List<PluDetail>();
            this.mainList = new List<PluRecord>();
            this.savedproducts = new List<PluRecord>();
            this.productList = new ObservableCollection<PluRecord>();
            this.selectedProduct = new ObservableCollection<PluRecord>();

            List<PluRecord> extract = new List<PluRecord>();
            this.companyProducts = list;

            // Only name and number are copied; sales, quantity and hour remain in companyProducts.
            foreach (PluDetail p in list)
            {
                extract.Add(new PluRecord() { pluname = p.pluname, pluno = p.pluno });
            }
            this.mainList = extract;
            this.savedproducts = this._appset.PluWatchList;

            /* Initialize button on footer */
            initializeButtons(backbtn: true, cancelbtn: false, confirmbtn: false, clearbtnctr: SavedProducts.Count());

            clearProductList = new Command(() =>
            {
                ClearSelectedProducts();
            });

            // Leaves without writing the watch list.
            backCommand = new Command(async () =>
            {
                await ((App)Application.Current).PopToRootModalAsync(-1);
            });

            saveCommand = new Command(() =>
            {
                SaveAction();
            });

            cancelCommand = new Command(() =>
            {
                CancelAction();
            });

            addLMissingProduct = new Command(() =>
            {
                ((App)Xamarin.Forms.Application.Current).TopPage.ShowOverlay(new FavoriteNewProductView(), Color.Black, 0.1);
            });

            /* Processing */
            foreach (var product in savedproducts)
            {
                // A saved product leaves MainList only when both name and number match, so it is
                // not offered twice. Remove drops the first match, so a product listed twice in
                // MainList loses one copy per matching saved entry.
                if (MainList.ToList().Exists(u => u.pluname == product.pluname && u.pluno == product.pluno))
                {
                    MainList.Remove(MainList.Find(u => u.pluname == product.pluname && u.pluno == product.pluno));
                }
            }

            SortProductsalphabetically(this.mainList);

            foreach (var p in mainList)
                productList.Add(p);

            // The collection is empty at this point, so SelectedProduct becomes the saved list
            // sorted by name.
            UpdateCollectionWithElements(this.selectedProduct, this.savedproducts);

            //Add Missing Item
            MessagingCenter.Subscribe<ManagerAPP.Messages.DataAvailableMessage>(this, "ADDMISSINGPRODUCT", sender =>
            {
                // After the cast and add, Back hides and Cancel, Confirm and Clear show; then the
                // selection is re-sorted so the new item lands in name order.
                PluRecord item = (PluRecord)sender.data;

                selectedProduct.Add(item);
                initializeButtons(backbtn: false, cancelbtn: true, confirmbtn: true, clearbtnctr: selectedProduct.Count());
                SortProductCollection(selectedProduct);

            });
        }
        /// <summary>
        /// Refills the same collection in place, so bindings to that ObservableCollection see the
        /// change. The ref modifiers never reassign either argument.
        /// </summary>
        void UpdateCollectionWithList<T>(ref ObservableCollection<T> collection, ref List<T> list)
        {
            collection.Clear();
            foreach (var record in list)
            {
                collection.Add(record);
            }
        }
        public void SortProductsalphabetically(List<PluRecord> list)
        {
            // Sorts in place by pluname, ascending, using culture-aware string comparison.
            list.Sort((c1, c2) => c1.pluname.CompareTo(c2.pluname));
        }
        /// <summary>
        /// Copies the items, sorts the copy, then refills the original collection from it.
        /// </summary>
        public void SortProductCollection(ObservableCollection<PluRecord> collection)
        {
            List<PluRecord> sorting = collection.ToList();
            this.SortProductsalphabetically(sorting);
            UpdateCollectionWithList(ref collection, ref sorting);
        }
        /// <summary>
        /// Merges list into the current items, sorts by name and refills. Duplicates are kept, so a
        /// product already present appears twice.
        /// </summary>
        public void UpdateCollectionWithElements(ObservableCollection<PluRecord> collection, List<PluRecord> list)
        {
            List<PluRecord> sorting = collection.ToList();
            sorting.AddRange(list);
            this.SortProductsalphabetically(sorting);
            UpdateCollectionWithList(ref collection, ref sorting);
        }

        /// <summary>
        /// Walks the selectedProduct collection and looks each item up in companyProducts by name
        /// and number. An item with no match, such as one added through the missing-product form,
        /// gets a PluDetail with zero sales and quantity and hour -1.
        /// </summary>
        List<PluDetail> GetCompanySelectedProducts(List<PluDetail> companyProducts, List<PluRecord> selectedProducts)
        {
            List<PluDetail> pluDetails = new List<PluDetail>();
            foreach (var element in selectedProduct)
            {
                if (companyProducts.Exists(r => r.pluname.Equals(element.pluname) && r.pluno.Equals(element.pluno)))
                {
                    pluDetails.Add(companyProducts.Find(r => r.pluname.Equals(element.pluname) && r.pluno.Equals(element.pluno)));
                }
                else
                {
                    pluDetails.Add(new PluDetail() { pluname = element.pluname, pluno = element.pluno, sales = 0.00, quantity = 0, hour = -1 });
                }
            }
            return pluDetails;
        }
        /// <summary>
        /// Filters by pluname containing the trimmed text, ignoring case, e.g. "cola " becomes
        /// "cola", which matches "Coca-Cola". Blank text restores the whole list.
        /// </summary>
        public void SearchIntoProducts(string text, List<PluRecord> list)
        {
            List<PluRecord> backup = list;

            if (!string.IsNullOrWhiteSpace(text))
            {
                searchON = true;
                list = list.Where(u => u.pluname.ToLower().Contains(text.ToLower().Trim())).ToList();
            }
            else
            {
                searchON = false;
                list = backup;
            }
            // Only the local reference is replaced, so the caller's list is unchanged; ProductList
            // is refilled in place.
            UpdateCollectionWithList<PluRecord>(ref this.productList, ref list);
        }
        public void initializeButtons(bool backbtn = false, bool cancelbtn = false, bool confirmbtn = false, int clearbtnctr = 0)
        {
            hasBack = backbtn;
            hasCancel = cancelbtn;
            hasConfirm = confirmbtn;
            // The counter is only tested against zero, so 3 and -1 both show Clear.
            if (clearbtnctr != 0) { hasClear = true; } else { hasClear = false; }
        }
        /// <summary>
        /// ToList() stores a new list holding the current selection as the watch list; the modal is
        /// then popped.
        /// </summary>
        public async void SaveAction()
        {
            List<PluDetail> companyPlus = GetCompanySelectedProducts(this.companyProducts, this.selectedProduct.ToList());
            this._appset.PluWatchList = this.selectedProduct.ToList();
            await ((App)Application.Current).PopToRootModalAsync(0);
        }
        /// <summary>
        /// Discards edits: ProductList comes back from MainList and SelectedProduct from the stored
        /// watch list, both sorted. The footer returns to its opening state: Back, plus Clear when
        /// the watch list is non-empty.
        /// </summary>
        public void CancelAction()
        {
            productList.Clear();
            SelectedProduct.Clear();
            UpdateCollectionWithElements(productList, MainList);
            UpdateCollectionWithElements(selectedProduct, this._appset.PluWatchList);
            initializeButtons(backbtn: true, cancelbtn: false, confirmbtn: false, clearbtnctr: selectedProduct.Count);
        }
        /// <summary>
        /// Moves every selected product back into ProductList in name order and empties the
        /// selection. Cancel and Confirm then show, and Clear hides because the count is now 0.
        /// </summary>
        public void ClearSelectedProducts()
        {
            UpdateCollectionWithElements(productList, this.selectedProduct.ToList());
            this.selectedProduct.Clear();
            initializeButtons(backbtn: false, cancelbtn: true, confirmbtn: true, clearbtnctr: selectedProduct.Count);
        }
    }
}
