/*
 * Settings page that shows the settings view and, each time it appears, raises toasts: an
 * authentication-failure toast once if requested at construction, and a toast for a no-licence or
 * day-break connectivity state read from the running App.
 */
using System;
using Xamarin.Forms;

using Languages = ManagerAPP.GlobalizationHandler.Languages;

namespace ManagerAPP
{
	public class SettingsPage : BasePage
	{	
		bool showAuthentificationFailedToast;
		public SettingsPage(bool showAuthentificationFailedToast = false) : base("Settings")
		{
			this.showAuthentificationFailedToast = showAuthentificationFailedToast;
			var drawerMenu = NavigationDrawer; // Force the Menu to be shown
			SetContent(new SettingsView());


		}

		public void ShowAuthentificationFailedToast()
		{
			Acr.UserDialogs.UserDialogs.Instance.Toast(new Acr.UserDialogs.ToastConfig(Languages.AppResources.authentification_failed).SetDuration(3000));
		}

		public void ShowGastroDayBreakErrorToast()
		{
			// The resource text holds literal backslash-n sequences, which are turned into real
			// line breaks before display.
			Acr.UserDialogs.UserDialogs.Instance.Toast(new Acr.UserDialogs.ToastConfig(Languages.AppResources.com_err_gastrodaybreak_error.Replace("\\n", "\n")).SetDuration(3000));
		}

		public void ShowNoLicenceToast()
		{
			Acr.UserDialogs.UserDialogs.Instance.Toast(new Acr.UserDialogs.ToastConfig(App.MapServerConnectivityToErrMsg(ServerConnectivity.NoLicence)).SetDuration(3000));
		}

		public override void DidShow()
		{
			base.DidShow();
			if (showAuthentificationFailedToast)
			{
				// The flag is cleared first so later appearances of the page don't repeat this
				// toast.
				showAuthentificationFailedToast = false;
				ShowAuthentificationFailedToast();
			}
			// Both connectivity checks compare one value, so at most one of these two toasts
			// shows.
			if (((App)Application.Current).ServerConnectivity == ServerConnectivity.NoLicence) {
				ShowNoLicenceToast ();
			}
			if (((App)Application.Current).ServerConnectivity == ServerConnectivity.GastroDayBreakError) {
				ShowGastroDayBreakErrorToast ();
			}
		}

	}
}
