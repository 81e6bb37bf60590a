/*
 * Code-behind for a Xamarin.Forms content view whose layout comes from compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PinValidationView : ContentView
    {
        public PinValidationView()
        {
            // Builds this view's content from its paired XAML markup.
            InitializeComponent();
        }
    }
}
