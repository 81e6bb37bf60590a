using Ralmefen.DNA.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    /// <summary>
    /// One logon request: where it came from, and continue, cancel or delete.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NotificationDetailView : ContentPage
    {
        private readonly NotificationDetailViewModel _viewModel;

        public NotificationDetailView(NotificationDetailViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            BindingContext = _viewModel;
            // There is no map control here: the location shows as coordinates where the view
            // model would show a map.
            _viewModel.ShowMapCallback = () => MapLabel.IsVisible = _viewModel.DisplayMap;
            _viewModel.InitUI();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
            _viewModel.CheckIfNotificationCleared();
        }
    }
}
