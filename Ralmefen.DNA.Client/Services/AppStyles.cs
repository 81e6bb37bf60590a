using Ralmefen.DNA.Base.Interfaces;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Services
{
    /// <summary>
    /// Text colours of the current theme, read from the application's resource dictionaries.
    /// </summary>
    public class AppStyles : IAppStyles
    {
        public string AppErrorTextColor => Resource("AppErrorTextColor");

        public string AppSuccessTextColor => "#388E3C";

        public string AppTextColor => Resource("AppTextColor");

        private static string Resource(string key)
        {
            return ((Color)Application.Current.Resources[key]).ToHex();
        }
    }
}
