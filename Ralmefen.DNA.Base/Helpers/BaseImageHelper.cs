/*
 * Maps a base image name to the file name or path each platform expects, asking the
 * IPlatformService in a fixed order. Android and iOS get the name unchanged. Mac swaps the white
 * and black variants by theme and adds ".png". WPF and GTK get the "Resources/" prefix and UWP
 * gets "Assets\", each with ".png" added. A platform that matches no check gets the name
 * unchanged.
 */
using Ralmefen.DNA.Base.Interfaces;

namespace Ralmefen.DNA.Base.Helpers
{
    /// <summary>
    /// Helper class for images
    /// </summary>
    public static class BaseImageHelper
    {
        /// <summary>
        /// Get full platform image name for each platform
        /// </summary>
        /// <param name="platformService"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string GetPlatformImage(IPlatformService platformService, string fileName)
        {
            // The checks run in this order and the first match returns, so a service that reports
            // more than one platform gets the earliest branch.
            if (platformService.IsAndroid() || platformService.IsIOS())
            {
                return fileName;
            }
            if (platformService.IsMac())
            {
                if (platformService.Theme == Enums.Themes.Light)
                {
                    // Replace is case-sensitive and changes every occurrence, so "icon_white"
                    // becomes "icon_black.png" while "White" is left as it is.
                    fileName = fileName.Replace("white", "black");
                    return fileName + ".png";
                }
                else
                {
                    // Any theme other than Light takes this branch.
                    fileName = fileName.Replace("black", "white");
                    return fileName + ".png";
                }
            }
            if (platformService.IsWPF())
            {
                return "Resources/" + fileName + ".png";
            }
            if (platformService.IsUWP())
            {
                // The verbatim string keeps the backslash literal, so "menu" becomes
                // "Assets\menu.png".
                return @"Assets\" + fileName + ".png";
            }
            if (platformService.IsGTK())
            {
                return "Resources/" + fileName + ".png";
            }
            return fileName;
        }
    }
}
