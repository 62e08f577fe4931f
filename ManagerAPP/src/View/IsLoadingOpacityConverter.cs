/*
 * Maps a loading flag to opacity for a one-way binding: true gives 0.0, hiding the element, while
 * false, null or any non-bool value gives 1.0.
 */
using System;

namespace ManagerAPP
{
    public class IsLoadingOpacityConverter : Xamarin.Forms.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool)
            {
                return ((bool)value) ? 0.0 : 1.0;
            }
            return 1.0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // No need to implement converting back on a one-way binding
            throw new NotSupportedException();
        }
    }
}
