/*
 * Fills the legal notice view with localized contact, management, address and law text, and makes
 * a tap on the link label open a privacy-policy page in the browser. When the view is attached as
 * a tile, it sets the host page's menu bar so that only a back button shows, and that button hides
 * the overlay and pops the modal page.
 */
using Acr.UserDialogs;
using ManagerAPP.Messages;
using System;
using Syncfusion.SfBusyIndicator.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ManagerAPP
{
    /// <summary>
    /// View showing the legal notice
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ImpressumPageView : ContentView, ITile
    {
        public ImpressumPageView()
        {
            InitializeComponent();

            // The mail domain depends on the compile-time AppDefines.IS_NORTAVEL flag, while the
            // phone and email labels come from the localized resources.
            contact.Text = string.Format("{0}: +49 30 1234-567\n{1}: backoffice@my{2}.example",
                GlobalizationHandler.Languages.AppResources.phone,
                GlobalizationHandler.Languages.AppResources.email,
                AppDefines.IS_NORTAVEL ? "nortavel" : "torletro");

            // The resource strings contain the two characters backslash and n, so replacing them
            // with a real newline lets one resource entry span several lines.
            ceos.Text = GlobalizationHandler.Languages.AppResources.impressum_ceos
                .Replace(@"\n", "\n");
            address.Text = GlobalizationHandler.Languages.AppResources.impressum_address
                .Replace(@"\n", "\n");
            law.Text = GlobalizationHandler.Languages.AppResources.impressum_law
                .Replace(@"\n", "\n");

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) => {
                    string browserUrl = "http://www.pos-maker.example/";
                    // Only German gets the German path, and every other language falls back to the
                    // English page.
                    if (GlobalizationHandler.Languages.AppResources.Culture.TwoLetterISOLanguageName.Equals("de"))
                    {
                        browserUrl += "de/datenschutz/datenschutz-apps.html";
                    }
                    else
                    {
                        browserUrl += "en/data-protection/privacy-policy-apps.html";
                    }
                    Device.OpenUri(new Uri(browserUrl));
                };
            link.GestureRecognizers.Add(tapGestureRecognizer);

        }

        public void TileAttached(BasePage page)
        {
            MenuBarViewModel viewModel = new MenuBarViewModel(GlobalizationHandler.Languages.AppResources.menu_legal_notice, " ");
            viewModel.HasBack = true;
            viewModel.HasCancel = false;
            viewModel.HasTrend = false;
            viewModel.HasMenu = false;
            viewModel.HasConfirm = false;
            // Hides the top page's overlay first, then pops the modal page that presents this
            // view.
            viewModel.BackPressed = new Command(async () =>
            {
                ((App)Application.Current).TopPage.MainContentHideOverlay();
                await Application.Current.MainPage.Navigation.PopModalAsync();
            });
            page.MenuBar.BindingContext = viewModel;
            page.MainContent.BackgroundColor = AppColor.S000;
        }

        /// <summary>
        /// Left empty because this view keeps no state that needs resetting on detach.
        /// </summary>
        public void TileDetached(BasePage page)
        {
            
        }
    }
}
