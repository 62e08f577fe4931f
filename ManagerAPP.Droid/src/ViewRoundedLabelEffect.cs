/*
 * Android side of RoundedLabelEffect. When attached, it replaces the view's background with a
 * rounded drawable filled with the element's BackgroundColor, using the effect's Radius for the
 * corners.
 */
using Android.Views;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using System.Linq;
using Android.Graphics.Drawables;

[assembly: ResolutionGroupName("Nortavel")]
[assembly: ExportEffect(typeof(ManagerAPP.Droid.ViewRoundedLabelEffect), "RoundedLabelEffect")]
namespace ManagerAPP.Droid
{
    public partial class ViewRoundedLabelEffect : PlatformEffect
    {
        #region OVERRIDED METHODS

        protected override void OnAttached()
        {
            // Exits unless the element carries a RoundedLabelEffect.
            var effect = Element.Effects.OfType<RoundedLabelEffect>().FirstOrDefault();
            if (effect == null)
                return;

            var background = new GradientDrawable();
            // The colour is read only once, at attach time.
            background.SetColor(((VisualElement)Element).BackgroundColor.ToAndroid());
            background.SetCornerRadius(effect.Radius);
            (Control ?? Container).Background = background;
        }

        /// <summary>
        /// Detaching leaves the rounded background in place.
        /// </summary>
        protected override void OnDetached()
        {

        }

        #endregion
    }
}
