/*
 * A Xamarin.Forms page for a RegisterAppViewModel, which it uses as its binding context. The id
 * constructor merges shared resource dictionaries before Setup runs InitializeComponent, so the
 * XAML can resolve resources from them. Setup also gives the view model a callback that focuses
 * the PIN field. OnAppearing records the view model's type on its platform service before calling
 * Init.
 */
using System;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.ViewModels;
using Newtonsoft.Json;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.PlatformConfiguration.WindowsSpecific;

namespace Ralmefen.DNA.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegisterAppView : ContentPage
    {
        private RegisterAppViewModel _viewModel;
        public RegisterAppView()
        {
            InitializeComponent();
        }

        public RegisterAppView(RegisterAppViewModel viewModel)
        {
            Setup(viewModel);
        }

        public RegisterAppView(RegisterAppViewModel viewModel, int id)
        {
            Resources.MergedDictionaries.Add(DnaResourceDictionary.SharedInstanse);
            // An id of 0 selects the Mac dictionary, and any other value selects the black
            // variant.
            if (id == 0)
            {
                Resources.MergedDictionaries.Add(DnaResourceDictionaryMac.SharedInstance);
            }
            else
            {
                Resources.MergedDictionaries.Add(DnaResourceDictionaryMacBlack.SharedInstance);
            }

            Setup(viewModel);
        }

        private void Setup(RegisterAppViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            BindingContext = _viewModel;
            _viewModel.FocusPinCallback = async () => {
                // ConfigureAwait(true) resumes on the captured context after 100 ms, so Focus runs
                // there; on macOS no focus is attempted.
                await Task.Delay(100).ConfigureAwait(true);
                if (Device.RuntimePlatform != "macOS")
                    TxtPin?.Focus();
            };
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
            _viewModel.Init();
        }
    }
}
