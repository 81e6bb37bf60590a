/*
 * Code-behind for a Xamarin.Forms page bound to a HomeViewModel, which records the view model's
 * type in the platform service when shown, turns the back button into home navigation, and
 * broadcasts a new LoginRequest when clicked.
 */
using System;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Common.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeView : ContentPage
    {
        /// <summary>
        /// Set only by the constructor that takes a view model, and both overrides dereference it.
        /// </summary>
        private HomeViewModel _viewModel;

        public HomeView()
        {
            InitializeComponent();
        }

        public HomeView(HomeViewModel homeViewModel)
        {
            InitializeComponent();
            _viewModel = homeViewModel;
            BindingContext = _viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
        }

        protected override bool OnBackButtonPressed()
        {
            _viewModel.PlatformService.NavigateToHomeAsync();
            // Returning true marks the press handled, so Xamarin.Forms skips its default pop; the
            // navigation task is not awaited.
            return true;
        }

        private void Handle_Clicked(object sender, EventArgs e)
        {
            LoginRequest r = new LoginRequest();
            // Only subscribers registered for sender type string, argument LoginRequest and the
            // "LoginNotification" message receive this.
            MessagingCenter.Send<string, LoginRequest>("", "LoginNotification", r);

        }
    }
}
