/*
 * Supplies the main page's code-behind: the constructor makes a MasterViewModal the binding
 * context, builds the XAML content, then runs three initialisation steps in a fixed order. A
 * static factory produces the cell template for account list rows. Each row is one horizontal
 * strip of views whose visibility and content bind to AccountItem properties, so a single template
 * serves regular accounts, settings entries, letter avatars, socket warnings and notification
 * badges. A nested converter turns hex colour strings into Color values for the letter avatar
 * background.
 */
using Ralmefen.DNA.Base.Models.User;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Ralmefen.DNA.Base.Services.App;
using Ralmefen.DNA.Common.Services.UserService;
using Ralmefen.DNA.Common.Services.AccountService;
using Ralmefen.DNA.Base.Services.Sockets;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Client.Views.Settings;
using Ralmefen.DNA.Client.Views.Media;
using Ralmefen.DNA.Client.Views.Wallet;
using Ralmefen.DNA.Client.Views.Tasks;
using Ralmefen.DNA.Client.Views.Accounts;
using System;
using System.Globalization;
using Ralmefen.DNA.Client.Views.Notifications;
using Ralmefen.DNA.Base.Models.Notifications;
using Ralmefen.DNA.Common.Services.NotificationService;
using Ralmefen.DNA.Client.Views.Sync;
using Ralmefen.DNA.Client.Views.Folders.FolderIconPage;
using Ralmefen.DNA.Client.Controls.CircularImage;

namespace Ralmefen.DNA.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MasterView : ContentPage
    {
        /// <summary>
        /// Typed reference to the same object assigned as BindingContext, so code here can reach
        /// the view model without casting.
        /// </summary>
        MasterViewModal modal;

        public MasterView()
        {
            // Set before InitializeComponent so XAML bindings resolve against the view model as
            // they are created rather than being rebound afterwards.
            BindingContext = modal = new MasterViewModal();
            InitializeComponent();

            // These run only after InitializeComponent, so the page content already exists when
            // they do.
            InitActions();
            InitEvents();
            InitAcounts();
        }

        /// <summary>
        /// The factory delegate runs once for each cell the list creates, so every row gets its own
        /// fresh set of views and none are shared between rows.
        /// </summary>
        static DataTemplate CreateAccountItemTemplate()
        {
            return new DataTemplate(() =>
            {
                // Thin accent bar at the left edge, visible only on the default account's row.
                var defaultMarker = new BoxView { WidthRequest = 4, Color = Color.Accent };
                defaultMarker.SetBinding(VisualElement.IsVisibleProperty, nameof(AccountItem.IsDefaultAccount));

                // This 40px avatar and the 24px settings icon below both take their source from
                // ImageUrl; ShowImage and IsSettings decide which of the two actually appears.
                var accountImage = new Image { WidthRequest = 40, HeightRequest = 40 };
                accountImage.SetBinding(VisualElement.IsVisibleProperty, nameof(AccountItem.ShowImage));
                accountImage.SetBinding(Image.SourceProperty, nameof(AccountItem.ImageUrl));

                var settingsImage = new Image { WidthRequest = 24, HeightRequest = 24 };
                settingsImage.SetBinding(VisualElement.IsVisibleProperty, nameof(AccountItem.IsSettings));
                settingsImage.SetBinding(Image.SourceProperty, nameof(AccountItem.ImageUrl));

                var letterLabel = new Label
                {
                    TextColor = Color.White,
                    HorizontalTextAlignment = TextAlignment.Center,
                    VerticalTextAlignment = TextAlignment.Center
                };
                letterLabel.SetBinding(Label.TextProperty, nameof(AccountItem.FirstLetter));

                // A 40x40 frame with CornerRadius 20, half its side, draws a circle, and zero
                // padding lets the centred letter sit in its middle.
                var letterFrame = new Frame
                {
                    WidthRequest = 40,
                    HeightRequest = 40,
                    CornerRadius = 20,
                    Padding = 0,
                    HasShadow = false,
                    Content = letterLabel
                };
                // The item supplies a hex string, which the converter turns into a Color for the
                // circle.
                letterFrame.SetBinding(VisualElement.BackgroundColorProperty, nameof(AccountItem.BackgroundColor), converter: new StringToColorConverter());
                letterFrame.SetBinding(VisualElement.IsVisibleProperty, nameof(AccountItem.ShowLabel));

                var nameLabel = new Label { FontAttributes = FontAttributes.Bold };
                nameLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(AccountItem.ShowItem));
                nameLabel.SetBinding(Label.TextProperty, nameof(AccountItem.AccountName));

                var descriptionLabel = new Label { FontSize = 12 };
                descriptionLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(AccountItem.ShowItem));
                descriptionLabel.SetBinding(Label.TextProperty, nameof(AccountItem.SmartDescription));

                // Shown only on a socket warning; tapping runs the item's reconnect command.
                var warningButton = new Button { Text = "!", WidthRequest = 32, HeightRequest = 32 };
                warningButton.SetBinding(VisualElement.IsVisibleProperty, nameof(AccountItem.IsSocketWarning));
                warningButton.SetBinding(Button.CommandProperty, nameof(AccountItem.TryConnectingToSocketCommand));

                var settingsLabel = new Label { VerticalTextAlignment = TextAlignment.Center };
                settingsLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(AccountItem.IsSettings));
                settingsLabel.SetBinding(Label.TextProperty, nameof(AccountItem.SettingsName));

                var countLabel = new Label
                {
                    TextColor = Color.White,
                    FontSize = 10,
                    HorizontalTextAlignment = TextAlignment.Center
                };
                countLabel.SetBinding(Label.TextProperty, nameof(AccountItem.NotificationCount));

                // Red pill holding the notification count, shown only when NotificationVisible is
                // true.
                var badge = new Frame
                {
                    BackgroundColor = Color.Red,
                    CornerRadius = 10,
                    Padding = new Thickness(6, 2),
                    HasShadow = false,
                    VerticalOptions = LayoutOptions.Center,
                    Content = countLabel
                };
                badge.SetBinding(VisualElement.IsVisibleProperty, nameof(AccountItem.NotificationVisible));

                var textStack = new StackLayout
                {
                    Spacing = 0,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Children = { nameLabel, descriptionLabel, settingsLabel }
                };

                // Thickness(0, 6, 10, 6) means no left padding, so the default marker sits flush
                // at the row's edge.
                return new ViewCell
                {
                    View = new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Padding = new Thickness(0, 6, 10, 6),
                        Children = { defaultMarker, accountImage, settingsImage, letterFrame, textStack, warningButton, badge }
                    }
                };
            });
        }

        /// <summary>
        /// Used only for the letter avatar's background colour.
        /// </summary>
        class StringToColorConverter : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // For example "#FF0000" becomes red, while null, an empty string or a non-string
                // value falls back to Color.Default.
                return value is string hex && !string.IsNullOrEmpty(hex) ? Color.FromHex(hex) : Color.Default;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // The BackgroundColor binding is one-way by default, so this reverse direction is
                // not called by the binding here.
                return null;
            }
        }
    }
}
