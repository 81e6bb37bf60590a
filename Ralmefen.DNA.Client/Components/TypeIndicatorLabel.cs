using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Components
{
    /// <summary>
    /// Marks the field that is being typed into during keystroke training; shown while its
    /// binding is true.
    /// </summary>
    public class TypeIndicatorLabel : Label
    {
        public TypeIndicatorLabel()
        {
            Text = "\u25C0";
            VerticalOptions = LayoutOptions.Center;
        }
    }
}
