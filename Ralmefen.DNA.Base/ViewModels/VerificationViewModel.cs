/*
 * Shows an incoming login request with a choice of locally stored accounts and lets the user
 * approve or deny it. InitAsync loads the accounts and publishes them on the main thread,
 * preselecting the platform's default account or else the first one. Approving writes the chosen
 * account's processed server user id into the request and navigates to the app authentication page
 * with it. Denying removes any stored notification keyed by the request's PassBack and closes the
 * page.
 */
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;

namespace Ralmefen.DNA.Base.ViewModels
{
	public class VerificationViewModel : BaseViewModel
    {
        private AccountItem _selectedAccount;
        readonly ILocalDatabaseService _localDatabaseService;
        public LoginRequest LoginRequest { get; private set; }
        public AccountItem SelectedAccount
        {
            get { return _selectedAccount; }
            set
            {
                _selectedAccount = value;
                OnPropertyChanged("SelectedAccount");
            }
        }
        public ObservableCollection<AccountItem> AccountList { get; set; }
        public ICommand DenyLoginCommand { get; private set; }
        public ICommand ApproveLoginCommand { get; private set; }

        public VerificationViewModel(ILoggerService loggerService, IPlatformService platformService, IAppStyles appStyles, ILocalDatabaseService localDatabaseService, LoginRequest loginRequest) : base(loggerService, appStyles, platformService, "VerificationVM")
		{
			LoginRequest = loginRequest;
            _localDatabaseService = localDatabaseService;
            AccountList = new ObservableCollection<AccountItem>();
            DenyLoginCommand = new ActionCommand(DenyLogin);
            ApproveLoginCommand = new ActionCommand(ApproveLogin);
        }

        public async System.Threading.Tasks.Task InitAsync()
        {
            IsBusy = true;
            // ConfigureAwait(false) lets the rest run off the UI context, which is why each later
            // change to bound properties goes through BeginInvokeOnMainThread.
            var accountList = await _localDatabaseService.GetAccounts().ConfigureAwait(false);
            // With no accounts the list stays empty and SelectedAccount stays null, so
            // ApproveLogin will show the account_not_selected error.
            if (accountList == null || accountList.Count == 0)
            {
                PlatformService.BeginInvokeOnMainThread(() =>
                {
                    IsBusy = false;
                });
                return;
            }
            
            PlatformService.BeginInvokeOnMainThread(() =>
            {
                IsBusy = false;
                AccountList = new ObservableCollection<AccountItem>(accountList);
                OnPropertyChanged("AccountList");
                // Matches the platform's default account by id and falls back to the first account
                // when none matches; SingleOrDefault throws if more than one account matches.
                SelectedAccount = AccountList.Where(i => i.AccountId == PlatformService.DefaultAccount?.AccountId).SingleOrDefault() ?? AccountList[0];
            });
        }

        /// <summary>
        /// Drops the stored request, if it came from a notification, and closes the page.
        /// </summary>
        private async void DenyLogin()
        {
            // A request without a PassBack has no stored notification to remove, so only
            // navigation happens.
            if (!string.IsNullOrEmpty(LoginRequest?.PassBack))
            {
                await _localDatabaseService.RemoveLoginNotificationByKey(LoginRequest.PassBack).ConfigureAwait(true);
                await PlatformService.UpdateAccountsDetails().ConfigureAwait(true);
            }
            await PlatformService.NavigateFromAsync();
        }

        /// <summary>
        /// Signs the request in with the chosen account: the sign-in page picks the account whose
        /// server user id the request names.
        /// </summary>
        private async void ApproveLogin()
        {
            if (SelectedAccount == null)
            {
                ErrorMessage = TextProvider.GetValue("account_not_selected");
                return;
            }
            // The same LoginRequest object is changed in place and then passed as the navigation
            // parameter, so its UserId is set before the authentication page receives it.
            LoginRequest.UserId = PlatformService.GetDecryptDataForPlatform(SelectedAccount.ServerUserId);
            await PlatformService.NavigateToAsync(typeof(AppAuthenticationViewModel), LoginRequest, true);
        }
    }
}
