/*
 * Decides whether one of ten finger buttons is enabled, using the same array-and-index scheme as
 * the colour converter. A null array disables the button, and the length and index checks throw on
 * bad input.
 */
using System;
using System.Globalization;
using Ralmefen.DNA.Base.Enums;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Converters
{
    public class FingerprintButtonEnableConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var valueArr = value as int[];

            if (valueArr == null)
            {
                return false;
            }

            if (valueArr.Length != 10)
            {
                throw new InvalidCastException("Finger button converter must have an array of lenth 10");
            }

            
            // A null parameter converts to 0 and therefore reads the first finger's status.
            int num = System.Convert.ToInt32(parameter);
            if (num < 0 || num > 9)
            {
                throw new ArgumentException($"Finger number should be within 0 - 9 (including)");
            }

            status Status = (status)valueArr[num];

            // Only REGISTERED disables the button. DUPLICATE, FREE and any unnamed value cast from
            // the array all leave it enabled, so a duplicate finger can still be pressed.
            switch (Status)
            {
                case status.REGISTERED:
                    return false;

                default:
                    return true;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
