/*
 * Login page that binds to a LoginAppViewModel and gives it a callback for moving focus to the PIN
 * field. The two-argument constructor merges a shared dictionary and a theme dictionary chosen by
 * id before the XAML loads. Each appearance records the view model's runtime type with its
 * platform service, then starts Init in the background.
 */
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Ralmefen.DNA.Base.ViewModels;

namespace Ralmefen.DNA.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginAppView : ContentPage
    {
        private LoginAppViewModel _viewModel;

        public LoginAppView()
        {
            InitializeComponent();
        }

        public LoginAppView(LoginAppViewModel viewModel)
        {

            Setup(viewModel);

        }


        public LoginAppView(LoginAppViewModel viewModel, int id)
        {

            // Merged before Setup, because InitializeComponent there resolves the page's
            // resources.
            Resources.MergedDictionaries.Add(DnaResourceDictionary.SharedInstanse);

            // Only id 0 selects the Mac dictionary; any other value, such as 1 or -1, gets the
            // dark one.
            if (id == 0)
            {
                Resources.MergedDictionaries.Add(DnaResourceDictionaryMac.SharedInstance);
            }
            else
            { //dark theme
                Resources.MergedDictionaries.Add(DnaResourceDictionaryMacBlack.SharedInstance);
            }

            Setup(viewModel);

        }

        private void Setup(LoginAppViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;

            _viewModel.FocusPinCallback = async () =>
            {
                await Task.Delay(100);
                TxtPin.Focus();
            };


            BindingContext = _viewModel;
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();

            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
            // Init is started without being awaited, so OnAppearing returns before it finishes.
            Task.Factory.StartNew(async () =>
            {
                await _viewModel.Init();
            });
        }

    }
}
