/*
 * Drives a login page whose view model decides which input panels appear, while the page shows,
 * hides and animates them. Each constructor with a view model calls Setup, which loads the XAML,
 * binds the view model and registers this page's methods as its callbacks for visibility changes,
 * list updates, focus changes and opening the on-screen grid. ElementVisibilityChange is the hub:
 * given a UI level and a show flag, it reads the view model's flags and slides in the matching
 * panels with 250 ms translations. Setup must run before anything uses _viewModel, because the
 * callbacks and OnAppearing all dereference it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.DesignViewModels;
using Ralmefen.DNA.Base.Enums;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Client.Components;
using Ralmefen.DNA.Client.Helpers;
using Ralmefen.DNA.Client.Renderers;
using Ralmefen.DNA.Common;
using IO.Swagger.Model;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppAuthenticationView : ContentPage
    {
        /// <summary>
        /// Assigned only in Setup; the parameterless constructor leaves it unset.
        /// </summary>
        private AppAuthenticationViewModel _viewModel;
        /// <summary>
        /// Loads the XAML and binds a DesignAppAuthenticationViewModel, with no view-model
        /// callbacks wired.
        /// </summary>
        public AppAuthenticationView()
        {

            InitializeComponent();

            BindingContext = new DesignAppAuthenticationViewModel();

        }

        /// <summary>
        /// Hides the two Mac key panels and installs the callback that rebuilds the toolbar after a
        /// logon-mode change. The item's text names the mode it switches to, so "Normal" shows
        /// while InIceMode is true. WPF takes theme-independent images with the black ICE icon, and
        /// other platforms take platform images with the white one.
        /// </summary>
        public AppAuthenticationView(AppAuthenticationViewModel viewModel)
        {
            Setup(viewModel);

            MacKeyPasswordLout.IsVisible = false;
            MacKeyOpenLout.IsVisible = false;

            _viewModel.ChangeLogonModeUIUpdateCallback = () =>
            {
                // Clearing first keeps a single toggle item; without it each mode change would
                // append another.
                ToolbarItems.Clear();

                var newItem = new ToolbarItem
                {
                    Text = _viewModel.InIceMode ? "Normal" : "ICE",
                    IconImageSource = Device.RuntimePlatform == "WPF"
                                    ? ImageHelper.GetThemeIndependantPlatformImage(_viewModel.InIceMode ? "dna_icon_small" : "ic_ice_black")
                                    : ImageHelper.GetPlatformImage(_viewModel.InIceMode ? "dna_icon_small" : "ic_ice_white"),
                    Command = _viewModel.ChangeLogonModeCommand
                };
                ToolbarItems.Add(newItem);

            };
        }

        /// <summary>
        /// Only GridPocketId moves focus, to TxtAppPin; every other method value is ignored.
        /// </summary>
        private void ChangeFocus(AuthMethodEnum authMethodEnum)
        {
            if (authMethodEnum == AuthMethodEnum.GridPocketId)
            {
                TxtAppPin.Focus();
            }
        }

        #region MacPorts
        /// <summary>
        /// Merges the shared dictionary, then the white Mac dictionary for id 0 or the black one
        /// for any other id. They are added before Setup calls InitializeComponent, so they are
        /// already present when the XAML loads.
        /// </summary>
        public AppAuthenticationView(AppAuthenticationViewModel viewModel, int id)
        {

            Resources.MergedDictionaries.Add(DnaResourceDictionary.SharedInstanse);
            if (id == 0)
            {
                //Setup Additional Resource Dictionaries here - White
                Resources.MergedDictionaries.Add(DnaResourceDictionaryMac.SharedInstance);
            }
            else
            {
                //Setup Additional Resource Dictionaries here - Black
                Resources.MergedDictionaries.Add(DnaResourceDictionaryMacBlack.SharedInstance);
            }

            Setup(viewModel);

            // Unlike the other view-model constructor, this one shows the Mac key panels and
            // registers no toolbar callback.
            MacKeyPasswordLout.IsVisible = true;
            MacKeyOpenLout.IsVisible = true;

        }
        #endregion

        /// <summary>
        /// Runs InitializeComponent before the callbacks are assigned, so every named control
        /// exists by the time the view model can call back into the page.
        /// </summary>
        private void Setup(AppAuthenticationViewModel viewModel)
        {
            InitializeComponent();

            BindingContext = viewModel;

            _viewModel = viewModel;

            _viewModel.ElementVisibilityChangeCallback = ElementVisibilityChange;
            _viewModel.OpenGridCardViewCallback = OpenGridOnScreen;
            _viewModel.ListUpdateCallback = ListUpdate;
            _viewModel.ChangeFocusCallback = ChangeFocus;
        }

        /// <summary>
        /// Runs on every appearance: it records the view model's runtime type on PlatformService
        /// and then calls RefreshResume.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
            _viewModel.RefreshResume();
        }




        /// <summary>
        /// Level 1 touches only the auth-method list and returns. Any level below 3 first calls
        /// HideLevelTwo. Higher passes layer tokens, one credential input, an OTP pin, one card and
        /// the extras, each revealed only if it is still hidden.
        /// </summary>
        private async void ElementVisibilityChange(int uiLevel, bool show)
        {
            if (uiLevel < 3)
            {
                HideLevelTwo();
            }

            if (uiLevel == 1)
            {
                if (show)
                {
                    GridAuthMethodList.IsVisible = true;
                    // Showing slides the list from its offset to 0. Hiding resets TranslationY to
                    // 30, so the next show animates again.
                    await GridAuthMethodList.TranslateTo(0, 0, 250, Easing.Linear);
                }
                else
                {
                    GridAuthMethodList.IsVisible = false;
                    GridAuthMethodList.TranslationY = 30;
                }
                return;
            }

            // Tokens need a visible token list and no challenge-response setup. At levels 3 and 5
            // they also need keystroke and OTP both off. For example, level 3 with IsOTPVisible
            // skips them, while level 2 with OTP still shows them.
            if (_viewModel.IsTokensVisible && !_viewModel.ChallengeResponseAuthMethodSetuped)
            {
                //Show tokens based on UI Level rules
                if ((uiLevel != 3 && uiLevel != 5) || (!_viewModel.IsKeyStorke && !_viewModel.IsOTPVisible))
                {
                    await ShowTokens();
                }
            }

            //Check what inputs are visualized
            if (_viewModel.IsPasswordVisible)
            {
                await ShowPassword();
            }
            else if (_viewModel.IsOTPVisible)
            {
                await ShowOTP(uiLevel);
            }
            else if (_viewModel.IsGridPocketIdVisible)
            {
                await ShowGridPocketId(uiLevel);
            }
            else if (_viewModel.IsKeyStorke)
            {
                await ShowKeystroke(uiLevel);
            }

            //Check for Otp Pin
            if (_viewModel.IsTokenPinVisible)
            {
                await ShowOtpPin();
            }

            if (_viewModel.ButtonBelowCredentialVisible && !BtnBelowCredential.IsVisible)
            {
                BtnBelowCredential.IsVisible = true;
                // The text is copied only when the button is revealed; while it stays visible,
                // this method does not update it.
                BtnBelowCredential.Text = _viewModel.ButtonBelowCredentialText;
                await BtnBelowCredential.TranslateTo(0, 0, 250, Easing.Linear);
            }

            // Card priority is hardware, then Windows, then sitestamp, and only one of them is set
            // up per call.
            if (_viewModel.IsHardwareAuthentication)
            {
                await ShowHardwareAuth(uiLevel);
            }
            else if(_viewModel.IsWinAuth)
            {
                await ShowWinAuth();
            }
            else if (_viewModel.IsSitestampVisible)
            {
                await ShowSiteStamp(uiLevel);
            }


            // The grid-card button is revealed only at level 3.
            if (uiLevel == 3 && !GridCardButton.IsVisible && _viewModel.IsGridCardOnScreenVisible)
            {
                GridCardButton.IsVisible = true;
                await GridCardButton.TranslateTo(0, 0, 250, Easing.Linear);
            }


            if (!MessageIcons.IsVisible && _viewModel.IsMessageIconsVisible)
            {
                MessageIcons.IsVisible = true;
                await MessageIcons.TranslateTo(0, 0, 250, Easing.Linear);
            }

            if (!QandAHolder.IsVisible && _viewModel.IsQandAVisible)
            {
                await GenerateQandAItems(uiLevel);
            }
        }



        /// <summary>
        /// Swaps the main grid for the full-screen grid card and hides the navigation bar. On
        /// macOS, WPF and UWP, density comes from the view model and the flag is true; elsewhere it
        /// comes from DeviceDisplay. Wrap defaults to true when GridOptions is null.
        /// </summary>
        private void OpenGridOnScreen(GridCode gridCode)
        {
            GridCardView.IsVisible = true;

            MainGrid.IsVisible = false;

            NavigationPage.SetHasNavigationBar(this, false);

            var density = false;
            float screenDensity;
            if (Device.RuntimePlatform is "macOS" || Device.RuntimePlatform is "WPF" || Device.RuntimePlatform is "UWP")
            {
                density = true;
                screenDensity = _viewModel.GetDisplayDensity();
            }
            else
            {
                screenDensity = (float)DeviceDisplay.MainDisplayInfo.Density;
            }

            GridCardView.GenerateGrid(gridCode, _viewModel.GridOptions?.Wrap ?? true, density, 50, screenDensity, (float)RootGrid.Width, (float)RootGrid.Height, _viewModel.LoggerService, (text, action) =>
            {
                // The message keeps the spaces and the credential drops them, so "12 34 56"
                // becomes "123456". ReturnAndLogin runs the login before the grid is hidden, and
                // any other action only hides it.
                _viewModel.GridCardMessage = text;
                _viewModel.Credential = text.Replace(" ", "");
                if (action == GridOnScreenCloseActions.ReturnAndLogin)
                {
                    _viewModel.ContinueWithLoginCommand.Execute(null);
                }
                HideGridOnScreen();
            });
        }


        /// <summary>
        /// Level 4 clears the card. Level 3 with a non-empty SitestampUrl shows the image. Any
        /// other case clears the images and shows the waiting text. The card is then slid in unless
        /// an image size of zero returned early.
        /// </summary>
        private async Task ShowSiteStamp(int uiLevel)
        {
            if (uiLevel == 4)
            {
                ImageCardImg.Source = null;
                SitestampLargeImg.Source = null;
                ImageCardLbl.Text = null;
            }
            else if (!string.IsNullOrEmpty(_viewModel.SitestampUrl) && uiLevel == 3)
            {
                // SitestampUrl holds URL-safe base64 image bytes, which are decoded here rather
                // than fetched.
                var imgByteArr = Base64Utils.Base64StringToByteArrayURLSafe(_viewModel.SitestampUrl);

                var (width, height) = _viewModel.GetImageSize(imgByteArr);

                // The factory returns a new MemoryStream over the same array on each call, so both
                // image controls read independent streams.
                ImageSource imgSource = ImageSource.FromStream(() => { return new System.IO.MemoryStream(imgByteArr); });

                SitestampLargeImg.Source = imgSource;
                ImageCardImg.Source = imgSource;
                ImageCardLbl.Text = TextProvider.GetValue("sitestamp_enlarge_message");

                if (width == 0 || height == 0)
                {
                    // This return also skips revealing ImageCard below.
                    return;
                }

                // The available area is the main grid minus 180 in height and minus 40 in width.
                // With an 800x400 grid and a 200x100 image, heightRat is 6.2 and widthRat is 1.8;
                // 100*1.8 = 180 fits within 620, so the width branch gives 360x180. A 100x400
                // image gives 1440 > 620, so height scaling gives 155x620.
                var heightRat = (MainGrid.Height - 180) / height;
                var widthRat = (MainGrid.Width - 40) / width;
                if (height * widthRat > (MainGrid.Height - 180))
                {
                    //we will have to worry about the width after scaling!
                    var newHeight = height * heightRat;
                    var newWidth = width * heightRat;
                    SitestampLargeImg.HeightRequest = newHeight;
                    SitestampLargeImg.WidthRequest = newWidth;
                }
                else
                {
                    //Height will fit, so we need to scale based on the image width instead
                    var newHeight = height * widthRat;
                    var newWidth = width * widthRat;
                    SitestampLargeImg.HeightRequest = newHeight;
                    SitestampLargeImg.WidthRequest = newWidth;
                }

            }
            else
            {
                ImageCardImg.Source = null;
                SitestampLargeImg.Source = null;
                ImageCardLbl.Text = TextProvider.GetValue("waiting_for_server");
            }

            if (!ImageCard.IsVisible)
            {
                ImageCard.IsVisible = true;
                await ImageCard.TranslateTo(0, 0, 250, Easing.Linear);
            }
        }

        private async Task ShowWinAuth()
        {
            // Reuses the hardware card with a fixed desktop image.
            ImageCardHardwareImg.Source = ImageHelper.GetPlatformImage("ic_desktop_windows_black");
            if (!ImageCardHardware.IsVisible)
            {
                ImageCardHardware.IsVisible = true;
                await ImageCardHardware.TranslateTo(0, 0, 250, Easing.Linear);
            }
        }

        private async Task ShowHardwareAuth(int uiLevel)
        {
            // The image name comes from the view model's HardwareCardImage.
            ImageCardHardwareImg.Source = ImageHelper.GetPlatformImage(_viewModel.HardwareCardImage);

            if (!ImageCardHardware.IsVisible)
            {
                ImageCardHardware.IsVisible = true;
                await ImageCardHardware.TranslateTo(0, 0, 250, Easing.Linear);
            }
        }

        /// <summary>
        /// Level 3 shows the challenge labels. Any other level shows the OTP entry. Its focus is
        /// set only when the input is first revealed, after the slide finishes.
        /// </summary>
        private async Task ShowOTP(int uiLevel)
        {
            if (uiLevel == 3)
            {
                //Show Challenges
                LblChallengeTitle.IsVisible = true;

                LblChallengeMessage.Text = _viewModel.ChallengeMessage;
                LblChallengeMessage.IsVisible = true;

            }
            else
            {
                //Show OTP
                TxtPasswordFrame.IsVisible = true;
                LblPasswordInput.Text = TextProvider.GetValue("enter_otp_code");

                if (!GridInput.IsVisible)
                {
                    GridInput.IsVisible = true;
                    await GridInput.TranslateTo(0, 0, 250, Easing.Linear).ContinueWith(_ =>
                    {
                        // A ContinueWith continuation is not guaranteed to run on the UI thread,
                        // so the focus call is sent back to the main thread.
                        _viewModel.PlatformService.BeginInvokeOnMainThread(() =>
                        {
                            TxtPasswordText.Focus();
                        });
                    });
                }

                if (_viewModel.IsODOTPPin)
                {
                    // The resend button is only ever shown here, never hidden.
                    BtnResendOTP.IsVisible = true;
                }
            }
        }

        /// <summary>
        /// Same layout as ShowOTP with a grid-code prompt, but the password entry is focused on
        /// every non-level-3 call, even when the input was already visible.
        /// </summary>
        private async Task ShowGridPocketId(int uiLevel)
        {
            if (uiLevel == 3)
            {
                //Show Challenges
                LblChallengeTitle.IsVisible = true;

                LblChallengeMessage.Text = _viewModel.ChallengeMessage;
                LblChallengeMessage.IsVisible = true;

            }
            else
            {
                //Show OTP
                TxtPasswordFrame.IsVisible = true;
                LblPasswordInput.Text = TextProvider.GetValue("enter_grid_code_from_card");

                if (!GridInput.IsVisible)
                {
                    GridInput.IsVisible = true;
                    await GridInput.TranslateTo(0, 0, 250, Easing.Linear);
                }
                TxtPasswordText.Focus();

            }
        }

        /// <summary>
        /// Level 2 does nothing. Level 5 hides the keystroke panel and resets its offset for the
        /// next slide-in.
        /// </summary>
        private async Task ShowKeystroke(int uiLevel)
        {
            //Normal Mode and we are entering username
            if (uiLevel == 2) { return; }

            //Normal Mode and we are now entering Password Keystroke
            if (uiLevel == 5)
            {
                GridKeyStrokeInput.IsVisible = false;
                GridKeyStrokeInput.TranslationY = 30;
                return;
            }

            LblKeyStrokeInput.IsVisible = true;
            TxtKeyStrokeOpen.IsVisible = true;
            TxtKeyStrokePassword.IsVisible = true;

            // Password mode hooks key presses on the password entry. Free-text mode formats the
            // prompt with TypeSenseFreeText and hides the password field.
            if (_viewModel.IsPasswordKeystroke)
            {
                TxtKeyStrokePasswordText.KeyActionCallback = PasswordKeyPressedForMatch;
                LblKeyStrokeInput.Text = TextProvider.GetValue("keystroke_credential_message");
            }
            else
            {
                LblKeyStrokeInput.Text = string.Format(TextProvider.GetValue("keystroke_free_message"), _viewModel.TypeSenseFreeText);
                TxtKeyStrokePassword.IsVisible = false;
            }

            if (!_viewModel.PlatformService.IsMac())
            {
                // ConfigureAwait(true) resumes on the captured context, so the Focus call after
                // the 100 ms wait runs where the page's controls live.
                await Task.Delay(100).ConfigureAwait(true);
                TxtKeyStrokeOpenText.Focus();
            }
            else
            {
                // On Mac the text entries are hidden and the label takes focus instead.
                TxtKeyStrokeOpenText.IsVisible = false;
                TxtKeyStrokePasswordText.IsVisible = false;
                LblKeyStrokeOpenText.Focus();
            }

            TxtKeyStrokeOpenText.KeyActionCallback = OpenTextKeyReleasedForMatch;

            if (!GridKeyStrokeInput.IsVisible)
            {
                GridKeyStrokeInput.IsVisible = true;
                await GridKeyStrokeInput.TranslateTo(0, 0, 250, Easing.Linear);

            }

        }

        private async Task ShowOtpPin()
        {
            // Each missing control raises a plain Exception that names it, instead of a null
            // dereference later.
            if (GridInput == null)
                throw new Exception("GridInput null");
            if (LblPinInput == null)
                throw new Exception("LblPinInput null");
            if (GridPinInput == null)
                throw new Exception("GridPinInput null");

            LblPinInput.Text = _viewModel.PinInputLabelText;
            if (!GridPinInput.IsVisible)
            {
                GridPinInput.IsVisible = true;
                await GridPinInput.TranslateTo(0, 0, 250, Easing.Linear);
            }

            // The pin gets focus only when no credential input is visible, so a password or OTP
            // entry revealed earlier keeps its focus.
            if (!GridInput.IsVisible)
            {
                TxtPinText.Focus();
            }
        }

        private async Task ShowPassword()
        {
            TxtPasswordFrame.IsVisible = true;

            // With IsODOTPPin, the label comes from the view model rather than the localized
            // "enter_password" text.
            if (_viewModel.IsODOTPPin)
            {
                LblPasswordInput.Text = _viewModel.InputItemLabelString;
            }
            else
            {
                LblPasswordInput.Text = TextProvider.GetValue("enter_password");
            }

            if (!GridInput.IsVisible)
            {
                GridInput.IsVisible = true;
                await GridInput.TranslateTo(0, 0, 250, Easing.Linear);
            }
            TxtPasswordText.Focus();
        }

        private async Task ShowTokens()
        {

            // The picker is rebound only while the message icons are hidden; otherwise the
            // existing binding is kept.
            if (!_viewModel.IsMessageIconsVisible)
            {
                if (Device.RuntimePlatform == "macOS")
                {
                    //Implemented due to Bugs in Picker on Mac - doing this forces a redraw
                    TokenPicker.ItemDisplayBinding = null;
                    TokenPicker.ItemsSource = null;
                }

                // The cast requires TokenAssignments to implement the non-generic IList, or it
                // throws InvalidCastException.
                TokenPicker.ItemsSource = (IList)_viewModel.TokenAssignments;
                TokenPicker.ItemDisplayBinding =
                    new Binding("UITokenAssingmentDescription");

                // An empty list skips selection. If the selected assignment is not in the list,
                // IndexOf yields -1 and the picker shows no selection.
                if (_viewModel.TokenAssignments.Count > 0)
                {
                    TokenPicker.SelectedIndex = _viewModel.TokenAssignments.IndexOf(_viewModel.SelectedTokenAssignment);
                }
            }
            if (!GridTokens.IsVisible)
            {
                GridTokens.IsVisible = true;
                await GridTokens.TranslateTo(0, 0, 250, Easing.Linear);
            }

        }
    }
}
