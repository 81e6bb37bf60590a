/*
 * Hosts a Xamarin.Forms page for a TrainFingerprintViewModel: a constructor optionally merges
 * shared and themed resource dictionaries, Setup loads the XAML, sets the validation-list template
 * and binds the view model, and each appearance records the view model's type on the platform
 * service before calling Init.
 */
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Base.Models;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TrainFingerprintView : ContentPage
    {

        private TrainFingerprintViewModel _viewModel;


        public TrainFingerprintView()
        {
            InitializeComponent();
        }


        public TrainFingerprintView(TrainFingerprintViewModel viewModel)
        {
            Setup(viewModel);
        }

        public TrainFingerprintView(TrainFingerprintViewModel viewModel, int id)
        {
            // Dictionaries are merged before Setup calls InitializeComponent, so resources the
            // XAML references exist when it loads.
            Resources.MergedDictionaries.Add(DnaResourceDictionary.SharedInstanse);

            // An id of 0 picks the Mac dictionary; any other value, such as 1 or -1, picks
            // MacBlack.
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

        private void Setup(TrainFingerprintViewModel viewModel)
        {
            InitializeComponent();
            // The list calls CreateValidationMessageCell to build each cell.
            ValidationRulesList.ItemTemplate = new DataTemplate(CreateValidationMessageCell);
            BindingContext = viewModel;
            _viewModel = viewModel;
        }


        protected override void OnAppearing()
        {
            base.OnAppearing();
            // CurrentType is set before Init on every appearance, so the service holds this type
            // when Init runs.
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
            _viewModel.Init();
        }


    }
}
