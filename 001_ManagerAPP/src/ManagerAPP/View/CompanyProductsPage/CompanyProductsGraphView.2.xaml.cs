using Syncfusion.Data.Extensions;
using Xamarin.Forms;
using static Punchclock.OperationQueue;
using static Xamarin.Forms.DependencyService;

namespace ManagerAPP
{
    public partial class CompanyProductsGraphView : ContentView , ITile, IPageLifecycle, IPageRemoved
    {
    }
}
