/*
 * Shows a loading message, a busy indicator and a progress label, with a cancel button only when a
 * cancel action is given. The cancel action runs at most once.
 */
using System;
using System.Linq;
using ManagerAPP.GlobalizationHandler.Languages;
using Syncfusion.SfBusyIndicator.XForms;
using Xamarin.Forms;

namespace ManagerAPP
{
	public partial class ProgressDialogView : ContentView
	{
		private Action cancelAction;


		public ProgressDialogView (Action cancelAction)
		{
			this.cancelAction = cancelAction;
			InitializeComponent ();

			// The resource text holds literal backslash-n pairs, which become real line breaks
			// here.
			message.Text = AppResources.ProgressDialog_LoadingMessage.Replace("\\n", "\n");


			if (cancelAction == null) {
				btCancel.IsVisible = false;
			} else {
				btCancel.Text = string.Format("  {0}  ", AppResources.cancel);
			}

			if (Device.OS == TargetPlatform.Android) {
				busyIndicator.ViewBoxHeight = 40;
				busyIndicator.ViewBoxWidth = 40;
				gridBusyIndicator.ColumnDefinitions.ElementAt(0).Width = 48;
				gridBusyIndicator.RowDefinitions.ElementAt(0).Height = 48;
			}
				
		}


		private void BtCancel_Clicked(object sender, EventArgs e)
		{
			if (cancelAction != null) {
				cancelAction ();
				// Clearing the action keeps a repeated click from running it again.
				cancelAction = null;
				btCancel.IsEnabled = false;
			}
		}


		public void SetPercentComplete(int value) {
			percentComplete.Text = value.ToString() + "%";
			// Cancel is disabled only at exactly 100; SetProgressText writes the same label but
			// leaves the button unchanged.
			if (value == 100) {
				btCancel.IsEnabled = false;
			}
		}

		public void SetProgressText(string value)
		{
			percentComplete.Text = value;
		}
	}
}
