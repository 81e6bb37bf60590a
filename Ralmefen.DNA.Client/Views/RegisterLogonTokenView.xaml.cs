/*
 * Shows a Xamarin.Forms page that lists devices from the bound view model and builds each list row
 * in code. The constructor installs the code-built row template on DeviceListView and then makes
 * the view model the page's binding context. OnAppearing records the view model's type on its
 * platform service before starting its asynchronous initialisation. Each row binds to its item's
 * KeyName, UVSupported, ReadyToUse, PINSupported and DeviceSelectedCallback, and looks up colours,
 * styles and a converter first on this page, then on the application.
 */
namespace Ralmefen.DNA.Client.Views
{
    using Ralmefen.DNA.Base.ViewModels;
    using Ralmefen.DNA.Client.Extensions;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegisterLogonTokenView : ContentPage
    {
        private readonly RegisterLogonTokenViewModel _viewModel;

        public RegisterLogonTokenView(RegisterLogonTokenViewModel viewModel)
        {
            // Must run first so that DeviceListView exists before its template is set.
            InitializeComponent();
            // The page is the template's only parent, so resources declared in this page's XAML
            // are found before application-wide ones.
            var deviceTemplate = new DeviceCellTemplate { parentValues = new object[] { this } };
            // The DataTemplate calls LoadDataTemplate whenever it needs a new cell, so each row
            // gets its own Grid and controls rather than shared instances.
            DeviceListView.ItemTemplate = new DataTemplate(deviceTemplate.LoadDataTemplate);
            _viewModel = viewModel;
            BindingContext = _viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
            // The returned task is discarded, so appearing does not wait for initialisation, and
            // initialisation starts again on every appearance.
            _ = _viewModel.InitAsync();
        }

        /// <summary>
        /// Stops the key operations still running when the page is left.
        /// </summary>
        public void ClearTasks()
        {
            _viewModel.ClearTasks();
        }

        private sealed partial class DeviceCellTemplate
        {
            /// <summary>
            /// Searched in array order by FindResource; only entries that are VisualElements are
            /// consulted.
            /// </summary>
            internal object[] parentValues;

            internal object LoadDataTemplate()
            {
                var grid = new Grid();
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
                grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(30) });
                // The two star columns split whatever the fixed 150 column leaves: a 400-wide cell
                // loses 10 to frame margins and 20 to padding, leaving 370, so each star column
                // gets (370 - 150) / 2 = 110.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });

                var keyNameLabel = new Label();
                Grid.SetRow(keyNameLabel, 0);
                Grid.SetColumn(keyNameLabel, 0);
                // Spanning both star columns gives the key name the whole width left of the action
                // column.
                Grid.SetColumnSpan(keyNameLabel, 2);
                keyNameLabel.SetBinding(Label.TextProperty, "KeyName");
                keyNameLabel.TextColor = (Color)FindResource("AppTextColor");
                keyNameLabel.VerticalOptions = LayoutOptions.Center;
                grid.Children.Add(keyNameLabel);

                var userVerificationLabel = new Label();
                Grid.SetRow(userVerificationLabel, 1);
                Grid.SetColumn(userVerificationLabel, 0);
                userVerificationLabel.SetBinding(Label.TextProperty, "UVSupported");
                userVerificationLabel.TextColor = (Color)FindResource("AppTextColor");
                userVerificationLabel.VerticalOptions = LayoutOptions.Center;
                grid.Children.Add(userVerificationLabel);

                var readyToUseLabel = new Label();
                Grid.SetRow(readyToUseLabel, 1);
                Grid.SetColumn(readyToUseLabel, 1);
                readyToUseLabel.SetBinding(Label.TextProperty, "ReadyToUse");
                readyToUseLabel.TextColor = (Color)FindResource("AppTextColor");
                readyToUseLabel.VerticalOptions = LayoutOptions.Center;
                grid.Children.Add(readyToUseLabel);

                var actionLayout = new StackLayout();
                Grid.SetRow(actionLayout, 0);
                // The action area spans both 30-unit rows so the button or label sits centred
                // beside the whole entry.
                Grid.SetRowSpan(actionLayout, 2);
                Grid.SetColumn(actionLayout, 2);
                actionLayout.Orientation = StackOrientation.Horizontal;
                actionLayout.WidthRequest = 120.0;

                var notSupportedLabel = new Label();
                Grid.SetRow(notSupportedLabel, 1);
                Grid.SetColumn(notSupportedLabel, 1);
                // Bound to PINSupported through the InverseBoolConverter resource, while the
                // select button below binds the same property directly.
                notSupportedLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("PINSupported", converter: (IValueConverter)FindResource("InverseBoolConverter")));
                // The text is fetched once, when the cell is built, by calling the markup
                // extension directly with no service provider.
                notSupportedLabel.Text = (string)((IMarkupExtension)new TextProviderExtension { Key = "not_supported" }).ProvideValue(null);
                notSupportedLabel.TextColor = (Color)FindResource("AppTextColor");
                notSupportedLabel.VerticalOptions = LayoutOptions.Center;
                actionLayout.Children.Add(notSupportedLabel);

                var selectButton = new Button();
                selectButton.Style = (Style)FindResource("AppButtonStyle");
                // The command comes from the row's own item, not from the page's view model.
                selectButton.SetBinding(Button.CommandProperty, "DeviceSelectedCallback");
                selectButton.HorizontalOptions = LayoutOptions.End;
                selectButton.SetBinding(VisualElement.IsVisibleProperty, "PINSupported");
                selectButton.Text = (string)((IMarkupExtension)new TextProviderExtension { Key = "select" }).ProvideValue(null);
                selectButton.VerticalOptions = LayoutOptions.Center;
                selectButton.WidthRequest = 120.0;
                actionLayout.Children.Add(selectButton);

                grid.Children.Add(actionLayout);

                var frame = new Frame();
                frame.Margin = new Thickness(5.0, 5.0, 5.0, 0.0);
                frame.Padding = new Thickness(10.0);
                frame.BackgroundColor = (Color)FindResource("AppBackgroundColor");
                frame.CornerRadius = 5f;
                frame.HasShadow = false;
                frame.VerticalOptions = LayoutOptions.FillAndExpand;
                frame.Content = grid;

                // ListView rows must be cells, so the framed grid is wrapped in a ViewCell.
                return new ViewCell { View = frame };
            }

            /// <summary>
            /// Returns the first match from a parent's Resources, otherwise the application's,
            /// otherwise null; a null result makes the unboxing casts to Color throw.
            /// </summary>
            private object FindResource(string key)
            {
                if (parentValues != null)
                {
                    foreach (var value in parentValues)
                    {
                        if (value is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out var resource))
                        {
                            return resource;
                        }
                    }
                }

                object applicationResource = null;
                // The null-conditional calls leave applicationResource null when there is no
                // current application or it has no resources.
                Application.Current?.Resources?.TryGetValue(key, out applicationResource);
                return applicationResource;
            }
        }
    }
}
