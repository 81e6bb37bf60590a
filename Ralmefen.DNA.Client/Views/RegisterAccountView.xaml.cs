/*
 * Binds the page to the given view model; on each appearance, it records the view model's runtime
 * type on its PlatformService and starts LoadGuideMessage without waiting for it.
 */
using Ralmefen.DNA.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    /// <summary>
    /// Adds an account from an enrolment QR code.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegisterAccountView : ContentPage
    {
        private readonly RegisterAccountViewModel _viewModel;

        public RegisterAccountView(RegisterAccountViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            BindingContext = _viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
            // The returned task is discarded, so OnAppearing returns at once and any exception
            // from the task is not observed here.
            _ = _viewModel.LoadGuideMessage();
        }
    }
}
