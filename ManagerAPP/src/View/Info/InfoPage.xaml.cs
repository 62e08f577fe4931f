/*
 * Shows the app build and the current database size, and lets the user wipe the stored data after
 * a confirmation dialog. A reset subscribes to a messaging-center notification, shows a busy
 * overlay and then starts the background reset. When the notification reports no data, the handler
 * refreshes the size, keeps the overlay up for at least four seconds in total and pops the modal
 * page. The removed flag, set on detach, stops that completion step once the view is gone.
 */
using Acr.UserDialogs;
using ManagerAPP.Messages;
using System;
using System.Threading.Tasks;
using Syncfusion.SfBusyIndicator.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ManagerAPP
{
    /// <summary>
    /// View showing the app version and database info
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class InfoPageView : ContentView, ITile
    {
        /// <summary>
        /// Set only in TileDetached and never cleared, and read by the reset completion handler.
        /// </summary>
        private bool removed = false;

        public InfoPageView()
        {
            InitializeComponent();

            versionLabel.Text = string.Format("{0}: {1}", ManagerAPP.GlobalizationHandler.Languages.AppResources.version, AppDefines.BUILD);

            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += async (s, e) => {
                if (await UserDialogs.Instance.ConfirmAsync(GlobalizationHandler.Languages.AppResources.reset_message.Replace(@"\n", "\n"),
                    GlobalizationHandler.Languages.AppResources.reset_data_base,
                    GlobalizationHandler.Languages.AppResources.ok,
                    GlobalizationHandler.Languages.AppResources.cancel))
                {
                    ExecuteResetDatabase();
                }
            };
            dbReset.GestureRecognizers.Add(tapGestureRecognizer);

            UpdateDatabaseSize();

        }

        private void UpdateDatabaseSize()
        {
            ulong sizeBytes = ((App)App.Current).DataBase.Size;
            // A size of zero hides both the size label and the reset link, so the view offers no
            // reset when there is nothing stored.
            if (sizeBytes == 0)
            {
                dbSizeLabel.IsVisible = false;
                dbReset.IsVisible = false;
                return;
            }
            dbReset.IsVisible = true;
            dbSizeLabel.IsVisible = true;

            // convert to unit
            string[] prefix = { "Bytes", "KB", "MB", "GB", "TB" };
            double size = sizeBytes;
            int unit = 0;
            // Divides by 1000 in decimal units while the value is above 1000. For example,
            // 1,234,567 bytes becomes 1234.567 KB and then 1.234567 MB, which is shown as "1 MB".
            // Exactly 1000 stays "1000 Bytes" because the test is strict.
            while (size > 1000f)
            {
                unit++;
                size /= 1000f;
            }
            dbSizeLabel.Text = string.Format("Database: {0:F0} {1}",size, prefix[unit]);
        }

        private void ExecuteResetDatabase()
        {
            DateTime executeTime = DateTime.Now;
            // Subscribing before ResetStoresData starts means a notification sent right after the
            // reset begins still reaches this handler. Only a false payload counts as completion,
            // and the payload is cast to bool.
            MessagingCenter.Subscribe<DataAvailableMessage>(this, "yesterdaysales", (DataAvailableMessage sender) =>
            {
                if (!(bool)sender.data)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        // Unsubscribing first stops later notifications from repeating the refresh
                        // and the navigation.
                        MessagingCenter.Unsubscribe<DataAvailableMessage>(this, "yesterdaysales");
                        if (!removed)
                        {
                            UpdateDatabaseSize();
                            // Keeps the busy overlay visible for about four seconds from the start
                            // of the reset. If 1500 ms have passed, it waits 2500 ms more, and a
                            // remaining wait of 10 ms or less is skipped.
                            double wait = 4000.0 - DateTime.Now.Subtract(executeTime).TotalMilliseconds;
                            if (wait > 10)
                            {
                                await Task.Delay((int)wait);
                            }
                            ((App)App.Current).TopPage.MainContentHideOverlay();
                            await Application.Current.MainPage.Navigation.PopModalAsync();
                        }
                    });
                }
            }, null);

            ((App)App.Current).TopPage.MainContentShowOverlay(new SfBusyIndicator
            {
                TextColor = AppColor.TINT,
                Duration = 5,
                AnimationType = Syncfusion.SfBusyIndicator.XForms.AnimationTypes.Gear,
                ViewBoxHeight = Device.OnPlatform(64, 32, 64),
                ViewBoxWidth = Device.OnPlatform(64, 32, 64)
            }, new Rectangle(0.5, 0.3, 64, 64), AbsoluteLayoutFlags.PositionProportional, Color.Transparent, 1, null);

            // reset tables
            ((App)App.Current).dataProvider.BackgroundTask.ResetStoresData();
        }

        public void TileAttached(BasePage page)
        {
            // Only back is shown, and back hides the overlay before popping the modal page.
            MenuBarViewModel viewModel = new MenuBarViewModel(GlobalizationHandler.Languages.AppResources.menu_info, " ");
            viewModel.HasBack = true;
            viewModel.HasCancel = false;
            viewModel.HasTrend = false;
            viewModel.HasMenu = false;
            viewModel.HasConfirm = false;
            viewModel.BackPressed = new Command(async () =>
            {
                ((App)Application.Current).TopPage.MainContentHideOverlay();
                await Application.Current.MainPage.Navigation.PopModalAsync();
            });
            page.MenuBar.BindingContext = viewModel;
            page.MainContent.BackgroundColor = AppColor.S000;
        }

        public void TileDetached(BasePage page)
        {
            // Marks the view as gone so that a reset finishing later neither refreshes its labels
            // nor pops another page.
            removed = true;
        }
    }
}
