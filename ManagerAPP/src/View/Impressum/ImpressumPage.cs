/*
 * Imprint page that shows ImpressumPageView and turns off the side menu's swipe gesture while the
 * page is visible.
 */
using Xamarin.Forms;

using ManagerAPP.Model;
using static ManagerAPP.AppSettings;

namespace ManagerAPP
{
    public class ImpressumPage : BasePage
    {
        public ImpressumPage() : base("ImpressumPage")
        {
            this.SetContent(new ImpressumPageView());
        }

        public override void DidShow()
        {
            base.DidShow();
            (Xamarin.Forms.Application.Current as App).SideMenu.IsGestureEnabled = false;
        }

        /// <summary>
        /// Turns the side menu gesture that DidShow disabled back on before the base hide logic
        /// runs.
        /// </summary>
        public override void WillHide()
        {

            (Xamarin.Forms.Application.Current as App).SideMenu.IsGestureEnabled = true;
            base.WillHide();
        }
    }
}
