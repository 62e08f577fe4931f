/*
 * Backs a form for adding a product missing from the list. The add command requires both a name
 * and a PLU number, then sends them as a PluRecord through MessagingCenter under
 * "ADDMISSINGPRODUCT", which ProductSelectorViewModel subscribes to. Both commands close the
 * overlay on the app's top page.
 */
using Acr.UserDialogs;
using ManagerAPP.Messages;
using ManagerAPP.Model;
using Xamarin.Forms;

namespace ManagerAPP.ViewModel
{
    public class MissingProductViewModel : ViewModelBase
    {
        string productName;
        public string ProductName { get { return productName; } set { SetProperty(ref productName, value, "ProductName"); } }

        string pluNumber;
        public string PLUNumber { get { return pluNumber; } set { SetProperty(ref pluNumber, value, "PLUNumber"); } }

        /// <summary>
        /// Each Command property returns the field with its own name, not the field declared on the
        /// line above it.
        /// </summary>
        Command cancelAdd;
        public Command AddMissingProduct { get { return addMissingProduct; } set { addMissingProduct = value; } }

        Command addMissingProduct;
        public Command CancelADD { get { return cancelAdd; } set { cancelAdd = value; } }


        public MissingProductViewModel()
        {
            cancelAdd = new Command(() =>
            {
                ((App)Application.Current).TopPage.HideOverlay(false);
            });

            addMissingProduct = new Command(() =>
            {
                // Whitespace-only input counts as empty: the toast shows, no message is sent and
                // the overlay stays open.
                if (string.IsNullOrWhiteSpace(this.productName) || string.IsNullOrWhiteSpace(this.pluNumber))
                {
                    UserDialogs.Instance.Toast("Please Enter product information first");
                    return;
                }
                // Subscribers read the record from DataAvailableMessage.data; the overlay closes
                // only after the send.
                MessagingCenter.Send(new ManagerAPP.Messages.DataAvailableMessage(new PluRecord() { pluname = productName, pluno = PLUNumber }), "ADDMISSINGPRODUCT");
                ((App)Application.Current).TopPage.HideOverlay(false);
            });

        }

    }
}
