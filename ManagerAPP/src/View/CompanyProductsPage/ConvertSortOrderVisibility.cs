/*
 * Turns a SortOrder into a visibility flag: true for any order except None, and false for None,
 * null or any non-SortOrder value.
 */
using System;
using Xamarin.Forms;

using System.Globalization;

namespace ManagerAPP
{
    public class SortOrderVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is SortOrder)
            {
                var sortOrder = (SortOrder)value;
                return (sortOrder == SortOrder.None ? false : true);
            }

            return false;
        }

        /// <summary>
        /// Converting back is not supported; use one-way bindings only.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
