/*
 * Xamarin.Forms error page that binds either a design-time view model or a supplied
 * ErrorViewModel, then reports that view model's type to its platform service whenever the page
 * appears.
 */
using Ralmefen.DNA.Base.DesignViewModels;
using Ralmefen.DNA.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ErrorView : ContentPage
	{
		#region Private Members

		/// <summary>
		/// Set only by the constructor that takes a view model.
		/// </summary>
		private ErrorViewModel _viewModel;

		#endregion

		#region Constructors

		public ErrorView()
		{
			InitializeComponent();
			BindingContext = new DesignErrorViewModel();
		}

		public ErrorView(ErrorViewModel viewModel)
		{
			InitializeComponent();
			_viewModel = viewModel;
			BindingContext = _viewModel;
		}

		#endregion
		
		#region Overidden Methods
		
		protected override void OnAppearing()
		{
			base.OnAppearing();
			// Sets the platform service's CurrentType to the runtime type of the bound view model.
			_viewModel.PlatformService.CurrentType = _viewModel.GetType();
		}

		#endregion
	}
}
