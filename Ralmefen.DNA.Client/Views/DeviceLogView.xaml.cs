/*
 * Binds the page to the given view model; each time the page appears, it records the view model's
 * runtime type on its PlatformService and then calls Load.
 */
using Ralmefen.DNA.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    /// <summary>
    /// The list of the app's log files.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DeviceLogView : ContentPage
    {
        private readonly DeviceLogViewModel _viewModel;

        public DeviceLogView(DeviceLogViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            BindingContext = _viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
            // This is called on each appearance rather than once in the constructor, so Load runs
            // again whenever the page is shown.
            _viewModel.Load();
        }
    }
}
