/*
 * Returns the first message from a bound error collection for display. It returns null when the
 * value is not a collection of strings or the collection is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Converters
{
    public class FirstValidationErrorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            ICollection<string> errors = value as ICollection<string>;
            if (errors != null && errors.Count > 0)
            {
                // ElementAt(0) returns the first item in the collection's enumeration order; the
                // Count check above prevents an out-of-range exception.
                return errors.ElementAt(0);
            }

            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
