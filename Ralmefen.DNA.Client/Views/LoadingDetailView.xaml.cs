using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    /// <summary>
    /// The Detail of a newly built shell until the menu picks the first real page.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadingDetailView : ContentPage
    {
        public LoadingDetailView()
        {
            InitializeComponent();
        }
    }
}
