/*
 * Binds the page to the given view model; whenever the page appears, it records the view model's
 * runtime type on its PlatformService and then calls Init.
 */
using Ralmefen.DNA.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    /// <summary>
    /// Change an expired or expiring password, PIN or path.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ChangeSecurityCodeView : ContentPage
    {
        private readonly ChangeSecurityCodeViewModel _viewModel;

        public ChangeSecurityCodeView(ChangeSecurityCodeViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            BindingContext = _viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
            // Init runs on every appearance and after CurrentType is set, so coming back to this
            // page calls it again.
            _viewModel.Init();
        }
    }
}
