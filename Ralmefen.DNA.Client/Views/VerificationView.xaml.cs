/*
 * Binds the page to the given view model; each time the page appears, it records the view model's
 * runtime type on its PlatformService and starts InitAsync without awaiting it.
 */
using Ralmefen.DNA.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    /// <summary>
    /// Approve or deny a request with one of the accounts.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class VerificationView : ContentPage
    {
        private readonly VerificationViewModel _viewModel;

        public VerificationView(VerificationViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            BindingContext = _viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
            // Discarding the task lets OnAppearing return before InitAsync finishes, and a fault
            // in that task is not surfaced here.
            _ = _viewModel.InitAsync();
        }
    }
}
