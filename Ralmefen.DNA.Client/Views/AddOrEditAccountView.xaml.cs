/*
 * Builds the Xamarin.Forms page for adding or editing an account and binds it to an
 * AddOrEditAccountViewModel. The constructors that take a view model first merge resource
 * dictionaries chosen by platform or id, then call Setup. Setup loads the XAML, sets the binding
 * context and adds toolbar items whose commands bind by name to the view model. Lifecycle events
 * forward to the view model: appearing loads data and resumes, disappearing quick-saves, and back
 * presses call OnBack.
 */
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Client.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Ralmefen.DNA.Client.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddOrEditAccountView : ContentPage
    {
        /// <summary>
        /// Assigned only in Setup, so it stays null on a page built with the parameterless
        /// constructor.
        /// </summary>
        private AddOrEditAccountViewModel _viewModel;

        /// <summary>
        /// Loads the XAML only, with no binding context, title or toolbar items.
        /// </summary>
        public AddOrEditAccountView()
        {
            InitializeComponent();
        }
        public AddOrEditAccountView(AddOrEditAccountViewModel viewModel)
        {
            if (Device.RuntimePlatform == "WPF")
            {
                Resources.MergedDictionaries.Add(DnaResourceDictionaryWpf.SharedInstance);
            }

            Setup(viewModel);
        }

        /// <summary>
        /// The id picks the Mac dictionary variant: 0 merges DnaResourceDictionaryMac, and any
        /// other value merges DnaResourceDictionaryMacBlack, both after the shared dictionary.
        /// </summary>
        public AddOrEditAccountView(AddOrEditAccountViewModel viewModel, int id)
        {
            Resources.MergedDictionaries.Add(DnaResourceDictionary.SharedInstanse);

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

        void Setup(AddOrEditAccountViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = viewModel;
            _viewModel = viewModel;

            // The add title is the default, and edit mode overwrites it below.
            Title = TextProvider.GetValue("add_account");

            if (viewModel.IsEditMode)
            {
                Title = TextProvider.GetValue("edit_account");

                var deleteItem = new ToolbarItem { Text = TextProvider.GetValue("delete") };
                // On platforms other than WPF, iOS, Android and UWP the delete item shows text
                // only, with no icon.
                if (Device.RuntimePlatform == "WPF")
                {
                    deleteItem.IconImageSource = ImageHelper.GetThemeIndependantPlatformImage("ic_delete_black");
                }
                else if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android || Device.RuntimePlatform == Device.UWP)
                {
                    deleteItem.IconImageSource = ImageHelper.GetPlatformImage("ic_delete_white");
                }
                // The path is resolved against BindingContext, which Setup has already set to the
                // view model.
                deleteItem.SetBinding(MenuItem.CommandProperty, "DeleteAccountCommand");
                ToolbarItems.Add(deleteItem);
            }
            else if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android || Device.RuntimePlatform == Device.UWP)
            {
                // This branch runs only when not editing and only on iOS, Android or UWP, so on
                // WPF a new account gets no Save toolbar item.
                var saveItem = new ToolbarItem { Text = "Save" };
                saveItem.IconImageSource = ImageHelper.GetPlatformImage("ic_save_white");
                saveItem.SetBinding(MenuItem.CommandProperty, "SaveAccountCommand");
                ToolbarItems.Add(saveItem);
            }

            // The Policy item is added in both modes, but only on these four platforms.
            if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android || Device.RuntimePlatform == Device.UWP)
            {
                var policyItem = new ToolbarItem { Text ="Policy" };
                policyItem.IconImageSource = ImageHelper.GetPlatformImage("ic_settings_white");
                policyItem.SetBinding(MenuItem.CommandProperty, "ShowPolicyViewCommand");
                ToolbarItems.Add(policyItem);
            }
            else if (Device.RuntimePlatform == "WPF")
            {
                var policyItem = new ToolbarItem { Text = "Policy" };
                policyItem.IconImageSource = ImageHelper.GetThemeIndependantPlatformImage("ic_settings_black");
                policyItem.SetBinding(MenuItem.CommandProperty, "ShowPolicyViewCommand");
                ToolbarItems.Add(policyItem);
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The page records the view model's type on the platform service before it loads data
            // and resumes.
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
            _viewModel.LoadCreateAccountDataUI();
            _viewModel.OnResume();
        }
        protected override void OnDisappearing()
        {
            // The null check covers pages built without a view model.
            _viewModel?.QuickSave();
            base.OnDisappearing();
        }

        protected override bool OnBackButtonPressed()
        {
            _viewModel.OnBack();
            // Returning the base result leaves the default back handling in charge after OnBack
            // runs.
            return base.OnBackButtonPressed();
        }
    }
}
