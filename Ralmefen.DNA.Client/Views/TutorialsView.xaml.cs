/*
 * Binds the page to the given view model and, each time the page appears, writes that view model's
 * runtime type to its PlatformService; nothing else runs in the code-behind.
 */
using Ralmefen.DNA.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    /// <summary>
    /// The tutorial pages, first run and from the menu.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TutorialsView : ContentPage
    {
        private readonly TutorialsViewModel _viewModel;

        public TutorialsView(TutorialsViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            BindingContext = _viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
        }
    }
}
