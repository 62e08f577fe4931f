/*
 * Builds a side drawer menu: localized entries shown in a ListView, with tapped items sent on the
 * main thread to navigation actions. SideMenu holds the shared state (host page, entry list, views
 * and the ignore flag) and leaves ToggleDrawer to subclasses. AddDrawer must supply the host page
 * before a selection can show or hide overlays. SimpleSideMenu stacks the header and list into one
 * panel and toggles it as an overlay on that page.
 */
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;   
using System.Threading;
using Acr.UserDialogs;
using ManagerAPP.GlobalizationHandler.Languages;
using Plugin.Connectivity;

namespace ManagerAPP
{   
	public abstract class SideMenu
	{
		public SideMenu()
		{
			// HandleSelection matches taps against these same localized strings. Entry order here
			// sets only the display order.
			list = new ObservableCollection<string>();
			list.Add(AppResources.menu_home);
			list.Add(AppResources.menu_settings);
			list.Add(AppResources.selectedprod);
			list.Add(AppResources.menu_legal_notice);
			list.Add(AppResources.menu_data_protection);
			list.Add(AppResources.menu_info);

			// Runs after the list is filled because the ListView takes the list as its
			// ItemsSource.
			CreateDrawerContent();

			drawerHeader = new BoxView { Color = Color.White, HeightRequest = 50 };

		}


		/// <summary>
		/// Always reports false, and assignments are discarded.
		/// </summary>
		public virtual bool IsGestureEnabled 
            { get  {
					return false;
               	   }
	        set{ 
		        }
		}


	    private void CreateDrawerContent()
        {
			var drawerContentLayout = new StackLayout()
            {
				Opacity=1,
				Orientation=StackOrientation.Vertical,
				BackgroundColor=AppColor.S000
			};     
			listView = new ListView {ItemTemplate = new DataTemplate(typeof(TextExCell)), VerticalOptions= LayoutOptions.FillAndExpand, ItemsSource = list};
			listView.ItemTapped += OnTapped;
			drawerContentLayout.Children.Add(listView);
			drawerContent = drawerContentLayout;
        }


		/// <summary>
		/// Stores the page that HandleSelection and ToggleDrawer use for overlays, clears any
		/// selection and re-arms tap handling.
		/// </summary>
		public virtual void AddDrawer(BasePage p)
		{
			this.page = p;
			listView.SelectedItem = null;
			ignore = false;
		}


		private void OnTapped(object sender, ItemTappedEventArgs e)
	    {
            // The first tap sets ignore, so later taps are dropped until ToggleDrawer or AddDrawer
            // resets it. Quick repeated taps therefore trigger one selection.
            if (ignore==false)
            {
                ignore=true;
				Device.BeginInvokeOnMainThread(() => HandleSelection(e.Item as string));
            }
		}


         void OnSelection(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                return;
            }

            Device.BeginInvokeOnMainThread(() => HandleSelection(e.SelectedItem as string));
        }


		/// <summary>
		/// Every branch except the product branch closes the drawer first and then navigates. A
		/// string that matches no entry only toggles the drawer.
		/// </summary>
		protected virtual async void HandleSelection(string selectedItem)
		{
				if (selectedItem == AppResources.menu_settings)
				{
					ToggleDrawer();
                    await Application.Current.MainPage.Navigation.PushModalAsync(new SettingsPage(false));
				}
				else if (selectedItem == AppResources.menu_home)
				{

					ToggleDrawer();
					await ((App)Application.Current).PopToRootModalAsync();
				}
				else if (selectedItem == AppResources.menu_info)
				{
					ToggleDrawer();
                    await Application.Current.MainPage.Navigation.PushModalAsync(new InfoPage());
				}
			else if (selectedItem == AppResources.menu_legal_notice)
			{
				ToggleDrawer();
				Device.OpenUri(new Uri(AppResources.impressum_uri));

			}
			else if (selectedItem == AppResources.menu_data_protection)
			{
					ToggleDrawer();
					Device.OpenUri(new Uri(AppResources.data_protection_uri));
			}
			else if (selectedItem == AppResources.selectedprod)
			{
					ToggleDrawer();
					CompanyProductsPage cp = new CompanyProductsPage();
					if (CrossConnectivity.Current.IsConnected)
					{
						// Cancelling from the progress dialog cancels this token and hides the
						// overlay itself.
						var cancellationtoken = new CancellationTokenSource();
						progressDialog = new ProgressDialogView(async () => {
																								cancellationtoken.Cancel();
																								await page.HideOverlay(false);
																							});
						progressDialog.SetProgressText(AppResources.collectingdata);
						page.ShowOverlay(progressDialog, Color.Transparent, 1);

						var listOfProducts = await cp.GetCompanyProducts(cancellationtoken.Token);

						// Hides nothing here because the cancel callback already did, and skips
						// opening the product page.
						if (cancellationtoken.IsCancellationRequested)
						{
							return;
						}

						await page.HideOverlay(false);
						await ((App)Application.Current).PushPageModalAsync( new Products.FavoriteProductManagerPage( listOfProducts), true);
					}
					else
					{
						await page.HideOverlay(false);
						// Replace turns literal backslash-n sequences in the resource into real
						// line breaks for the two-second toast.
						UserDialogs.Instance.Toast(AppResources.com_err_server_not_reachable.Replace("\\n", "\n"), TimeSpan.FromSeconds(2));
					}
			}

			else
			{
				ToggleDrawer();
			}
		}

		/// <summary>
		/// Implementations are expected to reset ignore; otherwise taps stay blocked after a
		/// selection.
		/// </summary>
		public abstract void ToggleDrawer();

	    protected BasePage page;
        protected ObservableCollection<string> list;
		protected ListView listView;
		protected View drawerContent;
		protected View drawerHeader;
		/// <summary>
		/// Set by OnTapped, and cleared by AddDrawer and by SimpleSideMenu.ToggleDrawer.
		/// </summary>
		protected bool ignore;

		ProgressDialogView progressDialog;
	}

}

namespace ManagerAPP
{
    public class SimpleSideMenu : SideMenu
    {
        public SimpleSideMenu()
        {
			adrawer = new StackLayout {
				Orientation = StackOrientation.Vertical,
				Spacing = 0,
				BackgroundColor = Color.White
			};

			adrawer.Children.Add(drawerHeader);

			drawerContent.VerticalOptions = LayoutOptions.FillAndExpand;
			adrawer.Children.Add(drawerContent);
        }

        public override void ToggleDrawer()
        {
			listView.SelectedItem = null;
			ignore = false;
			// Any visible overlay is hidden; only when none is visible is the drawer panel shown.
			if (page.IsOverlayVisible)
			{
				page.HideOverlay(false);
			}
			else {
                // Shows a 200-unit-wide panel at the left edge. HeightProportional makes a height
                // of 1 fill the page. The backdrop is black at 0.5 opacity, and tapping it calls
                // tappedCallback to close the drawer again.
                page.ShowOverlay(adrawer, new Rectangle(0, 0, 200, 1), AbsoluteLayoutFlags.HeightProportional, Color.Black, 0.5, tappedCallback);
				}
        }

		private void tappedCallback(View view)
        {
			this.ToggleDrawer();
		}


        StackLayout adrawer;
    }
}
