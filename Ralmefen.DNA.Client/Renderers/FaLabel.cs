/*
 * Label whose constructors both set the FontAwesome font family, with optional icon text.
 */
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Renderers
{
    public class FaLabel:Label
    {
        public const string Typeface = "FontAwesome";
        public FaLabel(string icon)
        {
            this.FontFamily = Typeface;
            this.Text       = icon;
        }

        /// <summary>
        /// Text can be assigned after construction.
        /// </summary>
        public FaLabel( ):base() { this.FontFamily = Typeface; }
    }
}
