/*
 * Pulls the tapped item out of a list's ItemTapped event arguments so the item itself can be
 * passed on. Any other value, including null, throws ArgumentException.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Converters
{
    public class ItemTappedEventArgsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var args = value as ItemTappedEventArgs;
            // The test is on value itself, so null fails here and throws before args.Item could be
            // read.
            if (!(value is ItemTappedEventArgs))
                throw new ArgumentException("Expected TappedEventArgs as value", nameof(value));

            return args.Item;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
