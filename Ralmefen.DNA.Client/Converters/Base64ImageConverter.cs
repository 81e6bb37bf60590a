/*
 * Decodes a base64 string from a binding into an image source backed by the decoded bytes. Any
 * value that is not a string becomes an empty string, and text that fails to decode becomes null;
 * converting back is not supported.
 */
using System;
using System.Globalization;
using System.IO;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Converters
{
    public class Base64ImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is string))
            {
                return string.Empty;
            }

            var imageString = (string)value;
            try
            {
                var byteBuffer = System.Convert.FromBase64String(imageString);
                // The lambda builds a new MemoryStream over the same byte array on every call, so
                // the image can be read more than once without decoding again.
                return ImageSource.FromStream(() => new MemoryStream(byteBuffer));
            }
            catch (Exception)
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
