/*
 * Picks a hex colour string for one of ten finger buttons. The bound int array holds one status
 * per finger, and the converter parameter gives the finger index. A null array gives grey, while a
 * wrong length or an out-of-range index throws.
 */
using System;
using System.Globalization;
using Ralmefen.DNA.Base.Enums;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Converters
{
    public class FingerprintButtonColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var valueArr = value as int[];

            if (valueArr == null)
            {
                return "#757575";
            }

            if (valueArr.Length != 10)
            {
                throw new InvalidCastException("Finger button converter must have an array of lenth 10");
            }

            
            // XAML usually passes the parameter as a string such as "3", which Convert.ToInt32
            // parses; a null parameter converts to 0 and so selects the first finger.
            int num = System.Convert.ToInt32(parameter);
            if (num < 0 || num > 9)
            {
                throw new ArgumentException($"Finger number should be within 0 - 9 (including)");
            }

            // The int is cast to the enum without a range check, so a number with no named status
            // reaches the default branch.
            status Status = (status)valueArr[num];

            switch (Status)
            {
                case status.DUPLICATE:
                    return "#BF2026";

                case status.REGISTERED:
                    return "#757575";

                case status.FREE:
                    return "#03A9F4";

                // Unnamed statuses share the grey used for REGISTERED and for a null array.
                default:
                    return "#757575";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
