/*
 * Builds and manages the question-and-answer challenge rows, the token picker, the keystroke
 * callbacks, and hardware back navigation for the authentication page. GenerateQandAItems fills
 * QandAHolder with one row per view-model question, reusing existing rows and hiding any extra
 * ones. ListUpdate fills TokenPicker from one of two view-model lists, and
 * TokenPickerSelectedIndexChanged writes the user's choice back to the list that
 * IsMessageIconsVisible selects. HideLevelTwo hides the second-level panels and moves them 30
 * units down, and GenerateQandAItems later slides QandAHolder back to 0.
 */
using System;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Client.Components;
using Ralmefen.DNA.Client.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    public partial class AppAuthenticationView : ContentPage
    {
        /// <summary>
        /// Only id 3 does any work; any other id returns at once and changes nothing. Reused rows
        /// are read back by casting, so they must keep the layout built in the else branch: a Label
        /// at index 0, and a Frame at index 1 whose Grid holds the icon at index 0 and the Entry at
        /// index 1.
        /// </summary>
        private async Task GenerateQandAItems(int id)
        {
            var count = 0;
            if (id != 3) return;
            try
            {
                for (var index = 0; index < _viewModel.QandAItemList.Count; index++)
                {
                    var item = _viewModel.QandAItemList[index];
                    // Rows are reused before new ones are made. For example, with 2 existing rows
                    // and 3 questions, rows 0 and 1 are refilled and row 2 is created.
                    if (QandAHolder.Children.Count > count)
                    {
                        var container = (StackLayout)QandAHolder.Children[count];
                        ((Label)(container.Children[0])).Text = item.Question;
                        var entry =
                            (Entry)
                            ((Grid) ((Frame) (container.Children[1])).Content).Children[1];
                        // The entry is pointed at the new item, and its text is cleared so the
                        // previous question's answer is not kept.
                        entry.BindingContext = item;
                        entry.Text = "";
                        container.IsVisible = true;
                    }
                    else
                    {
                        var container = new StackLayout();
                        Color color;
                        OnPlatform<double> fontSize;
                        OnPlatform<double> height;
                        Color backgroundColor;
                        OnPlatform<double> entryFontSize;
                        // On macOS the styles come from the page's own Resources, and on other
                        // platforms from the application resources. A missing key throws, and the
                        // catch below handles it.
                        if (Device.RuntimePlatform == "macOS")
                        {
                            color = (Color) Resources["AppTextColor"];
                            fontSize = (OnPlatform<double>) Resources["DnaSmallSize"];
                            entryFontSize = (OnPlatform<double>) Resources["DnaEntryTextSize"];
                            height = (OnPlatform<double>) Resources["AppInputHeight"];
                            backgroundColor = (Color) Resources["AppTextFramebackColor"];
                        }
                        else
                        {
                            color = (Color)Application.Current.Resources["AppTextColor"];
                            fontSize = (OnPlatform<double>)Application.Current.Resources["DnaSmallSize"];
                            height = (OnPlatform<double>) Application.Current.Resources["AppInputHeight"];
                            backgroundColor = (Color) Application.Current.Resources["AppTextFramebackColor"];
                            entryFontSize = (OnPlatform<double>)Application.Current.Resources["DnaEntryTextSize"];
                        }
                        
                        var label = new Label
                        {
                            Text = item.Question,
                            TextColor = color,
                            FontSize = fontSize
                        };
                        var grid = new Grid();
                        // The first column is fixed at 30, matching the icon's 30-unit
                        // WidthRequest. The entry's column takes the remaining width.
                        grid.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(30)});
                        grid.ColumnDefinitions.Add(new ColumnDefinition{Width = new GridLength(1,GridUnitType.Star)});
                        var editIcon = new Image
                        {
                            VerticalOptions = LayoutOptions.Center,
                            HorizontalOptions = LayoutOptions.Center,
                            WidthRequest = 30,
                            HeightRequest = 30,
                            Aspect = Aspect.AspectFit,
                            Source = ImageHelper.GetPlatformImage("ic_edit_black")
                        };
                        var entry = new Entry
                        {
                            VerticalOptions = LayoutOptions.Center,
                            FontSize = entryFontSize
                        };
                        if (Device.RuntimePlatform == "macOS")
                        {
                            entry.Margin = new Thickness(0, 0, 5, 0);
                        }
                        // The answer flows only from the entry into the item's Answer. Pressing
                        // return runs the item's MainAction through the bound ReturnCommand.
                        entry.SetBinding(Entry.TextProperty, "Answer", BindingMode.OneWayToSource);
                        entry.SetBinding(Entry.ReturnCommandProperty,"MainAction");
                        entry.BindingContext = item;
                        entry.IsPassword = true;
                        grid.Children.Add(editIcon);
                        grid.Children.Add(entry);
                        Grid.SetColumn(editIcon, 0);
                        Grid.SetColumn(entry, 1);
                        var frame = new Frame
                        {
                            Padding = new Thickness(10, 0, 15, 0),
                            CornerRadius = 20,
                            HasShadow = false,
                            HeightRequest = (double)height,
                            BackgroundColor = backgroundColor,
                            Content = grid
                        };
                        container.Children.Add(label);
                        container.Children.Add(frame);
                        QandAHolder.Children.Add(container);
                    }
                    count++;
                }
                // Rows are never removed, only hidden. For example, with 4 rows and 2 questions,
                // rows 2 and 3 become invisible.
                if (QandAHolder.Children.Count > count)
                {
                    for (var index = count; index < QandAHolder.Children.Count; index++)
                    {
                        QandAHolder.Children[index].IsVisible = false;
                    }
                }
            }
            catch (Exception)
            {
                _viewModel.ErrorMessage = "Error occured from UI. Please try again";
            }
            QandAHolder.IsVisible = true;
            // Focus goes to the first row's entry, found through the same fixed layout path used
            // above.
            if (QandAHolder.Children.Count > 0)
                ((Entry)((Grid)((Frame) ((StackLayout)QandAHolder.Children[0]).Children[1]).Content).Children[1]).Focus();
            // Slides the holder from the 30-unit offset set by HideLevelTwo back to 0 over 250 ms.
            await QandAHolder.TranslateTo(0,0,250,Easing.Linear);
        }
        void ListUpdate()
        {
            // On macOS the display binding and source are cleared before the new list is assigned.
            if (Device.RuntimePlatform == "macOS")
            {
                TokenPicker.ItemDisplayBinding = null;
                TokenPicker.ItemsSource = null;
            }
            // IsMessageIconsVisible chooses both the source list and the property that is
            // displayed. TokenPickerSelectedIndexChanged uses the same flag, so the two methods
            // stay in step.
            if (_viewModel.IsMessageIconsVisible)
            {
                TokenPicker.ItemsSource = _viewModel.ChannelTypesForOnDemand;
                TokenPicker.ItemDisplayBinding = new Binding("Recipient");
                if (_viewModel.ChannelTypesForOnDemand.Count > 0)
                {
                    // IndexOf returns -1 when the current selection is not in the list, which
                    // leaves the picker with no selection.
                    TokenPicker.SelectedIndex =
                        _viewModel.ChannelTypesForOnDemand.IndexOf(_viewModel.SelectedTokenChannel);
                }
            }
            else
            {
                TokenPicker.ItemsSource = _viewModel.TokenAssignments;
                TokenPicker.ItemDisplayBinding = new Binding("UITokenAssingmentDescription");
                if (_viewModel.TokenAssignments.Count > 0)
                {
                    TokenPicker.SelectedIndex = _viewModel.TokenAssignments.IndexOf(_viewModel.SelectedTokenAssignment);
                }
            }
        }
        void TokenPickerSelectedIndexChanged(object sender, EventArgs e)
        {
            // A negative index, for example after the source is cleared or no match was found, is
            // ignored so that the list is not indexed with -1.
            if (TokenPicker.SelectedIndex < 0)
            {
                return;
            }
            
            // The index is read against whichever list ListUpdate last assigned, which is chosen
            // by the same flag.
            if (_viewModel.IsMessageIconsVisible)
            {
                _viewModel.SelectedTokenChannel = _viewModel.ChannelTypesForOnDemand[TokenPicker.SelectedIndex];
            }
            else
            {
                _viewModel.SelectedTokenAssignment = _viewModel.TokenAssignments[TokenPicker.SelectedIndex];
            }
        }

        /// <summary>
        /// Passes the keystroke's mode and key to the view model unchanged.
        /// </summary>
        void PasswordKeyPressedForMatch(int mode, int key){
            _viewModel.AddPasswordKeyItem(mode, key);
        }

        /// <summary>
        /// Passes the released key's mode and key to the view model unchanged.
        /// </summary>
        void OpenTextKeyReleasedForMatch(int mode, int key)
        {
            _viewModel.AddOpenTextKeyItem(mode, key);
        }

        private void HideLevelTwo()
        {
            // The token grid stays in place when a challenge-response method is already set up.
            // Every other panel is hidden and offset below.
            if (!_viewModel.ChallengeResponseAuthMethodSetuped)
            {
                GridTokens.IsVisible = false;
                GridTokens.TranslationY = 30;
            }
            LblChallengeMessage.IsVisible = false;
            LblChallengeTitle.IsVisible = false;
            GridInput.IsVisible = false;
            GridInput.TranslationY = 30;
            GridKeyStrokeInput.IsVisible = false;
            GridKeyStrokeInput.TranslationY = 30;
            GridPinInput.IsVisible = false;
            GridPinInput.TranslationY = 30;
            MessageIcons.IsVisible = false;
            MessageIcons.TranslationY = 30;
            BtnBelowCredential.IsVisible = false;
            BtnBelowCredential.TranslationY = 30;
            ImageCard.IsVisible = false;
            ImageCard.TranslationY = 30;
            // Image sources are cleared so that the next challenge does not show the previous
            // images.
            ImageCardImg.Source = null;
            SitestampLargeImg.Source = null;
            ImageCardHardware.IsVisible = false;
            ImageCardHardware.TranslationY = 30;
            ImageCardHardwareImg.Source = null;
            GridCardButton.IsVisible = false;
            GridCardButton.TranslationY = 30;
            QandAHolder.IsVisible = false;
            QandAHolder.TranslationY = 30;
            BtnResendOTP.IsVisible = false;
        }

        /// <summary>
        /// Returns from the full-screen card view to the main grid and restores the navigation bar.
        /// </summary>
        private void HideGridOnScreen()
        {
            MainGrid.IsVisible = true;
            GridCardView.IsVisible = false;
            NavigationPage.SetHasNavigationBar(this,true);
        }

        /// <summary>
        /// Returning true always consumes the back press. It either closes the card view or cancels
        /// the pending request.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            if (GridCardView.IsVisible)
            {
                HideGridOnScreen();
            }
            else
            {
                _viewModel.CancelRequest();
            }
            return true;
        }

        public void CancelLogon()
        {
            _viewModel.CancelRequest();
        }

        /// <summary>
        /// Pressing Completed continues the login only when the input is not in password-keystroke
        /// mode.
        /// </summary>
        void TxtKeystroke_Completed(Object sender, EventArgs e)
        {
            if (_viewModel.IsPasswordKeystroke)
                return;

            _viewModel.ContinueWithLoginCommand.Execute(null);
        }
    }
}
