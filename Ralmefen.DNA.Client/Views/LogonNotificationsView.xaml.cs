/*
 * Xamarin.Forms page that lists logon notifications and is bound to a LogonNotificationViewModel.
 * The view-model constructors merge theme dictionaries where given, then call Setup, which chooses
 * a platform item template and gives the view model a callback for showing or hiding a delete
 * toolbar item. While the page is visible, a notification-cleared message reloads the data. The
 * back button goes home instead of popping the page.
 */
namespace Ralmefen.DNA.Client.Views
{
    using Ralmefen.DNA.Base.ViewModels;
    using Helpers;
    using ItemTemplates;
    using Ralmefen.DNA.Base.Services;
    using Ralmefen.DNA.Common;
    using System;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LogonNotificationsView : ContentPage
    {
        /// <summary>
        /// Assigned only in Setup; the parameterless constructor leaves it null.
        /// </summary>
        private LogonNotificationViewModel _viewModel;

        public LogonNotificationsView()
        {
            InitializeComponent();
        }

        // NO THEME 
        public LogonNotificationsView(LogonNotificationViewModel viewModel)
        {
            Setup(viewModel);
        }

        public LogonNotificationsView(LogonNotificationViewModel viewModel, int id)
        {
            Resources.MergedDictionaries.Add(DnaResourceDictionary.SharedInstanse);

            // An id of 0 selects the Mac dictionary; any other value selects the black one.
            if (id == 0)
            {
                Resources.MergedDictionaries.Add(DnaResourceDictionaryMac.SharedInstance);
            }
            else
            {
                Resources.MergedDictionaries.Add(DnaResourceDictionaryMacBlack.SharedInstance);
            }

            Setup(viewModel);
        }

        private void Setup(LogonNotificationViewModel viewModel)
        {
            // Must run before MainListView is touched, because the XAML creates it here.
            InitializeComponent();
            MainListView.ItemTemplate = Device.RuntimePlatform == "UWP" || Device.RuntimePlatform == "WPF" ? new DataTemplate(typeof(LogonNotificationTemplateUWP)) : new DataTemplate(typeof(LogonNotificationTemplate));
            this.Title = TextProvider.GetValue("logon_notifications");
            _viewModel = viewModel;
            BindingContext = viewModel;

            // On macOS no callback is assigned, so the delete toolbar item never appears there.
            if (Device.RuntimePlatform != "macOS")
            {
                _viewModel.AddToolbarItemCallback = new Action<bool>(AddToolbarItem);
            }
        }

        /// <summary>
        /// Adds at most one delete item, guarded by the count check, and removes every toolbar item
        /// when hidden; other platforms get a text-only item.
        /// </summary>
        private void AddToolbarItem(bool show)
        {
            if (show)
            {
                if (ToolbarItems.Count > 0)
                {
                    return;
                }

                var delete = new ToolbarItem() { Text = TextProvider.GetValue("delete") };

                if (Device.RuntimePlatform == "WPF")
                {
                    delete.IconImageSource = ImageHelper.GetThemeIndependantPlatformImage("ic_delete_black");
                }
                else if (Device.RuntimePlatform == "iOS" || Device.RuntimePlatform == "Android" || Device.RuntimePlatform == "UWP")
                {
                    delete.IconImageSource = ImageHelper.GetPlatformImage("ic_delete_white");
                }

                // Resolves against the page's BindingContext, which is the view model set in
                // Setup.
                delete.SetBinding(ToolbarItem.CommandProperty, "ClearAllNotificationsCommand");
                this.ToolbarItems.Add(delete);
            }
            else
            {
                if (ToolbarItems.Count == 0)
                {
                    return;
                }

                this.ToolbarItems.Clear();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // The subscriber key string.Empty must match the Unsubscribe call in OnDisappearing,
            // or the reload callback stays registered.
            MessagingCenter.Subscribe<string>(string.Empty, Constants.NotificationCleared, (parm) =>
            {
                _viewModel.LoadData();
            });

            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
            _viewModel?.LoadData();
        }

        protected override void OnDisappearing()
        {
            MessagingCenter.Unsubscribe<string>(string.Empty, Constants.NotificationCleared);
            base.OnDisappearing();
        }

        protected override bool OnBackButtonPressed()
        {
            _viewModel.PlatformService.NavigateToHomeAsync();
            // Returning true suppresses the default back navigation.
            return true;
        }

        private void MainListView_ItemSelected(object sender, SelectedItemChangedEventArgs e)
        {
            // On UWP we select item and delete it with appbar 
            if (Device.RuntimePlatform == "UWP" || Device.RuntimePlatform == "WPF")
            {
                return;
            }

            // A cleared selection passes null through this cast to NotificationSelected.
            var item = (Base.Models.LoginNotificationItem)e.SelectedItem;
            _viewModel.NotificationSelected(item);
        }
    }
}
