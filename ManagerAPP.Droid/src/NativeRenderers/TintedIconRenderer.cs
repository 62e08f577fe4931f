/*
 * Android renderer for TintedIcon that colours the native image view with the element's TintColor.
 * The tint is applied when the element is attached and again whenever TintColor changes.
 * Transparent means no tint: it removes any filter already set.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using ManagerAPP.Droid;
using ManagerAPP.NativeRenderers;
using Android.Graphics;

[assembly: ExportRenderer(typeof(TintedIcon), typeof(ManagerAPP.Droid.NativeRenderers.TintedIconRenderer))]
namespace ManagerAPP.Droid.NativeRenderers
{
    public class TintedIconRenderer : ImageRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            // Calls base first so that Control exists before setTint reads it.
            base.OnElementChanged(e);
            setTint();
        }

        protected override void OnElementPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);

            // Only TintColor changes cause a re-tint; all other properties are left to the base
            // renderer.
            if (e.PropertyName == TintedIcon.TintColorProperty.PropertyName)
            {
                setTint();
            }
        }

        private void setTint()
        {
            // Does nothing until both the native view and the element exist.
            if (Control == null || Element == null) return;
            TintedIcon input = (TintedIcon)Element;

            //defalse to original image
            if (input.TintColor.Equals(Xamarin.Forms.Color.Transparent))
            {
                if (Control.ColorFilter != null)
                {
                    Control.ClearColorFilter();
                }
                return;
            }

            // SrcIn keeps the image's alpha and replaces its colour, so opaque pixels take
            // TintColor and transparent ones stay clear.
            var filter = new PorterDuffColorFilter (input.TintColor.ToAndroid(), PorterDuff.Mode.SrcIn);
            Control.SetColorFilter(filter);
        }
    }
}
