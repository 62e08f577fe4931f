/*
 * Hosts the info view as a page and turns off the side menu's swipe gesture while the page is
 * shown, turning it back on just before the page hides.
 */
using ManagerAPP.Messages;
using Syncfusion.SfBusyIndicator.XForms;
using Xamarin.Forms;

namespace ManagerAPP
{
    /// <summary>
    /// Page showing some App info
    /// </summary>
    public class InfoPage : BasePage
    {
        public InfoPage() : base("InfoPage")
        {
            SetContent(new InfoPageView());
        }

        public override void DidShow()
        {
            base.DidShow();
            (Application.Current as App).SideMenu.IsGestureEnabled = false;
        }

        public override void WillHide()
        {
            (Application.Current as App).SideMenu.IsGestureEnabled = true;
            base.WillHide();
        }
    }
}
