using System;
using System.Collections;
using System.Globalization;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Converters
{
    /// <summary>
    /// Converters the resource dictionaries and views name. None of them converts back.
    /// </summary>
    public abstract class OneWayConverter : IValueConverter
    {
        public abstract object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A number is its own count, a collection its element count; anything else counts 0.
        /// </summary>
        protected static int Count(object value)
        {
            if (value is ICollection collection)
            {
                return collection.Count;
            }

            return value is int number ? number : 0;
        }
    }

    /// <summary>True when the list or number holds more than zero.</summary>
    public class CountToBoolConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Count(value) > 0;
    }

    /// <summary>True when the list or number is empty or zero.</summary>
    public class InverseCountToBoolConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) => Count(value) == 0;
    }

    public class InverseBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => !(value is bool b && b);
    }

    /// <summary>True when the string has text.</summary>
    public class StringNullOrEmptyBoolConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) => !string.IsNullOrEmpty(value as string);
    }

    /// <summary>True when the string is null or empty.</summary>
    public class InverseStringNullOrEmptyBoolConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) => string.IsNullOrEmpty(value as string);
    }

    public class ItemNullToBoolConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value != null;
    }

    public class InverseItemNullToBoolConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value == null;
    }

    public class ToUpperConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as string)?.ToUpper(culture);
    }

    /// <summary>
    /// Formats a date in local time with the ConverterParameter as format (default "g").
    /// </summary>
    public class DatetimeConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is DateTime dateTime))
            {
                return string.Empty;
            }

            return dateTime.ToLocalTime().ToString(parameter as string ?? "g", culture);
        }
    }

    /// <summary>Green for a rule that is met, red for one that is not.</summary>
    public class ValidationColorConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool valid && valid ? Color.FromHex("#388E3C") : Color.FromHex("#D32F2F");
    }

    /// <summary>The dark theme's lighter green and red.</summary>
    public class ValidationColorDarkmodeConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool valid && valid ? Color.FromHex("#81C784") : Color.FromHex("#E57373");
    }

    /// <summary>The default account's row gets the app's button colour as a marker.</summary>
    public class DefaultMarkerColorConverter : OneWayConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            value is bool isDefault && isDefault ? Color.FromHex("#BF2026") : Color.Transparent;
    }
}
