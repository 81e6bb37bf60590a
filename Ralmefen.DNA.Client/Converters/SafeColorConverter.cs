/*
 * Converts a bound hex colour string to a Color and gives Transparent for null or non-string
 * values. Converting back returns null instead of throwing.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Converters
{
    public class SafeColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string color = value as string;

            return (color == null ? Color.Transparent : Color.FromHex(color));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
