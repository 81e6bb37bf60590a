/*
 * Builds platform-specific image paths from a base file name. Two methods first swap "white" and
 * "black" in the name to match the current theme, read from an IPlatformService that is resolved
 * lazily and cached in a static field. Each method then adds the prefix each platform expects, and
 * all but GetPlatformImageWithoutExtension append ".png".
 */
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Services;
using System;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Helpers
{
    public static class ImageHelper
    {
        /// <summary>
        /// The service is resolved on the first themed call and reused afterwards, so
        /// BaseAppNavigation must be able to resolve IPlatformService before any themed image is
        /// requested.
        /// </summary>
        private static IPlatformService _platformService;
        // MUST adhear to the naming convention: <filename>-{black/white}.png
        public static string GetPlatformImage(string fileName)
        {
            if (_platformService == null)
            {
                _platformService = BaseAppNavigation.Resolve<IPlatformService>();
            }

            // Replace changes every occurrence. With the Black theme, "logo-white" becomes
            // "logo-black", and "whiteboard-white" becomes "blackboard-black", so names should
            // contain the colour word only as the suffix.
            if (_platformService.Theme == Base.Enums.Themes.Black)
            {
                fileName = fileName.Replace("white", "black");
            }
            else
            {
                fileName = fileName.Replace("black", "white");
            }

            if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android)
            {
                // Only name is required
                return fileName;
            }

            if (Device.RuntimePlatform == Device.macOS)
            {
                return fileName + ".png";
            }

            // WPF and GTK both use a forward-slash "Resources/" prefix, while UWP uses a backslash
            // "Assets\" prefix. For example, "logo-black" on UWP becomes "Assets\logo-black.png".
            if (Device.RuntimePlatform == Device.WPF)
            {
                return "Resources/" + fileName + ".png";
            }

            if (Device.RuntimePlatform == Device.UWP)
            {
                return @"Assets\" + fileName + ".png";
            }

            if (Device.RuntimePlatform == Device.GTK)
            {
                return "Resources/" + fileName + ".png";
            }

            // Any platform not listed above gets the swapped name with no prefix or extension.
            return fileName;
        }

        /// <summary>
        /// Does not touch the platform service, so it works before the service is registered. iOS
        /// and Android fall through to the bare name at the end.
        /// </summary>
        public static string GetThemeIndependantPlatformImage(string fileName)
        {
            if (Device.RuntimePlatform == Device.macOS)
            {
                return fileName + ".png";
            }

            if (Device.RuntimePlatform == Device.WPF)
            {
                return "Resources/" + fileName + ".png";
            }

            if (Device.RuntimePlatform == Device.UWP)
            {
                return @"Assets\" + fileName + ".png";
            }

            if (Device.RuntimePlatform == Device.GTK)
            {
                return "Resources/" + fileName + ".png";
            }

            return fileName;
        }

        /// <summary>
        /// Applies the same theme swap and prefixes as GetPlatformImage but never appends ".png".
        /// Here macOS returns the bare name, while GetPlatformImage adds the extension.
        /// </summary>
        public static string GetPlatformImageWithoutExtension(string fileName)
        {
            if (_platformService == null)
            {
                _platformService = BaseAppNavigation.Resolve<IPlatformService>();
            }

            if (_platformService.Theme == Base.Enums.Themes.Black)
            {
                fileName = fileName.Replace("white", "black");
            }
            else
            {
                fileName = fileName.Replace("black", "white");
            }

            if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android)
            {
                return fileName;
            }

            if (Device.RuntimePlatform == Device.macOS)
            {
                return fileName;
            }

            if (Device.RuntimePlatform == Device.UWP)
            {
                // For example, "logo-black" on UWP becomes "Assets\logo-black", which is ready for
                // the caller to add its own extension.
                return @"Assets\" + fileName;
            }

            if (Device.RuntimePlatform == Device.WPF)
            {
                return "Resources/" + fileName;
            }

            if (Device.RuntimePlatform == Device.GTK)
            {
                return "Resources/" + fileName;
            }

            return fileName;
        }
    }
}
