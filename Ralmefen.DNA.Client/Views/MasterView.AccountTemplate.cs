/*
 * Builds, in code, the row cell for the account list in MasterView: a four-column, two-row grid
 * whose overlapping children switch on and off through bindings to the row's item.
 * LoadDataTemplate creates a fresh cell on each call, and FindResource supplies its converters,
 * font sizes and colours. It looks first in the elements held in parentValues and then in the
 * application resources. So parentValues must be set before the first call.
 */
using Autofac;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Client.Extensions;
using Ralmefen.DNA.Client.Renderers;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Client.Components;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace Ralmefen.DNA.Client.Views
{
    public partial class MasterView : ContentPage
    {
        private sealed partial class AccountTemplateLoader
        {
            internal MasterView root;
            /// <summary>
            /// Elements searched for resources by FindResource, in array order, so an earlier
            /// element's entry hides a later one with the same key; it must not be null when
            /// LoadDataTemplate runs, or the foreach throws.
            /// </summary>
            internal object[] parentValues;

            /// <summary>
            /// Create a data template of the ListView template
            /// </summary>
            /// <returns></returns>
            internal object LoadDataTemplate()
            {
                var cell = new ExtendedViewCell();
                // Alpha 85 of 255 gives a selection highlight of about one third opacity, so the
                // row content stays readable when selected.
                cell.SetValue(ExtendedViewCell.SelectedBackgroundColorProperty, Color.FromRgba(41, 121, 255, 85));

                // The two star rows split the requested 70 height evenly, 35 each, giving a name
                // line and a description line.
                var grid = new Grid { HeightRequest = 70 };
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
                // Columns are 5 for the marker strip, 50 for the icon, the remaining width for
                // text and 30 for the trailing warning or badge; with a 400-wide row the text
                // column gets 315.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });

                var marker = new BoxView
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    WidthRequest = 5
                };
                // The marker spans both rows so the coloured strip runs the full row height.
                Grid.SetRowSpan(marker, 2);
                Grid.SetColumn(marker, 0);
                marker.SetBinding(VisualElement.BackgroundColorProperty,
                    new Binding("IsDefaultAccount", converter: (IValueConverter)FindResource("MarkerColorConverter")));
                grid.Children.Add(marker);

                var accountImage = new CircleImage
                {
                    Aspect = Aspect.AspectFill,
                    HeightRequest = 44,
                    WidthRequest = 44,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                // Column 1 stacks three views (account image, settings icon, letter frame) in the
                // same cell; only their IsVisible bindings decide which shows, and if several are
                // true they overlap, with later-added children drawn on top.
                Grid.SetRowSpan(accountImage, 2);
                Grid.SetColumn(accountImage, 1);
                accountImage.SetBinding(VisualElement.IsVisibleProperty, "ShowImage");
                accountImage.SetBinding(Image.SourceProperty,
                    new Binding("ImageUrl", converter: (IValueConverter)FindResource("ImageConverter")));
                grid.Children.Add(accountImage);

                var settingsImage = new CircleImage
                {
                    Aspect = Aspect.AspectFill,
                    HeightRequest = 24,
                    WidthRequest = 24,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRowSpan(settingsImage, 2);
                Grid.SetColumn(settingsImage, 1);
                settingsImage.SetBinding(VisualElement.IsVisibleProperty, "IsSettings");
                settingsImage.SetBinding(Image.SourceProperty,
                    new Binding("ImageUrl", converter: (IValueConverter)FindResource("ImageConverter")));
                grid.Children.Add(settingsImage);

                var letterFrame = new Frame
                {
                    Padding = new Thickness(0),
                    CornerRadius = 22f,
                    HasShadow = false,
                    HeightRequest = 44,
                    WidthRequest = 44,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRowSpan(letterFrame, 2);
                Grid.SetColumn(letterFrame, 1);
                letterFrame.SetBinding(VisualElement.BackgroundColorProperty,
                    new Binding("BackgroundColor", converter: (IValueConverter)FindResource("SafeColorConverter")));
                letterFrame.SetBinding(VisualElement.IsVisibleProperty, "ShowLabel");
                var letterStack = new StackLayout { VerticalOptions = LayoutOptions.Center };
                var letterLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = (OnPlatform<double>)FindResource("DnaLargeSize"),
                    TextColor = (Color)FindResource("AppTextColor"),
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                letterLabel.SetBinding(Label.TextProperty, "FirstLetter");
                letterStack.Children.Add(letterLabel);
                letterFrame.Content = letterStack;
                grid.Children.Add(letterFrame);

                var nameLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = (OnPlatform<double>)FindResource("DnaSmallSize"),
                    LineBreakMode = LineBreakMode.TailTruncation,
                    TextColor = (Color)FindResource("AppTextColor"),
                    VerticalOptions = LayoutOptions.End
                };
                // Name and description take one row each in the text column; both hide on
                // ShowItem, and the settings label below spans both rows in the same column for
                // settings entries.
                Grid.SetRow(nameLabel, 0);
                Grid.SetColumn(nameLabel, 2);
                nameLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowItem");
                nameLabel.SetBinding(Label.TextProperty, "AccountName");
                grid.Children.Add(nameLabel);

                var descriptionLabel = new Label
                {
                    Margin = new Thickness(0, 5, 0, 0),
                    FontSize = (OnPlatform<double>)FindResource("DnaSmallSize"),
                    LineBreakMode = LineBreakMode.TailTruncation,
                    TextColor = (Color)FindResource("AppTextColor"),
                    VerticalOptions = LayoutOptions.Start
                };
                Grid.SetRow(descriptionLabel, 1);
                Grid.SetColumn(descriptionLabel, 2);
                descriptionLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowItem");
                descriptionLabel.SetBinding(Label.TextProperty, "SmartDescription");
                grid.Children.Add(descriptionLabel);

                var warningImage = new Image
                {
                    Margin = new Thickness(0, 0, 10, 0),
                    HeightRequest = 24,
                    WidthRequest = 24,
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRowSpan(warningImage, 2);
                Grid.SetColumn(warningImage, 3);
                warningImage.SetBinding(VisualElement.IsVisibleProperty, "IsSocketWarning");
                // ProvideValue is called directly with a null service provider. Its result must be
                // a string, or the (string) cast throws. The string then converts implicitly to a
                // file-based ImageSource.
                warningImage.Source = (ImageSource)(string)((IMarkupExtension)new PlatformImageExtension { FileName = "ic_connection_warning" }).ProvideValue(null);
                var warningTap = new TapGestureRecognizer();
                // The gesture recognizer gets the image's binding context, so the command comes
                // from the row item and a tap runs that item's reconnect command.
                warningTap.SetBinding(TapGestureRecognizer.CommandProperty, "TryConnectingToSocketCommand");
                warningImage.GestureRecognizers.Add(warningTap);
                grid.Children.Add(warningImage);

                var settingsLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = (OnPlatform<double>)FindResource("DnaSmallSize"),
                    LineBreakMode = LineBreakMode.TailTruncation,
                    TextColor = (Color)FindResource("AppTextColor"),
                    VerticalOptions = LayoutOptions.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };
                // Spanning both rows and centring vertically puts the single settings title in the
                // middle of the 70-high row.
                Grid.SetRowSpan(settingsLabel, 2);
                Grid.SetColumn(settingsLabel, 2);
                settingsLabel.SetBinding(VisualElement.IsVisibleProperty, "IsSettings");
                settingsLabel.SetBinding(Label.TextProperty, "SettingsName");
                grid.Children.Add(settingsLabel);

                // Size 26 with radius 13 makes a round red badge. It shares column 3 with the
                // warning image, and being added later it is drawn over it when both are visible.
                var notificationFrame = new Frame
                {
                    Padding = new Thickness(0),
                    BackgroundColor = Color.FromRgb(183, 28, 28),
                    CornerRadius = 13f,
                    HasShadow = false,
                    HeightRequest = 26,
                    WidthRequest = 26,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                Grid.SetRowSpan(notificationFrame, 2);
                Grid.SetColumn(notificationFrame, 3);
                notificationFrame.SetBinding(VisualElement.IsVisibleProperty, "NotificationVisible");
                var notificationStack = new StackLayout { VerticalOptions = LayoutOptions.Center };
                var notificationLabel = new Label
                {
                    FontAttributes = FontAttributes.Bold,
                    FontSize = (OnPlatform<double>)FindResource("DnaMicroSize"),
                    TextColor = Color.White,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };
                // NotificationCount is shown as bound, with no formatting or converter on this
                // label.
                notificationLabel.SetBinding(Label.TextProperty, "NotificationCount");
                notificationStack.Children.Add(notificationLabel);
                notificationFrame.Content = notificationStack;
                grid.Children.Add(notificationFrame);

                cell.View = grid;
                // The method returns object, not ViewCell, so callers receive the cell untyped.
                return cell;
            }

            /// <summary>
            /// Resolves a resource key from the nearest matching parent dictionary before falling
            /// back to the application level. With parentValues holding a page whose Resources lack
            /// "ImageConverter", the loop skips it and Application.Current.Resources supplies the
            /// value. Entries that are not VisualElements, or that have null Resources, are skipped
            /// rather than failing.
            /// </summary>
            private object FindResource(string key)
            {
                foreach (var parent in parentValues)
                {
                    if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var value))
                        return value;
                }
                // Reached only when no listed element defines the key. The application
                // dictionary's indexer is used rather than TryGetValue, so a key missing here too
                // is not returned as null.
                return Application.Current.Resources[key];
            }
        }
    }
}
