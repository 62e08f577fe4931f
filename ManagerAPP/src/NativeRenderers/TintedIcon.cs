/*
 * Extends the Xamarin.Forms Image with a bindable TintColor that defaults to black and binds
 * one-way; nothing in this class draws with the value.
 */
using Xamarin.Forms;

namespace ManagerAPP.NativeRenderers
{
    public class TintedIcon : Image
    {
        public static readonly BindableProperty TintColorProperty = BindableProperty.Create(
                                                                    propertyName: "TintColor",
                                                                    returnType: typeof(Color),
                                                                    declaringType: typeof(TintedIcon),
                                                                    defaultValue: Color.Black,
                                                                    defaultBindingMode: BindingMode.OneWay);

        public Color TintColor
        {
            // The CLR wrapper reads and writes through TintColorProperty, so bindings and direct
            // sets share one stored value.
            get { return (Color)GetValue(TintColorProperty); }
            set { SetValue(TintColorProperty, value); }
        }
    }
}
