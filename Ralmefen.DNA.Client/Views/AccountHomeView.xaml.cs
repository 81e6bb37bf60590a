/*
 * Xamarin.Forms page for one account, bound to an AccountHomeViewModel. The view-model
 * constructors set the title from the account name, set the binding context and call Setup, which
 * adds an edit toolbar button and keeps the title in step with the account. Each time the page
 * appears it records the view model type on the platform service, reloads data and may start a
 * background account refresh.
 */
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Client.Helpers;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Views
{
    public partial class AccountHomeView : ContentPage
    {
        #region private properties
        /// <summary>
        /// Set by both view-model constructors before Setup runs, because Setup subscribes to its
        /// PropertyChanged event.
        /// </summary>
        private AccountHomeViewModel _viewModel;
        #endregion

        #region ctor
        public AccountHomeView()
        {
            InitializeComponent();
        }

        public AccountHomeView(AccountHomeViewModel accountHomeViewModel)
        {
            InitializeComponent();
            _viewModel = accountHomeViewModel;
            Title = _viewModel.AccountItem?.AccountName;
            BindingContext = _viewModel;
            Setup();
        }

        public AccountHomeView(AccountHomeViewModel viewModel, int id)
        {
            // Dictionaries are merged before InitializeComponent so resources named in XAML can
            // resolve; id 0 picks the Mac dictionary, any other id picks MacBlack.
            Resources.MergedDictionaries.Add(DnaResourceDictionary.SharedInstanse);
            if (id == 0)
            {
                Resources.MergedDictionaries.Add(DnaResourceDictionaryMac.SharedInstance);
            }
            else
            {
                Resources.MergedDictionaries.Add(DnaResourceDictionaryMacBlack.SharedInstance);
            }

            InitializeComponent();
            _viewModel = viewModel;
            Title = _viewModel.AccountItem?.AccountName;
            BindingContext = _viewModel;
            Setup();
        }

        #endregion

        #region internal Methods
        internal void ChangeDefaultAccount(AccountItem accountItem)
        {
            _viewModel.UpdateUIParameters(accountItem);
            // Unlike the constructors this reads AccountName without a null check, so AccountItem
            // must be set after UpdateUIParameters.
            Title = _viewModel.AccountItem.AccountName;
        }

        #endregion

        #region protected Methods
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // CurrentType is set before LoadData runs.
            _viewModel.PlatformService.CurrentType = _viewModel.GetType();
            _viewModel.LoadData();
            if (BasePlatformService.AccountUpdateRequired)
            {
                // The refresh is not awaited, so OnAppearing returns without waiting for it.
                Task.Factory.StartNew(async () =>
                {
                    await _viewModel.PlatformService.UpdateAccountsDetails();
                });
            }
        }
        #endregion

        #region private Methods

        private void Setup()
        {
            var btn = new ToolbarItem { Text = TextProvider.GetValue("edit_account") };
            // WPF gets the theme-independent black icon, iOS, Android and UWP the white one; other
            // platforms show only the text.
            if (Device.RuntimePlatform == "WPF")
            {
                btn.IconImageSource = ImageHelper.GetThemeIndependantPlatformImage("ic_edit_black");
            }
            else if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.Android || Device.RuntimePlatform == Device.UWP)
            {
                btn.IconImageSource = ImageHelper.GetPlatformImage("ic_edit_white");
            }
            // The path resolves against BindingContext, so the view model must expose
            // EditAccountCommand.
            btn.SetBinding(MenuItem.CommandProperty, "EditAccountCommand");
            ToolbarItems.Add(btn);
            // The account is re-read when the page shows again, e.g. after it was renamed.
            _viewModel.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(AccountHomeViewModel.AccountItem)) Title = _viewModel.AccountItem?.AccountName; };
        }
        #endregion
    }
}
