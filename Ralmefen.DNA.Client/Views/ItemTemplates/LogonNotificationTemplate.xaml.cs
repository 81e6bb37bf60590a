/*
 * A Xamarin.Forms list cell whose content comes from its XAML markup, compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views.ItemTemplates
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogonNotificationTemplate : ViewCell
    {
        public LogonNotificationTemplate()
        {
            // Builds the XAML-defined view; without this call the cell shows nothing.
            InitializeComponent();
        }
    }
}
