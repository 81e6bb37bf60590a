/*
 * Provides two XAML markup extensions that turn a FileName into a platform image path. The first
 * goes through GetPlatformImage, which also swaps the theme colour word in the name. The second
 * uses GetThemeIndependantPlatformImage, which leaves the name unchanged. A null FileName gives
 * null.
 */
using System;
using Ralmefen.DNA.Client.Helpers;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Extensions
{
    public class PlatformImageExtension : IMarkupExtension
    {
        public string FileName { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (FileName == null)
            {
                return null;
            }

            return ImageHelper.GetPlatformImage(FileName);
        }
    }

    /// <summary>
    /// Use this when the image must not change with the theme, because no "white" or "black" swap
    /// happens here.
    /// </summary>
    public class PlatformImageIndependantExtension : IMarkupExtension
    {
        public string FileName { get; set; }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (FileName == null)
            {
                return null;
            }

            return ImageHelper.GetThemeIndependantPlatformImage(FileName);
        }
    }
}
