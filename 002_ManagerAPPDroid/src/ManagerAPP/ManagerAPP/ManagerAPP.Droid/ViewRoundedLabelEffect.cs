using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace ManagerAPP.Droid
{
    public partial class ViewRoundedLabelEffect : PlatformEffect
    {
        #region OVERRIDED METHODS

        protected override void OnDetached()
        {

        }

        #endregion
    }
}
