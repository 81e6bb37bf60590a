/*
 * Implements the shared platform interface on Xamarin.Forms. Navigation calls pass through to
 * AppNavigation and stamp the last-interaction time, and dialogs are marshalled onto the UI thread
 * against Application.Current.MainPage. UpdateAccountsDetails rebuilds the menu list and default
 * account from the local database, then hands decrypted connection models to
 * WssConnectionUpdateCallback along with SocketStatusChanged, which later flags accounts whose
 * channel is down. An idle timer compares the navigation stamp with ActivePolicy and calls
 * LockApp. Device values come from IDeviceService and the lazily resolved encryption-key service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Database;
using Ralmefen.DNA.Base.Enums;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;
using Xamarin.Forms;

namespace Ralmefen.DNA.Client.Services
{
    /// <summary>
    /// The Forms side of the platform layer: navigation through AppNavigation, dialogs through the
    /// main page, the UI thread, and the state the view models share (policy, accounts, lock).
    /// Device work is handed on to the services the platform head registers.
    /// </summary>
    public class PlatformService : BasePlatformService, IPlatformService
    {
        private const string Tag = "PlatformService";

        private readonly ILoggerService _loggerService;
        private readonly IDeviceService _deviceService;
        private readonly ILocalDatabaseService _localDatabaseService;
        // Both depend on this service, so they are resolved on first use.
        private readonly Lazy<IEncryptionKeyService> _encryptionKeyService;
        private readonly Lazy<IRestService> _restService;
        /// <summary>
        /// Replaced as a whole by UpdateAccountsDetails rather than edited, so an enumeration of
        /// AccountList already in progress keeps the old list.
        /// </summary>
        private List<AccountItem> _accountList = new List<AccountItem>();
        /// <summary>
        /// Stamped on every navigation and on each call to SetAppInteractionEventAndTimer; the idle
        /// timer measures idle time from it.
        /// </summary>
        private DateTime _lastInteraction = DateTime.Now;
        /// <summary>
        /// Keeps SetAppInteractionEventAndTimer from starting a second timer; it is cleared when
        /// the timer locks the app, so the next call starts a fresh one.
        /// </summary>
        private bool _idleTimerRunning;
        /// <summary>
        /// Starts true and changes only through SetAndroidHttpHandler.
        /// </summary>
        private bool _androidHttpHandler = true;

        public PlatformService(ILoggerService loggerService, IDeviceService deviceService, ILocalDatabaseService localDatabaseService,
            Lazy<IEncryptionKeyService> encryptionKeyService, Lazy<IRestService> restService)
        {
            _loggerService = loggerService;
            _deviceService = deviceService;
            _localDatabaseService = localDatabaseService;
            _encryptionKeyService = encryptionKeyService;
            _restService = restService;
            // The local policy until the stored one is loaded at start-up.
            ActivePolicy = PolicyHelper.GetMergePolicyWithSkipingForAccountId(new List<DbPolicyItem>(), Guid.Empty);
        }

        #region State

        public ActivePolicy ActivePolicy { get; set; }
        public ActivePolicy CandidateMergePolicy { get; set; }
        public PolicyImpromentObjectList PolicyImpromentObjectList { get; set; }
        public LoginRequest LoginRequest { get; set; }
        public string DCSSocketId { get; set; }
        /// <summary>
        /// 128 bits is 16 bytes, so this and EncryptionByteLength describe the same key size.
        /// </summary>
        public int EncryptionKeySize => 128;
        public int EncryptionByteLength => 16;
        /// <summary>
        /// Only theme id 1 maps to Black; any other id gives Light.
        /// </summary>
        public Themes Theme => App.ThemeId == 1 ? Themes.Black : Themes.Light;
        public bool IsMobile => IsAndroid() || IsIOS();
        /// <summary>
        /// The two-letter ISO code of the UI culture, e.g. "en" for en-US.
        /// </summary>
        public string CurrentLanguage => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        public Type CurrentType { get; set; }
        public bool AppLockEnabled { get; set; }
        public string Fido2NewPIN { get; set; }
        /// <summary>
        /// Set by UpdateAccountsDetails from the stored logon-notification count and copied onto
        /// the notifications menu entry.
        /// </summary>
        public int PreviousNotificationCount { get; private set; }

        /// <summary>
        /// The account marked as default, else the first one; an empty (dummy) item when there is
        /// no account.
        /// </summary>
        public AccountItem DefaultAccount { get; private set; } = new AccountItem();
        /// <summary>
        /// Holds the accounts followed by the menu entries, not accounts alone; it is empty until
        /// UpdateAccountsDetails first runs.
        /// </summary>
        public IEnumerable<AccountItem> AccountList => _accountList;
        public Action UpdateAccountsOnUICallback { get; set; }
        public Action<int> KeyDownCallback { get; set; }
        public Action<int> KeyUpCallback { get; set; }
        /// <summary>
        /// UpdateAccountsDetails invokes this with the decrypted connection models and
        /// SocketStatusChanged as the status callback.
        /// </summary>
        public Action<IEnumerable<WssUrlItem>, Action<List<SimpleSocketConnectionModel>, DNAWebSocketStatus>> WssConnectionUpdateCallback { get; set; }

        #endregion

        #region Platform

        public bool IsAndroid() => Device.RuntimePlatform == Device.Android;
        public bool IsIOS() => Device.RuntimePlatform == Device.iOS;
        public bool IsMac() => Device.RuntimePlatform == Device.macOS;
        public bool IsWPF() => Device.RuntimePlatform == Device.WPF;
        public bool IsUWP() => Device.RuntimePlatform == Device.UWP;
        public bool IsGTK() => Device.RuntimePlatform == Device.GTK;

        /// <summary>
        /// Both dispatch methods queue the action and return at once; the action runs later on the
        /// UI thread.
        /// </summary>
        public void BeginInvokeOnMainThread(Action action) => Device.BeginInvokeOnMainThread(action);

        public void CallToUiThread(Action action) => Device.BeginInvokeOnMainThread(action);

        #endregion

        #region Navigation

        /// <summary>
        /// Home is a pending logon request, else the default account, else adding an account.
        /// Without the flyout shell (locked or first run) the request waits until the app opens.
        /// </summary>
        public Task NavigateToHomeAsync()
        {
            // The returned task completes only after the chosen navigation has finished on the UI
            // thread.
            return Device.InvokeOnMainThreadAsync(async () =>
            {
                // Nothing happens here, and LoginRequest stays set, so a later call still finds
                // the pending request.
                if (!AppNavigation.IsHomeView())
                {
                    return;
                }

                if (LoginRequest != null)
                {
                    var request = LoginRequest;
                    // Cleared before the await, so a second call arriving during this navigation
                    // cannot open the same request again.
                    LoginRequest = null;
                    await NavigateToAsync(typeof(AppAuthenticationViewModel), request);
                    return;
                }

                // With no stored account, home is the registration view.
                if (DefaultAccount.IsDummy)
                {
                    await NavigateToAsync(typeof(RegisterAccountViewModel));
                    return;
                }

                await NavigateToAsync(typeof(AccountHomeViewModel), DefaultAccount);
            });
        }

        public Task NavigateToAsync(Type viewModelType, object parameter = null, bool clearStack = false)
        {
            // Every navigation counts as user interaction for the idle lock.
            _lastInteraction = DateTime.Now;
            return AppNavigation.NavigateToAsync(viewModelType, parameter);
        }

        public void NavigateToOnUI(Type viewModelType, object parameter = null, bool clearStack = false)
        {
            // The caller returns before navigation starts; the navigation is awaited only inside
            // the queued action.
            Device.BeginInvokeOnMainThread(async () => await NavigateToAsync(viewModelType, parameter, clearStack));
        }

        public Task NavigateFromAsync() => AppNavigation.NavigateFromAsync();

        /// <summary>
        /// True while a deep-linked logon request waits for NavigateToHomeAsync to take it.
        /// </summary>
        public bool CheckDeepLinkData() => LoginRequest != null;

        #endregion

        #region Dialogs

        public Task DisplayAlert(string title, string message)
        {
            // The returned task completes when the user dismisses the alert.
            return Device.InvokeOnMainThreadAsync(() => Application.Current.MainPage.DisplayAlert(title, message, "OK"));
        }

        public void DisplayAlertOnUI(string title, string message)
        {
            Device.BeginInvokeOnMainThread(async () => await DisplayAlert(title, message));
        }

        public void DisplayYesNo(string title, string message, Action<bool> resultCallback, string yesText = null, string noText = null)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The callback gets true for the yes button and false for the no button.
                var result = await Application.Current.MainPage.DisplayAlert(title, message, yesText ?? "Yes", noText ?? "No");
                resultCallback?.Invoke(result);
            });
        }

        public void DisplayYesNoOnUI(string title, string message, Action<bool> resultCallback, string yesText = null, string noText = null)
        {
            // DisplayYesNo already dispatches to the UI thread, so this only forwards.
            DisplayYesNo(title, message, resultCallback, yesText, noText);
        }

        public void DisplayOptionsAlert(string title, string cancelText, Action<string> resultCallback, params string[] options)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // No destructive button is shown; the callback receives the text of the pressed
                // button.
                var result = await Application.Current.MainPage.DisplayActionSheet(title, cancelText, null, options);
                resultCallback?.Invoke(result);
            });
        }

        public void ShowInformationMessage(string title, string message)
        {
            DisplayAlertOnUI(title, message);
        }

        #endregion

        #region Accounts and lock

        /// <summary>
        /// Reloads the accounts and builds the menu list: the accounts, then the menu entries.
        /// The websocket channels follow the stored accounts.
        /// </summary>
        public async Task UpdateAccountsDetails()
        {
            // A null result counts as no accounts. After ConfigureAwait(false), the rest of the
            // method, including the callbacks it invokes, may run on a thread-pool thread.
            var accounts = await _localDatabaseService.GetAccounts().ConfigureAwait(false) ?? new List<AccountItem>();
            var defaultAccountId = (await _localDatabaseService.GetKeyValueAsync(AccountHomeViewModel.DefaultAccountKey).ConfigureAwait(false))?.Value;
            PreviousNotificationCount = await _localDatabaseService.GetLoginNotificationsCount().ConfigureAwait(false);

            // The stored default id is compared with AccountId as a string. If the id is missing
            // or matches nothing, the first account becomes the default; with no accounts,
            // defaultAccount stays null.
            var defaultAccount = accounts.FirstOrDefault(a => a.AccountId.ToString() == defaultAccountId) ?? accounts.FirstOrDefault();
            foreach (var account in accounts)
            {
                // Only the chosen default is flagged; every other account has its flag cleared.
                account.IsDefaultAccount = account == defaultAccount;
                // Each account's retry command refreshes all channels in the resolved collection,
                // not only that account's channel.
                account.TryConnectingToSocketCommand = new Command(async () => await AppNavigation.Resolve<IWssNotificationCollection>().RefreshAll());
            }

            var notifications = MenuItem("LOGINNOTIFICATIONS", "logon_notifications", "ic_notifications_black");
            notifications.NotificationCount = PreviousNotificationCount;
            // Menu order is the accounts first, then add account, notifications, settings and
            // developer page; the lock entry is appended last, and only when app lock is on.
            var list = new List<AccountItem>(accounts)
            {
                MenuItem("VIEWADDNEWACCOUNT", "add_account", "ic_add_black"),
                notifications,
                MenuItem("VIEWSETTINGS", "settings", "ic_settings_black"),
                MenuItem("DevelopHomePage", "developer_page", "ic_developer_black")
            };
            if (AppLockEnabled)
            {
                list.Add(MenuItem("LOCKAPP", "lock_app", "ic_lock_black"));
            }

            // The new list and default are stored before UpdateAccountsOnUICallback runs, so the
            // callback reads the new state.
            _accountList = list;
            DefaultAccount = defaultAccount ?? new AccountItem();
            AccountUpdateRequired = false;
            UpdateAccountsOnUICallback?.Invoke();

            // Connection models are read only when the database service also implements
            // ISimpleLocalDatabaseService; otherwise the websocket callback is not invoked.
            if (_localDatabaseService is ISimpleLocalDatabaseService simpleDatabase)
            {
                // Registration ids and tokens are stored device-encrypted; the channels use them plain.
                var models = await simpleDatabase.GetConnectionModels().ConfigureAwait(false);
                // The tuple assignment decrypts the three fields in place on each model; a null
                // models list skips this step and is passed on to the callback as null.
                models?.ForEach(m => (m.DNARegistrationId, m.AccessToken, m.RefreshToken) =
                    (GetDecryptDataForPlatform(m.DNARegistrationId), GetDecryptDataForPlatform(m.AccessToken), GetDecryptDataForPlatform(m.RefreshToken)));
                WssConnectionUpdateCallback?.Invoke(models, SocketStatusChanged);
            }
        }

        private static AccountItem MenuItem(string key, string textKey, string image)
        {
            return new AccountItem { ItemKey = key, SettingsName = TextProvider.GetValue(textKey), ImageUrl = image };
        }

        /// <summary>
        /// Accounts whose channel is not connected show the warning sign in the menu.
        /// </summary>
        private void SocketStatusChanged(List<SimpleSocketConnectionModel> connections, DNAWebSocketStatus status)
        {
            // A null connection list updates no account, but the UI callback still runs.
            var ids = connections?.Select(c => c.AccountId).ToList() ?? new List<Guid>();
            foreach (var account in _accountList.Where(a => ids.Contains(a.AccountId)))
            {
                // Active and Connecting both count as healthy. Any other status sets the warning
                // on every listed account, because one status covers the whole batch.
                account.IsSocketWarning = status != DNAWebSocketStatus.Active && status != DNAWebSocketStatus.Connecting;
            }
            UpdateAccountsOnUICallback?.Invoke();
        }

        public void UpdateMenuForLockItem()
        {
            // Rebuilds the whole menu, which adds or drops the lock entry according to
            // AppLockEnabled; the task is discarded, so the caller does not wait.
            _ = UpdateAccountsDetails();
        }

        /// <summary>
        /// Retries the server side of account deletions that failed before.
        /// </summary>
        public async void TryToDeleteAccounts()
        {
            // The first failure ends the loop: the remaining accounts wait for the next call, and
            // the exception is only logged.
            try
            {
                foreach (var item in await _localDatabaseService.GetToDeleteAccounts().ConfigureAwait(false))
                {
                    var registrationId = GetDecryptDataForPlatform(item.DNARegistrationId);
                    // The registration id is decrypted from device storage before it goes into
                    // both the query string and the request body.
                    var response = await _restService.Value.Delete<DeleteApiResponse>(item.SmartServerUrls, $"{CommonAppSettings.DeleteAPI}={registrationId}",
                        new DeleteDNARequest { Id = registrationId }, null, CancellationToken.None).ConfigureAwait(false);
                    // The pending local entry is removed only when the HTTP code is 200 and the
                    // payload reports error 0; otherwise it stays for a later retry.
                    if (response.Code == 200 && response.Data?.Error == 0)
                    {
                        await _localDatabaseService.DeleteToDeleteAccount(item.AccountId).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                _loggerService.Error(Tag, ex);
            }
        }

        /// <summary>
        /// The desktop app gets its requests over the websocket channel; there is no push token.
        /// </summary>
        public Task UpdatePushTokens() => Task.CompletedTask;

        /// <summary>
        /// Locks the app once it has seen no navigation for the policy's idle time.
        /// </summary>
        public void SetAppInteractionEventAndTimer()
        {
            // Each call counts as interaction, even when a timer is already running.
            _lastInteraction = DateTime.Now;
            if (_idleTimerRunning)
            {
                return;
            }

            _idleTimerRunning = true;
            // Checks every 30 seconds; returning true keeps the timer running, and returning false
            // stops it.
            Device.StartTimer(TimeSpan.FromSeconds(30), () =>
            {
                // Locks only when app lock is on, the home view is shown and the idle time exceeds
                // the policy's minutes. With 5 minutes, a last navigation at minute 0 locks on the
                // first tick past minute 5, at most 30 seconds later.
                if (AppLockEnabled && AppNavigation.IsHomeView() &&
                    DateTime.Now - _lastInteraction > TimeSpan.FromMinutes(ActivePolicy.AppIdleLockTimeMinutes))
                {
                    _idleTimerRunning = false;
                    LockApp(AppNavigation.Resolve<IEncryptionService>());
                    return false;
                }
                // Otherwise the timer keeps ticking while the flag stays set.
                return _idleTimerRunning;
            });
        }

        /// <summary>
        /// Forgets the data key and shows the unlock screen.
        /// </summary>
        public void LockApp(IEncryptionService encryptionService)
        {
            // The key is cleared first, then navigation to the unlock view is queued; LockApp
            // returns before that view appears.
            encryptionService.ClearKey();
            NavigateToOnUI(typeof(LoginAppViewModel));
        }

        #endregion

        #region Device

        public string GetDeviceId()
        {
            // Runs the key service on a pool thread and blocks for its result; the service gets
            // this class's device encrypt and decrypt methods for reading or storing the id.
            return Task.Run(() => _encryptionKeyService.Value.GetDeviceId(GetDecryptDataForPlatform, GetEncryptDataForPlatform)).GetAwaiter().GetResult();
        }

        public string GetDROID99DeviceId() => GetDeviceId();

        public string GetDeviceName() => _deviceService.DeviceName();

        /// <summary>
        /// The first call to either method resolves the lazy key service.
        /// </summary>
        public string GetDecryptDataForPlatform(string data) => _encryptionKeyService.Value.GetDeviceDecryptedValue(data);

        public string GetEncryptDataForPlatform(string data) => _encryptionKeyService.Value.GetDeviceEncryptedValue(data);

        /// <summary>
        /// The desktop reads the device print through IDeviceService.GetDevicePrint, which needs
        /// the logon's server and session; there is none to read here.
        /// </summary>
        public DeviePrintResult TryDevicePrint(out bool hardwareResult)
        {
            // Always reports no hardware result and a null print.
            hardwareResult = false;
            return null;
        }

        public Task OpenInBrowser(string url) => _deviceService.OpenUrl(null, url);

        /// <summary>
        /// Both methods pass null as the first argument of IDeviceService.OpenUrl; this one
        /// discards the returned task.
        /// </summary>
        public void OpenUrl(string url) => _ = _deviceService.OpenUrl(null, url);

        public bool IsAndroidHttpHandler() => _androidHttpHandler;

        public void SetAndroidHttpHandler(bool value) => _androidHttpHandler = value;

        #endregion
    }
}
