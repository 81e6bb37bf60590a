/*
 * Shows a Xamarin.Forms page bound to a SuccessViewModel. The themed constructor merges a shared
 * resource dictionary plus one of two variants before loading the XAML. Each time the page
 * appears, it records the view model's runtime type on its platform service and then calls Init.
 */
using Ralmefen.DNA.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SuccessView : ContentPage
    {
        private SuccessViewModel _viewModel;
        public SuccessView()
        {
            InitializeComponent();
        }

        public SuccessView(SuccessViewModel viewModel)
        {     
            InitializeComponent();
            _viewModel = viewModel;
            BindingContext = _viewModel;
        }
        public SuccessView(SuccessViewModel viewModel, int id)
        {
            // Dictionaries are merged before InitializeComponent so resources the XAML references
            // already exist when it loads.
            Resources.MergedDictionaries.Add(DnaResourceDictionary.SharedInstanse);
            // An id of 0 picks the Mac dictionary; any other value, such as 1 or -1, picks the
            // black variant.
            if (id == 0)
            {
                Resources.MergedDictionaries.Add(DnaResourceDictionaryMac.SharedInstance);
            }           
            else Resources.MergedDictionaries.Add(DnaResourceDictionaryMacBlack.SharedInstance);
            InitializeComponent();
            _viewModel = viewModel;
            BindingContext = _viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The type is set before Init, so the service already names this view model while Init
            // runs.
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();

            _viewModel.Init();
        }
    }
}
