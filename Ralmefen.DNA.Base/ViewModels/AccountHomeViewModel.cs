using System.Windows.Input;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base.ViewModels
{
    /// <summary>
    /// The home page of one account: mark it as the default account, scan a login QR code to sign
    /// a logon in, edit the account, or open the vendor's web page.
    /// </summary>
    public class AccountHomeViewModel : BaseViewModel
    {
        /// <summary>
        /// Key-value entry holding the id of the account the user marked as default.
        /// </summary>
        public const string DefaultAccountKey = "default_account_id";

        private readonly ICodeScanService _codeScanService;
        private readonly ILocalDatabaseService _localDatabaseService;
        private AccountItem _accountItem;
        private bool _setAsDefaultEnabled;

        public AccountItem AccountItem
        {
            get => _accountItem;
            private set => SetProperty(ref _accountItem, value);
        }

        public bool SetAsDefaultEnabled
        {
            get => _setAsDefaultEnabled;
            set => SetProperty(ref _setAsDefaultEnabled, value);
        }

        public string AppVersionString { get; private set; }

        public ICommand ScanToLoginCommand { get; private set; }
        public ICommand SetAsDefaultAccountCommand { get; private set; }
        public ICommand EditAccountCommand { get; private set; }
        public ICommand OpenRalmefenWebCommand { get; private set; }

        public AccountHomeViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, IDeviceService deviceService,
            ICodeScanService codeScanService, ILocalDatabaseService localDatabaseService, AccountItem accountItem)
            : base(loggerService, appStyles, platformService, "AccountHomeVM")
        {
            _codeScanService = codeScanService;
            _localDatabaseService = localDatabaseService;
            AppVersionString = deviceService.GetAppVersion();
            UpdateUIParameters(accountItem);

            ScanToLoginCommand = new ActionCommand(async () =>
            {
                var loginRequest = QRCodeHelper.GetLoginRequestFromString(await _codeScanService.ScanQRCodeAsync().ConfigureAwait(true));
                if (loginRequest == null)
                {
                    PlatformService.DisplayAlertOnUI(TextProvider.GetValue("invalid_qr_dialog_title"), TextProvider.GetValue("invalid_qr_login_code_message"));
                    return;
                }
                PlatformService.NavigateToOnUI(typeof(AppAuthenticationViewModel), loginRequest, true);
            });
            SetAsDefaultAccountCommand = new ActionCommand(async () =>
            {
                IsBusy = true;
                await _localDatabaseService.AddKeyValuePair(DefaultAccountKey, AccountItem.AccountId.ToString()).ConfigureAwait(true);
                AccountItem.IsDefaultAccount = true;
                SetAsDefaultEnabled = false;
                // The menu and PlatformService.DefaultAccount are rebuilt from the stored accounts.
                await PlatformService.UpdateAccountsDetails().ConfigureAwait(true);
                IsBusy = false;
            });
            EditAccountCommand = new ActionCommand(() => PlatformService.NavigateToOnUI(typeof(AddOrEditAccountViewModel), AccountItem, true));
            OpenRalmefenWebCommand = new ActionCommand(async () => { await PlatformService.OpenInBrowser("http://www.vendor.example"); });
        }

        /// <summary>
        /// Shows another account on the same page, as the menu does when this page is already open.
        /// </summary>
        public void UpdateUIParameters(AccountItem accountItem)
        {
            AccountItem = accountItem;
            SetAsDefaultEnabled = PlatformService.DefaultAccount?.AccountId != accountItem?.AccountId;
        }

        /// <summary>
        /// Re-reads the account, which may have been edited while this page was hidden.
        /// </summary>
        public async void LoadData()
        {
            if (AccountItem == null)
            {
                return;
            }
            var stored = await _localDatabaseService.GetAccountById(AccountItem.AccountId).ConfigureAwait(true);
            if (stored != null)
            {
                stored.IsDefaultAccount = PlatformService.DefaultAccount?.AccountId == stored.AccountId;
                UpdateUIParameters(stored);
            }
        }
    }
}
