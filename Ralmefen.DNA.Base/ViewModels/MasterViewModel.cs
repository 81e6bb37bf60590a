/*
 * Builds the side menu's list of account and settings entries and turns a tap on an entry into
 * navigation. The platform service owns the account data: the constructor registers UpdateAccounts
 * as its callback, and each call replaces AccountList with a fresh copy. Setting SelectedItem
 * starts AccountChanged on a background task and then clears the selection again. AccountChanged
 * keeps at most one entry selected and picks the target page from the entry's ItemKey.
 * CheckMasterNavigation picks the first page: the default account's home, or the general home when
 * deep-link data exists or the default account is a dummy.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Util;

namespace Ralmefen.DNA.Base.ViewModels
{
    public class MasterViewModel : SimpleBaseViewModel
    {
        public ObservableCollection<AccountItem> AccountList { get; set; }
        private AccountItem _selectedItem;
        public AccountItem SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                // The setter resets itself to null in the finally block below, so null only clears
                // the selection here or that reset would run the handler again.
                if (value == null)
                {
                    _selectedItem = null;
                    _platformService.BeginInvokeOnMainThread(() =>
                    {
                        OnPropertyChanged(nameof(SelectedItem));
                    });
                    return;
                }
                // The field is stored before the task starts, so the getter returns the tapped
                // item while AccountChanged runs; the finally block then clears the selection
                // whether the handler returned or threw.
                _selectedItem = value;
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        AccountChanged(value);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("AccoundChanged in MasterVM", ex);
                    }
                    finally
                    {
                        SelectedItem = null;
                    }
                });
            }

        }
        public ICommand ViewAboutDNACommand { get; private set; }
        public ICommand ViewDNAGuideCommand { get; private set; }

        private ILocalDatabaseService _localDatabaseService;
        private IPlatformService _platformService;
        private ILoggerService _loggerService;
        private readonly IEncryptionService _encryptionService;

        public MasterViewModel(ILocalDatabaseService localDatabaseService, IPlatformService platformService
            , ILoggerService loggerService, IEncryptionService encryptionService)
        {
            _localDatabaseService = localDatabaseService;
            _platformService = platformService;
            _loggerService = loggerService;
            _encryptionService = encryptionService;
            // Lets the platform service push account-list changes into this menu without holding a
            // reference to the view model.
            _platformService.UpdateAccountsOnUICallback = UpdateAccounts;
            AccountList = new ObservableCollection<AccountItem>();
            ViewAboutDNACommand = new ActionCommand(() =>
            {
                _platformService.NavigateToOnUI(typeof(AboutDNAViewModel), null, false);

            });
            ViewDNAGuideCommand = new ActionCommand(() =>
            {
                _platformService.NavigateToOnUI(typeof(InAppTutorialsViewModel), null, false);

            });
        }

        public void UpdateAccounts()
        {
            // The list is copied into a new collection and the reference is swapped, so views
            // learn of it through the AccountList property change rather than through collection
            // events; the notification is raised on the main thread because this may be called
            // from elsewhere.
            AccountList = new ObservableCollection<AccountItem>(_platformService.AccountList);
            _platformService.BeginInvokeOnMainThread(() =>
            {
                OnPropertyChanged(nameof(AccountList));

            });
        }

        /// <summary>
        /// Being async void, callers cannot await this or see its exceptions; the refreshed data
        /// comes back through the UpdateAccounts callback.
        /// </summary>
        public async void UpdateAccountsData()
        {
            await _platformService.UpdateAccountsDetails();
        }

        public async void CheckMasterNavigation()
        {
            // The default-account branch is taken only when there is no deep-link data and the
            // default account is a real one; for example, an install with only a dummy account
            // always falls through to the general home.
            if (!_platformService.CheckDeepLinkData() && !_platformService.DefaultAccount.IsDummy)
            {
                _loggerService.Info(1, "MasterVM", $"Deeplink data isn't available and account is not dummy");
                if (_platformService.CurrentType != typeof(AppAuthenticationViewModel))
                {
                    _platformService.NavigateToOnUI(typeof(AccountHomeViewModel), _platformService.DefaultAccount, false);
                }
                else
                {
                    // The authentication page is already showing, so only the account details are
                    // refreshed and the current page is left in place.
                    await _platformService.UpdateAccountsDetails();
                }
                return;
            }

            _loggerService.Info(1, "MasterVM", $"Deeplink data is available or no account is there {_platformService.DefaultAccount.IsDummy}");
            // SingleOrDefault expects at most one entry with this key and throws on duplicates;
            // when the entry is present, it is marked selected before the home page is shown.
            var item = AccountList.SingleOrDefault(i => i.ItemKey == "VIEWADDNEWACCOUNT");
            if (item != null)
            {
                item.IsSelected = true;
            }
            _platformService.NavigateToHomeAsync();
        }

        /// <summary>
        /// Runs off the UI thread. It first clears the existing selection, then routes settings
        /// entries by key and account entries to the account home page.
        /// </summary>
        private void AccountChanged(AccountItem item)
        {
            // Make sure only one item is selected
            var selected = AccountList.Count(i => i.IsSelected);

            // If more than one entry is already selected, all of them are cleared and nothing is
            // navigated, so the tap that found this state is dropped.
            if (selected > 1)
            {
                foreach (var ai in AccountList)
                {
                    ai.IsSelected = false;
                }
                return;
            }

            // After the check above at most one entry is selected, so SingleOrDefault cannot throw
            // here.
            var prviouslySelected = AccountList.SingleOrDefault(i => i.IsSelected);
            if (prviouslySelected != null)
            {
                prviouslySelected.IsSelected = false;
            }

            // Now handle the selecte item
            if (item.IsSettings)
            {
                item.IsSelected = true;
                if (item.ItemKey == "DevelopHomePage")
                {
                    _platformService.NavigateToOnUI(typeof(HomeViewModel), null, false);
                    return;
                }
                
                if (item.ItemKey == "VIEWEDITACCOUNT")
                {
                    _platformService.NavigateToOnUI(typeof(AddOrEditAccountViewModel), _platformService.DefaultAccount, false);
                    return;
                }
                
                if (item.ItemKey == "VIEWADDNEWACCOUNT")
                {
                    _platformService.NavigateToOnUI(typeof(RegisterAccountViewModel), null, false);
                    return;
                }

                if (item.ItemKey == "VIEWABOUTDNA")
                {
                    _platformService.NavigateToOnUI(typeof(AboutDNAViewModel), null, false);
                    return;
                }

                if (item.ItemKey == "LOGINNOTIFICATIONS")
                {
                    _platformService.NavigateToOnUI(typeof(LogonNotificationViewModel), null, false);
                    return;
                }
                if (item.ItemKey == "VIEWTUTORIALS")
                {
                    _platformService.NavigateToOnUI(typeof(InAppTutorialsViewModel), null, false);
                    return;
                }

                if (item.ItemKey == "VIEWSETTINGS")
                {
                    _platformService.NavigateToOnUI(typeof(SettingsViewModel), null, false);
                    return;
                }

                if (item.ItemKey == "LOCKAPP")
                {
                    // Locking the app is marshalled to the main thread, unlike the navigation
                    // calls above, which go through NavigateToOnUI.
                    _platformService.BeginInvokeOnMainThread(() =>
                    {
                        _platformService.LockApp(_encryptionService);
                    });
                    return;
                }
                
                // A settings entry with any other key stays selected but triggers no navigation.
                return;
            }

            // Account entries are passed as the page parameter. The previous selection has been
            // cleared, but this item is not marked selected here.
            _platformService.NavigateToOnUI(typeof(AccountHomeViewModel), item, true);
        }

    }
}
