/*
 * Code-behind for a Xamarin.Forms view whose XAML is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views.Common
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CodeSendView : ContentView
    {
        public CodeSendView()
        {
            // Builds the content declared in XAML; without it the view stays empty.
            InitializeComponent();
        }
    }
}
