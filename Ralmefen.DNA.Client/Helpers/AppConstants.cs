/*
 * Holds the app-wide background colour, parsed once from a hex string.
 */
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Helpers
{
    public static class AppConstants
    {
        public static Color AppBackgroundColor = Color.FromHex("#efefef");
    }
}
