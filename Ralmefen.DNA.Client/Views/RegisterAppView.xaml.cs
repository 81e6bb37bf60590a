/*
 * Builds a PIN-creation page entirely in code: a background image, a scrolling column of labels,
 * two password entries, buttons and status indicators, plus a footer with a logo and a tappable
 * web label. Every button, entry and the tap gesture bind by property path to the BindingContext,
 * which supplies commands, visibility, error text and busy state. Static helpers read app
 * resources, localized text and platform images.
 */
using Ralmefen.DNA.Client.Behaviors;
using Ralmefen.DNA.Client.Extensions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    public partial class RegisterAppView : ContentPage
    {
        /// <summary>
        /// Only control kept as a field; it stays null until InitializeComponent runs.
        /// </summary>
        Entry TxtPin;

        /// <summary>
        /// Builds the whole page in code; bindings resolve against whatever BindingContext is set
        /// later.
        /// </summary>
        private void InitializeComponent()
        {
            BackgroundColor = GetResource<Color>("AppBackgroundColor");
            NavigationPage.SetHasNavigationBar(this, false);

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(110) });

            var backgroundImage = new Image
            {
                TranslationY = 2,
                VerticalOptions = LayoutOptions.End,
                HeightRequest = 500,
                Source = GetImage("login_back"),
                Aspect = Aspect.Fill,
                IsVisible = Device.RuntimePlatform != Device.macOS
            };
            Grid.SetRow(backgroundImage, 0);
            Grid.SetRowSpan(backgroundImage, 2);
            grid.Children.Add(backgroundImage);

            var content = new StackLayout { Margin = new Thickness(0, 20, 0, 0) };

            content.Children.Add(new Image
            {
                AutomationId = "imgDna",
                VerticalOptions = LayoutOptions.Center,
                Source = GetImage("dna_icon"),
                HeightRequest = 100,
                HorizontalOptions = LayoutOptions.Center
            });

            content.Children.Add(new Label
            {
                AutomationId = "lblDnaTitle",
                LineBreakMode = LineBreakMode.NoWrap,
                Text = GetText("ralmefen_authenticator"),
                Margin = new Thickness(0, 10, 0, 0),
                FontAttributes = FontAttributes.Bold,
                TextColor = GetResource<Color>("AppTextColor"),
                FontSize = GetResource<OnPlatform<double>>("DnaMediumSize"),
                HorizontalOptions = LayoutOptions.Center
            });

            content.Children.Add(new Label
            {
                Margin = new Thickness(0, 20, 0, 0),
                LineBreakMode = LineBreakMode.NoWrap,
                AutomationId = "lblCreatePinTitle",
                Text = GetText("createpassword_title"),
                HorizontalOptions = LayoutOptions.Center,
                TextColor = GetResource<Color>("AppTextColor"),
                FontSize = GetResource<OnPlatform<double>>("DnaMediumSize"),
                FontAttributes = FontAttributes.Bold
            });

            content.Children.Add(new Label
            {
                Margin = new Thickness(0, 10, 0, 0),
                AutomationId = "lblPin",
                LineBreakMode = LineBreakMode.NoWrap,
                Text = GetText("password"),
                HorizontalOptions = LayoutOptions.Center,
                TextColor = GetResource<Color>("AppTextColor"),
                FontSize = GetResource<OnPlatform<double>>("DnaMicroSize")
            });

            TxtPin = new Entry
            {
                Margin = new Thickness(0, 0, 25, 0),
                AutomationId = "TxtPin",
                StyleId = "TxtPin",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                IsPassword = true,
                FontSize = GetResource<OnPlatform<double>>("DnaEntryTextSize"),
                Placeholder = GetEntryPlaceholder()
            };
            TxtPin.SetBinding(Entry.TextProperty, "Pin.Value", BindingMode.TwoWay);
            TxtPin.Behaviors.Add(CreateTextChangedBehavior("PinValidationCommand"));
            content.Children.Add(CreateInputFrame(TxtPin));

            content.Children.Add(new Label
            {
                Margin = new Thickness(0, 10, 0, 0),
                AutomationId = "lblConfirmPin",
                LineBreakMode = LineBreakMode.NoWrap,
                Text = GetText("confirm_password"),
                TextColor = GetResource<Color>("AppTextColor"),
                HorizontalOptions = LayoutOptions.Center,
                FontSize = GetResource<OnPlatform<double>>("DnaMicroSize")
            });

            var confirmPinEntry = new Entry
            {
                Margin = new Thickness(0, 0, 25, 0),
                AutomationId = "TxtConfirmPin",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
                IsPassword = true,
                FontSize = GetResource<OnPlatform<double>>("DnaEntryTextSize"),
                Placeholder = GetEntryPlaceholder()
            };
            confirmPinEntry.SetBinding(Entry.TextProperty, "ConfirmPin.Value", BindingMode.TwoWay);
            confirmPinEntry.SetBinding(Entry.ReturnCommandProperty, "CreatePinCommand");
            confirmPinEntry.Behaviors.Add(CreateTextChangedBehavior("ConfirmPinValidationCommand"));
            content.Children.Add(CreateInputFrame(confirmPinEntry));

            var buttonRow = new StackLayout
            {
                Margin = new Thickness(0, 10, 0, 0),
                Orientation = StackOrientation.Horizontal,
                HorizontalOptions = LayoutOptions.Center,
                Spacing = 10
            };

            var cancelButton = new Button
            {
                WidthRequest = 140,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center,
                Text = GetText("cancel"),
                Style = GetResource<Style>("AppButtonStyle")
            };
            cancelButton.SetBinding(IsVisibleProperty, "BothLoginAvailable");
            cancelButton.SetBinding(Button.CommandProperty, "CancelPinCommand");
            buttonRow.Children.Add(cancelButton);

            var createPinButton = new Button
            {
                WidthRequest = 140,
                VerticalOptions = LayoutOptions.Center,
                AutomationId = "lblbtnCreatePin",
                HorizontalOptions = LayoutOptions.Center,
                Text = GetText("createpassword_title"),
                Style = GetResource<Style>("AppButtonStyle")
            };
            createPinButton.SetBinding(Button.CommandProperty, "CreatePinCommand");
            buttonRow.Children.Add(createPinButton);

            content.Children.Add(buttonRow);

            var biometricButton = new Button
            {
                Margin = new Thickness(0, 20, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(20, 0),
                WidthRequest = 240,
                Style = GetResource<Style>("AppButtonStyle")
            };
            biometricButton.SetBinding(IsVisibleProperty, "ShowBiometricButton");
            biometricButton.SetBinding(Button.TextProperty, "BioLoginMessage");
            biometricButton.SetBinding(Button.CommandProperty, "BiometricLoginCommand");
            content.Children.Add(biometricButton);

            var continueButton = new Button
            {
                Margin = new Thickness(0, 20, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(20, 0),
                WidthRequest = 240,
                Text = GetText("continue_to_app"),
                Style = GetResource<Style>("AppButtonStyle")
            };
            continueButton.SetBinding(IsVisibleProperty, "ShowBiometricButton");
            continueButton.SetBinding(Button.CommandProperty, "ContinueToAppCommand");
            content.Children.Add(continueButton);

            var continueWithoutPinButton = new Button
            {
                Margin = new Thickness(0, 5, 0, 0),
                HorizontalOptions = LayoutOptions.Center,
                Padding = new Thickness(20, 0),
                WidthRequest = 240,
                Text = GetText("continuewihout_pin"),
                Style = GetResource<Style>("AppButtonStyle")
            };
            continueWithoutPinButton.SetBinding(IsVisibleProperty,
                new Binding("ShowBiometricButton", converter: GetResource<IValueConverter>("InverseBoolConverter")));
            continueWithoutPinButton.SetBinding(Button.CommandProperty, "ContinueWithoutPinCommand");
            content.Children.Add(continueWithoutPinButton);

            var errorLabel = new Label
            {
                Margin = new Thickness(0, 20, 0, 0),
                AutomationId = "lblError",
                VerticalOptions = LayoutOptions.End,
                TextColor = GetResource<Color>("AppTextColor"),
                HorizontalTextAlignment = TextAlignment.Center
            };
            errorLabel.SetBinding(Label.TextProperty, "ErrorMessage");
            content.Children.Add(errorLabel);

            var busyIndicator = new ActivityIndicator
            {
                Margin = new Thickness(0, 5, 0, 0),
                VerticalOptions = LayoutOptions.End,
                Color = GetResource<Color>("AppTextColor"),
                HorizontalOptions = LayoutOptions.Center,
                IsRunning = true,
                IsEnabled = true
            };
            busyIndicator.SetBinding(IsVisibleProperty, "IsBusy");
            content.Children.Add(busyIndicator);

            var scrollView = new ScrollView
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Content = content
            };
            Grid.SetRow(scrollView, 0);
            grid.Children.Add(scrollView);

            var footer = new StackLayout { VerticalOptions = LayoutOptions.Center };
            Grid.SetRow(footer, 1);

            footer.Children.Add(new Image
            {
                VerticalOptions = LayoutOptions.Center,
                Source = GetImage("ralmefenlogo_white"),
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.Center
            });

            var webLabel = new Label
            {
                LineBreakMode = LineBreakMode.NoWrap,
                Text = "www.vendor.example",
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.Center
            };
            var webTap = new TapGestureRecognizer();
            webTap.SetBinding(TapGestureRecognizer.CommandProperty, "OpenRalmefenWebCommand");
            webLabel.GestureRecognizers.Add(webTap);
            footer.Children.Add(webLabel);

            grid.Children.Add(footer);

            Content = grid;
        }

        private Frame CreateInputFrame(Entry entry)
        {
            var row = new StackLayout { Orientation = StackOrientation.Horizontal };
            row.Children.Add(new Image
            {
                VerticalOptions = LayoutOptions.Center,
                Source = GetImage("ic_lock_black"),
                HeightRequest = 25,
                WidthRequest = 25,
                HorizontalOptions = LayoutOptions.Center
            });
            // Added after the lock icon, so the icon sits to the left of the entry.
            row.Children.Add(entry);

            // Fixed 270 width keeps both PIN fields the same size.
            return new Frame
            {
                WidthRequest = 270,
                MinimumHeightRequest = GetResource<OnPlatform<double>>("AppInputHeight"),
                HorizontalOptions = LayoutOptions.Center,
                Style = GetResource<Style>("AppTextFrameStyle"),
                Content = row
            };
        }

        private static EventToCommandBehavior CreateTextChangedBehavior(string commandPath)
        {
            var behavior = new EventToCommandBehavior();
            // Fires the bound command on every keystroke, so each PIN field is validated as it
            // changes.
            behavior.SetValue(EventToCommandBehavior.EventNameProperty, "TextChanged");
            behavior.SetBinding(EventToCommandBehavior.CommandProperty, commandPath);
            return behavior;
        }

        private static string GetEntryPlaceholder()
        {
            // On macOS the placeholder is an empty string; on every other platform it is null,
            // leaving the entry's default placeholder.
            return Device.RuntimePlatform == Device.macOS ? string.Empty : null;
        }

        private static T GetResource<T>(string key)
        {
            // Direct cast, so a missing key or a resource of another type throws at page build
            // time instead of falling back.
            return (T)Application.Current.Resources[key];
        }

        private static string GetText(string key)
        {
            // The cast requires the extension to yield a string; any other value throws.
            return (string)((IMarkupExtension)new TextProviderExtension { Key = key }).ProvideValue(null);
        }

        private static ImageSource GetImage(string fileName)
        {
            // The string cast comes first, then ImageSource's string conversion turns the file
            // name into an image source.
            return (ImageSource)(string)((IMarkupExtension)new PlatformImageExtension { FileName = fileName }).ProvideValue(null);
        }
    }
}
