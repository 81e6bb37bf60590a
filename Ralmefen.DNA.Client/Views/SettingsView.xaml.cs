/*
 * Shows the settings page for a SettingsViewModel that it binds to and leaves all logic to. Each
 * time the page appears it records the view model's type on the platform service and starts
 * loading settings. It builds the list's item cells in code, with colours looked up by resource
 * key.
 */
using Ralmefen.DNA.Base.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views {
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SettingsView : ContentPage {

		private readonly SettingsViewModel _viewModel;

		public SettingsView(SettingsViewModel viewModel)
		{
			InitializeComponent();
			// Each row of the list gets a fresh cell from CreateSettingsItemCell.
			PolicyDemandAccountList.ItemTemplate = new DataTemplate(CreateSettingsItemCell);
			_viewModel = viewModel;
			BindingContext = _viewModel;
		}

		protected override void OnAppearing()
		{
			base.OnAppearing();
			_viewModel.PlatformService.CurrentType = _viewModel.GetType();
			// The task is discarded, so OnAppearing returns without waiting for settings to finish
			// loading.
			_ = _viewModel.LoadSettingsAsyncUI();
		}

		/// <summary>
		/// The view model leaves the page itself when it has to (policy merge); otherwise back
		/// does nothing on this root page.
		/// </summary>
		protected override bool OnBackButtonPressed()
		{
			_viewModel.OnBack();
			return true;
		}

		private ViewCell CreateSettingsItemCell()
		{
			var itemFrame = new Frame {
				Margin = new Thickness(5d, 5d, 5d, 0d),
				BackgroundColor = (Color)GetStaticResource("AppBackgroundColor"),
				CornerRadius = 5f,
				HasShadow = false,
				VerticalOptions = LayoutOptions.FillAndExpand
			};

			var itemLabel = new Label {
				TextColor = (Color)GetStaticResource("AppTextColor"),
				VerticalOptions = LayoutOptions.Center
			};
			// Binding to "." uses the whole list item as the label text.
			itemLabel.SetBinding(Label.TextProperty, ".");

			itemFrame.Content = itemLabel;

			return new ViewCell { View = itemFrame };
		}

		/// <summary>
		/// Looks in the page's own resources first, then the application's, and returns null if
		/// neither has the key.
		/// </summary>
		private object GetStaticResource(string key)
		{
			object value;
			if (Resources != null && Resources.TryGetValue(key, out value))
				return value;
			if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
				return value;
			return null;
		}
	}
}
