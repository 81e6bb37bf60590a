using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Views {
	public partial class SettingsView : ContentPage {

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
			// Path "." binds the text to the list entry itself rather than to one of its
			// properties.
			itemLabel.SetBinding(Label.TextProperty, ".");

			itemFrame.Content = itemLabel;

			return new ViewCell { View = itemFrame };
		}

		/// <summary>
		/// Page resources win over application ones; returns null when neither holds the key.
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
