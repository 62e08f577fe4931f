/*
 * Colors a sort control with TINT when the bound sort order matches the integer passed as
 * converter parameter, and with S050 otherwise.
 */
using System;
using Xamarin.Forms;

using System.Globalization;

namespace ManagerAPP
{
    public class SortOrderToTintColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Compares the enum's underlying number with the parameter. A null or non-int
            // parameter, or a non-SortOrder value, always gives S050.
            if (value is SortOrder && parameter is int && (int)value == (int)parameter)
            {
                return AppColor.TINT;
            }
            else
            {
                return AppColor.S050;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
