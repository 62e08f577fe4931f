/*
 * Xamarin.Forms page code-behind that passes its buttons and pickers to a QueryTestViewModel,
 * which becomes the page's binding context.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ManagerAPP
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class QueryTestPage : ContentPage
    {
        public QueryTestPage ()
        {
            InitializeComponent ();
            // Must follow InitializeComponent, because the named controls are only created there.
            BindingContext = new QueryTestViewModel(BtClose, BtTest, BtAbort, SitePicker, PeriodPicker);
            BtAbort.IsEnabled = false;
        }
    }
}
