/*
 * A Xamarin.Forms page that shows the stages of an authentication flow held in an
 * AppAuthenticationViewModel. The constructor that takes a view model binds the page to it and
 * registers three of the page's methods as callbacks on it. Through these callbacks the page
 * toggles its sections, swaps to the grid card and refills the token picker. OnAppearing starts
 * the view model's UI initialisation. ElementVisibilityChange always hides every second-level
 * section first and then shows those whose view model flags are set, while picker choices and
 * typed answers flow back into the view model.
 */
using System;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Client.Helpers;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Views
{
    public partial class GTKAppAuthenticationView : ContentPage
    {
        AppAuthenticationViewModel _viewModel;
        /// <summary>
        /// Leaves _viewModel unset; only the overload below binds the page and registers the
        /// callbacks.
        /// </summary>
        public GTKAppAuthenticationView()
        {
            InitializeComponent();
        }

        public GTKAppAuthenticationView(AppAuthenticationViewModel viewModel)
        {
            InitializeComponent();

            BindingContext = viewModel;
            _viewModel = viewModel;
            // _viewModel is assigned before the callbacks are registered because each callback
            // method reads it.
            _viewModel.ElementVisibilityChangeCallback = ElementVisibilityChange;
            _viewModel.OpenGridCardViewCallback = OpenGridCardView;
            _viewModel.ListUpdateCallback = ListUpdate;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            // OnAppearing can run more than once for the same page, and each time it awaits the
            // view model's UI initialisation again.
            await _viewModel.InitAsyncUI();
        }

        /// <summary>
        /// Reverses the MainGrid hiding done in OpenGridCardView.
        /// </summary>
        private void HideGridCardView()
        {
            MainGrid.IsVisible = true;
        }

        private void OpenGridCardView(Base.Models.GridCode gridCode)
        {
            MainGrid.IsVisible = false;
                         
            // On macOS and WPF the display density comes from the view model; on other platforms
            // it is read through Xamarin.Essentials DeviceDisplay.
            if (Device.RuntimePlatform == Device.macOS || Device.RuntimePlatform == Device.WPF)
            {
                _viewModel.GetDisplayDensity();
            }
            else
            {
                var mainDisplayInfo = DeviceDisplay.MainDisplayInfo;
                var isPhone = DeviceInfo.Idiom == DeviceIdiom.Phone;
                var density = mainDisplayInfo.Density;
            }
        }

        private void ElementVisibilityChange(int id, bool show)
        {
            // Every call starts from a cleared second level, so a section stays visible only if
            // its flag is still set.
            HideLevelTwo();

            // Id 1 toggles only the authentication method list; any other id rebuilds the second
            // level from the view model flags.
            if (id == 1)
            {
                if (show)
                {
                    GridAuthMethodList.IsVisible = true;
                }
                else
                {
                    GridAuthMethodList.IsVisible = false;
                }
            }
            else
            {
                if (_viewModel.IsTokensVisible)
                {
                    // In message icon mode ListUpdate fills the picker with channels, so tokens
                    // are loaded here only outside that mode.
                    if (!_viewModel.IsMessageIconsVisible)
                    {
                        TokenPicker.ItemsSource = _viewModel.TokenAssignments;
                        TokenPicker.ItemDisplayBinding = new Binding("Id");
                        if (_viewModel.TokenAssignments.Count > 0)
                        {
                            TokenPicker.SelectedIndex = 0;
                        }
                    }

                    if (!GridTokens.IsVisible)
                    {
                        GridTokens.IsVisible = true;
                    }
                }

                if (!GridInput.IsVisible && _viewModel.IsPasswordVisible)
                {
                    GridInput.IsVisible = true;
                }

                if (!GridOTP.IsVisible && _viewModel.IsOTPVisible)
                {
                    GridOTP.IsVisible = true;
                }

                if (!MessageIcons.IsVisible && _viewModel.IsMessageIconsVisible)
                {
                    MessageIcons.IsVisible = true;
                }

                // The hardware message and the sitestamp share ImageCard; if both flags are set,
                // the sitestamp block below runs later and wins.
                if (_viewModel.IsHardwareAuthentication)
                {
                    ImageCardImg.Source = ImageHelper.GetPlatformImageWithoutExtension("settings.gif");
                    ImageCardLbl.Text = Base.Services.TextProvider.GetValue("deviceidauth_message");
                    ImageCard.IsVisible = true;
                }

                if (!GridCardButton.IsVisible && _viewModel.IsGridCardOnScreenVisible)
                {
                    GridCardButton.IsVisible = true;
                }

                // HideLevelTwo has just hidden QandAHolder, so in practice this depends only on
                // the flag; GenerateQandAItems makes the holder visible again.
                if (!QandAHolder.IsVisible && _viewModel.IsQandAVisible)
                {
                    GenerateQandAItems();
                }

                if (_viewModel.IsSitestampVisible)
                {
                    ImageCardImg.Source = ImageSource.FromUri(new Uri(_viewModel.SitestampUrl));
                    ImageCardLbl.Text = Base.Services.TextProvider.GetValue("sitestamp_message");
                    ImageCard.IsVisible = true;
                }
            }
        }


        /// <summary>
        /// Chooses the picker source for the current mode: channels labelled by Recipient, or
        /// tokens labelled by Id, with the first entry preselected when the list is not empty.
        /// </summary>
        private void ListUpdate()
        {
            if (_viewModel.IsMessageIconsVisible)
            {
                TokenPicker.ItemsSource = _viewModel.ChannelTypesForOnDemand;
                TokenPicker.ItemDisplayBinding = new Binding("Recipient");
                if (_viewModel.ChannelTypesForOnDemand.Count > 0)
                {
                    TokenPicker.SelectedIndex = 0;
                }
            }
            else
            {
                TokenPicker.ItemsSource = _viewModel.TokenAssignments;
                TokenPicker.ItemDisplayBinding = new Binding("Id");
                if (_viewModel.TokenAssignments.Count > 0)
                {
                    TokenPicker.SelectedIndex = 0;
                }
            }
        }

        private void HideLevelTwo()
        {
            GridTokens.IsVisible = false;
            GridInput.IsVisible = false;
            GridOTP.IsVisible = false;
            MessageIcons.IsVisible = false;
            ImageCard.IsVisible = false;
            GridCardButton.IsVisible = false;
            QandAHolder.IsVisible = false;
        }

        void TokenPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            // An index of -1 means nothing is selected, so nothing is copied into the view model.
            if (TokenPicker.SelectedIndex < 0)
            {
                return;
            }

            // The Count checks keep the index inside whichever list backs the picker.
            if (_viewModel.IsMessageIconsVisible && _viewModel.ChannelTypesForOnDemand.Count > TokenPicker.SelectedIndex)
            {
                _viewModel.SelectedTokenChannel = _viewModel.ChannelTypesForOnDemand[TokenPicker.SelectedIndex];
            }
            else if (_viewModel.TokenAssignments.Count > TokenPicker.SelectedIndex)
            {
                _viewModel.SelectedTokenAssignment = _viewModel.TokenAssignments[TokenPicker.SelectedIndex];
            }
        }

        protected override bool OnBackButtonPressed()
        {
            return base.OnBackButtonPressed();
        }

        /// <summary>
        /// Children are kept in label/entry pairs, so item n (counting from 1) uses index 2n-2 for
        /// its label and 2n-1 for its entry. With four existing children and three items, items 1
        /// and 2 reuse indices 0 to 3, and item 3 appends a new pair at 4 and 5.
        /// </summary>
        private void GenerateQandAItems()
        {
            int itemCounter = 0;

            try
            {
                foreach (Base.Models.QandAItem item in _viewModel.QandAItemList)
                {
                    itemCounter++;
                    if (QandAHolder.Children.Count >= itemCounter * 2)
                    {
                        ((Label)QandAHolder.Children[itemCounter * 2 - 2]).Text = item.Question;
                        ((Entry)QandAHolder.Children[itemCounter * 2 - 1]).BindingContext = item;
                        // Reused pairs may have been hidden by an earlier, shorter list, so they
                        // are made visible again.
                        QandAHolder.Children[itemCounter * 2 - 2].IsVisible = true;
                        QandAHolder.Children[itemCounter * 2 - 1].IsVisible = true;
                    }
                    else
                    {
                        var lbl = new Label { Text = item.Question, Style = (Style)Application.Current.Resources["AppCommonLabelStyle"] };
                        var entry = new Entry();
                        // With a two-way binding, typed text is written back into the item's
                        // Answer. A reused entry keeps this binding and only its BindingContext
                        // changes.
                        entry.SetBinding(Entry.TextProperty, "Answer", BindingMode.TwoWay);
                        entry.BindingContext = item;

                        QandAHolder.Children.Add(lbl);
                        QandAHolder.Children.Add(entry);
                    }
                }

                // Pairs left over from a longer earlier list are hidden rather than removed, so a
                // later call can reuse them.
                if (QandAHolder.Children.Count > itemCounter * 2)
                {
                    for (int j = itemCounter * 2; j < QandAHolder.Children.Count; j++)
                    {
                        QandAHolder.Children[j].IsVisible = false;
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while building the rows, such as a child that is not the expected
                // Label or Entry, becomes an error message on the view model. The holder is still
                // shown afterwards.
                _viewModel.ErrorMessage = "Error occured from UI. Please try again";
            }

            QandAHolder.IsVisible = true;
        }
    }
}
