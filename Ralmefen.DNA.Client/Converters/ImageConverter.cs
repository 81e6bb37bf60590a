/*
 * Turns a bound image name or web address into something an image can show. Strings containing
 * "http" become cached URI image sources, and other names go through ImageHelper.GetPlatformImage
 * for the theme swap and the platform path. Non-string values give an empty string.
 */
using Ralmefen.DNA.Client.Helpers;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Converters
{
    public class ImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var fileName = value as string;

            if (fileName == null)
            {
                return string.Empty;
            }

            // The substring test also matches "https", and it matches "http" anywhere in the
            // string, not only at the start.
            if (fileName.Contains("http"))
            {
                return new UriImageSource()
                {
                    CachingEnabled = true,
                    Uri = new Uri(fileName),
                    CacheValidity = new TimeSpan(100, 0, 0, 0)
                };
            }

            return ImageHelper.GetPlatformImage(fileName);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
