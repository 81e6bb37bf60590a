/*
 * Binds the page to the view model it is given and, on each appearance, writes that view model's
 * runtime type to its PlatformService; the code-behind does nothing else.
 */
using Ralmefen.DNA.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    /// <summary>
    /// The app version and the vendor's web page.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AboutDNAView : ContentPage
    {
        private readonly AboutDNAViewModel _viewModel;

        public AboutDNAView(AboutDNAViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            BindingContext = _viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // This runs on every appearance, so returning here from another page sets the type
            // again.
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
        }
    }
}
