/*
 * Maps a bound collection of error strings to a visibility flag: true only when it holds at least
 * one entry. Null or other value types give false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Converters
{
    public class ErrorsVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // `as` yields null for anything that is not an ICollection<string>, such as a
            // List<object>, and that counts as having no errors.
            ICollection<string> errors = value as ICollection<string>;
            return errors != null && errors.Count > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
