/*
 * Code-behind for a XAML content view that sets its title and info label colours from AppColor
 * whenever OnThemeChanged is called.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Connectivity;

namespace ManagerAPP
{   
    #region implementation

    public partial class MenuBarView: ContentView
    {
        public MenuBarView()
        {
            InitializeComponent();

        }

        /// <summary>
        /// The labels are assigned by InitializeComponent, so this works only after construction.
        /// </summary>
        public void OnThemeChanged()
        {
            TitleLabel.TextColor = AppColor.S000;
            InfoLabel.TextColor = AppColor.S100;
        }

    }

    #endregion
}
