/*
 * Maps a SortOrder to a sort-arrow image name for one-way bindings: an up arrow for ascending, a
 * down arrow for descending, and null for everything else.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace ManagerAPP
{
    public class SortOrderImageSourceConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values that are not a SortOrder, including null, give null, as do None and any other
            // member.
            if (value is SortOrder)
            {
                var sortOrder = (SortOrder)value;

                switch (sortOrder)
                {
                    case SortOrder.Ascending:
                        return "sortup.png";
                    case SortOrder.Descending:
                        return "sortdown.png";
                    default:
                        return null;
                }
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back is not supported, so bindings using this converter must be one-way.
            throw new NotImplementedException();
        }
    }
}
