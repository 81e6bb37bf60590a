/*
 * Builds a list cell whose label shows a bound validation message, coloured from a bound validity
 * flag through a converter, with styling found in the page's resources first and the application's
 * otherwise.
 */
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Views
{
    public partial class TrainFingerprintView : ContentPage
    {
        private ViewCell CreateValidationMessageCell()
        {
            var cell = new ViewCell();
            // iOS and UWP rows are 65 units tall; all other platforms get 45.
            cell.Height = Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.UWP ? 65 : 45;

            var label = new Label
            {
                BackgroundColor = (Color)FindResource("AppBackgroundColor"),
                FontSize = (OnPlatform<double>)FindResource("DnaSmallSize")
            };
            label.SetBinding(Label.TextProperty, "ValidationMessage");
            // The converter turns the IsValid value into the text colour.
            label.SetBinding(Label.TextColorProperty,
                new Binding("IsValid", converter: (IValueConverter)FindResource("ValidationColorConverter")));

            cell.View = label;
            return cell;
        }

        private object FindResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return value;
            }

            // Reached when the page has no resources or lacks the key.
            return Application.Current.Resources[key];
        }
    }
}
