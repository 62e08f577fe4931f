/*
 * Clears SettingsView's binding context when its page is removed, and defines a black-text
 * TextCell that shows its binding context as text when that context is a string.
 */
using Plugin.Connectivity;
using Xamarin.Forms;

namespace ManagerAPP
{
	public partial class SettingsView : ContentView, ITile, IPageRemoved
	{

        protected override void OnParentSet()
        {
            base.OnParentSet();

        }

        public void OnPageRemoved()
        {
            this.BindingContext = null;

        }

	}


	internal class TextExCell : TextCell
	{
		public TextExCell()
		{
			this.TextColor = Color.Black;

		}

		protected override void OnBindingContextChanged()
		{
			base.OnBindingContextChanged();
			// A non-string binding context leaves Text unchanged.
			if (this.BindingContext is string)
			{
				this.Text = this.BindingContext as string;
			}

		}
	}
}
