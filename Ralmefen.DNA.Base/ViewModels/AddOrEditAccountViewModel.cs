/*
 * Drives the account page in two modes, chosen by whether the passed account already has an id.
 * For a new account, LoadCreateAccountDataUI checks the registration's policy against the app
 * lock, and OnResume clears the pending flag once every entry of
 * PlatformService.PolicyImpromentObjectList succeeded. SaveAccountAsync then registers the device
 * with the server and stores the account with device-encrypted identifiers. For a stored account,
 * edits are saved by SaveAccountAsync or QuickSave, and a flagged merge policy is applied in
 * OnResume. Pending policy state is shared through PlatformService's CandidateMergePolicy,
 * PolicyImpromentObjectList and ActivePolicy, which this class promotes or clears.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using Ralmefen.DNA.Base.Database;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.Base.ViewModels
{
    /// <summary>
    /// Creates an account from the registration data RegisterAccountViewModel fetched, edits the
    /// name and description of a stored one, or deletes it. An account policy that the app's
    /// current lock does not meet is first applied through the settings page.
    /// </summary>
    public class AddOrEditAccountViewModel : BaseViewModel
    {
        /// <summary>
        /// Key under which the serialized app-wide active policy goes to the database on add, merge
        /// edit and delete.
        /// </summary>
        private const string ActivePolicyKey = "app_active_policy_key";
        private readonly ILocalDatabaseService _localDatabaseService;
        private readonly ILocalAuthenticateService _localAuthenticateService;
        private readonly IRestService _restService;
        private readonly IDeviceService _deviceService;
        private readonly INotificationManageService _notificationManageService;
        /// <summary>
        /// The account policy being applied; it stays null when there is none, which ends
        /// LoadPolicyAsync early and makes AddAccount receive no policy JSON.
        /// </summary>
        private DNAPolicy _policy;
        /// <summary>
        /// Set before the first await, so a second LoadCreateAccountDataUI call made while the
        /// first still runs also returns at once.
        /// </summary>
        private bool _loaded;
        private bool _policyActionRequired;
        private string _accountName;
        private string _description;

        public AccountItem AccountItem { get; private set; }

        /// <summary>
        /// A stored account has an id; a new one from registration has none yet.
        /// </summary>
        public bool IsEditMode { get; }

        public string AccountName
        {
            get => _accountName;
            set => SetProperty(ref _accountName, value);
        }

        public string Description
        {
            get => _description;
            set => SetProperty(ref _description, value);
        }

        /// <summary>
        /// Set by LoadPolicyAsync, blocks SaveAccountAsync while true, and is cleared by OnResume
        /// once every policy step succeeded.
        /// </summary>
        public bool PolicyActionRequired
        {
            get => _policyActionRequired;
            set => SetProperty(ref _policyActionRequired, value);
        }

        public ICommand SaveAccountCommand { get; private set; }
        public ICommand DeleteAccountCommand { get; private set; }
        public ICommand ShowPolicyViewCommand { get; private set; }

        public AddOrEditAccountViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, ILocalDatabaseService localDatabaseService,
            ILocalAuthenticateService localAuthenticateService, IRestService restService, IDeviceService deviceService, INotificationManageService notificationManageService,
            AccountItem accountItem)
            : base(loggerService, appStyles, platformService, "AddOrEditAccountVM")
        {
            _localDatabaseService = localDatabaseService;
            _localAuthenticateService = localAuthenticateService;
            _restService = restService;
            _deviceService = deviceService;
            _notificationManageService = notificationManageService;
            AccountItem = accountItem;
            // A new account from registration has Guid.Empty; RegisterAndAddAccountAsync later
            // gives it an id, but IsEditMode is fixed here and stays false on this page.
            IsEditMode = accountItem.AccountId != Guid.Empty;
            // A new account without a name starts with its LoginId; a stored account keeps its own
            // name, even a null one, which then fails the name check in SaveAccountAsync.
            AccountName = IsEditMode ? accountItem.AccountName : accountItem.AccountName ?? accountItem.LoginId;
            Description = accountItem.Description;

            SaveAccountCommand = new ActionCommand(async () => await SaveAccountAsync());
            DeleteAccountCommand = new ActionCommand(() =>
            {
                // Deletion runs only after a yes; a no leaves everything untouched.
                DisplayYesNo(TextProvider.GetValue("delete_account"), TextProvider.GetValue("delete_account_message"), async confirmed =>
                {
                    if (confirmed)
                    {
                        await DeleteAccountAsync();
                    }
                });
            });
            ShowPolicyViewCommand = new ActionCommand(ShowPolicyView);
        }

        /// <summary>
        /// Runs once per page: reads the policy to apply (the registration's, or the stored one of an
        /// account flagged for a merge) and works out whether the app lock must change first.
        /// </summary>
        public async void LoadCreateAccountDataUI()
        {
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            await LoadPolicyAsync();
        }

        public async Task LoadPolicyAsync()
        {
            // New accounts use the registration's policy; stored ones read their saved policy JSON
            // only when flagged for a merge; otherwise _policy keeps its prior value, null on a
            // fresh page.
            if (!IsEditMode)
            {
                _policy = AccountItem.DNARemotePolicy;
            }
            else if (AccountItem.PolicyMergeRequired)
            {
                var policyItem = await _localDatabaseService.GetPolicyItem(AccountItem.AccountId).ConfigureAwait(true);
                // A missing policy row gives null, which ends the check below as if the account
                // had no policy.
                _policy = policyItem == null ? null : JsonConvert.DeserializeObject<DNAPolicy>(policyItem.PolicyString);
            }

            // Only a policy demanding an app lock can require action; any other leaves
            // PolicyActionRequired false.
            if (_policy == null || !_policy.LockAppRequired)
            {
                return;
            }

            var (improvements, changePinNeed) = await PolicyHelper.CheckIfBackgroundChangeNotPossible(_localDatabaseService, _localAuthenticateService, PlatformService,
                _policy, AccountName, AccountItem.AccountId).ConfigureAwait(true);
            // A null list means nothing is required, so the flag keeps its value and no message
            // shows.
            if (improvements == null)
            {
                return;
            }
            // A stricter PIN rule needs the PIN changed even when a PIN is already set up.
            if (changePinNeed && improvements.ActionObjectList.All(i => i.PolicyImpromentAction != PolicyImpromentAction.UpdatePIN))
            {
                improvements.ActionObjectList.Add(new PolicyImprovementObject { IsRequired = true, PolicyImpromentAction = PolicyImpromentAction.UpdatePIN });
            }
            // An empty list, when the helper found nothing and changePinNeed is false, leaves the
            // flag false and shows no message.
            PolicyActionRequired = improvements.ActionObjectList.Count > 0;
            if (PolicyActionRequired)
            {
                DisplayMessage(TextProvider.GetValue("policy_merge_required_msg"));
            }
        }

        /// <summary>
        /// Called whenever the page shows again: after the settings page has done every policy
        /// step, the candidate policy can be applied.
        /// </summary>
        public async void OnResume()
        {
            // Example: with a succeeded PIN step and a failed lock step, Any finds the failure and
            // the method returns, keeping the flag; an empty list passes because Any finds
            // nothing.
            var improvements = PlatformService.PolicyImpromentObjectList;
            if (!PolicyActionRequired || improvements == null || improvements.ActionObjectList.Any(i => !i.IsSuccess))
            {
                return;
            }
            // Clearing the flag lets SaveAccountAsync proceed; for a new account that is all that
            // happens here, and the candidate stays in PlatformService for
            // RegisterAndAddAccountAsync to store.
            PolicyActionRequired = false;
            DisplayMessage(string.Empty);
            if (IsEditMode)
            {
                // A stored account writes the candidate as the new active-policy entry with the
                // account, then drops its merge flag and promotes the candidate in memory so later
                // checks see it.
                await _localDatabaseService.EditAccountForMergePolicy(AccountItem, new KeyValue
                {
                    Key = ActivePolicyKey,
                    Value = JsonConvert.SerializeObject(PlatformService.CandidateMergePolicy)
                }).ConfigureAwait(true);
                AccountItem.PolicyMergeRequired = false;
                PlatformService.ActivePolicy = PlatformService.CandidateMergePolicy;
                PlatformService.CandidateMergePolicy = null;
                PlatformService.PolicyImpromentObjectList = null;
                await PlatformService.UpdateAccountsDetails().ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Saves an edited name or description when the page is left.
        /// </summary>
        public async void QuickSave()
        {
            // Skips new accounts, unchanged fields and an empty name, so leaving the page never
            // stores a blank name or writes when nothing changed.
            if (!IsEditMode || (AccountName == AccountItem.AccountName && Description == AccountItem.Description) || string.IsNullOrEmpty(AccountName))
            {
                return;
            }
            await SaveEditAsync();
        }

        /// <summary>
        /// Leaving a new account unsaved drops the policy candidate worked out for it.
        /// </summary>
        public void OnBack()
        {
            // Only the new-account flow clears the shared candidate; an edit page leaves it in
            // place.
            if (!IsEditMode)
            {
                PlatformService.CandidateMergePolicy = null;
                PlatformService.PolicyImpromentObjectList = null;
            }
        }

        private static KeyValue ActivePolicyValue(ActivePolicy policy)
        {
            // A null policy yields a null entry, which AddAccount and DeleteAccount then receive
            // instead of a key-value pair.
            return policy == null ? null : new KeyValue { Key = ActivePolicyKey, Value = JsonConvert.SerializeObject(policy) };
        }

        private void ShowPolicyView()
        {
            // With steps pending, settings opens with the improvement list's Stamp and true;
            // otherwise with null and false.
            if (PolicyActionRequired && PlatformService.PolicyImpromentObjectList != null)
            {
                PlatformService.NavigateToOnUI(typeof(SettingsViewModel), PlatformService.PolicyImpromentObjectList.Stamp, true);
                return;
            }
            PlatformService.NavigateToOnUI(typeof(SettingsViewModel), null, false);
        }

        private async Task SaveEditAsync()
        {
            // The item holds the new values even when SimpleSaveAccount returns false; the shared
            // account details refresh only on success.
            AccountItem.AccountName = AccountName;
            AccountItem.Description = Description;
            if (await _localDatabaseService.SimpleSaveAccount(AccountItem).ConfigureAwait(true))
            {
                await PlatformService.UpdateAccountsDetails().ConfigureAwait(true);
            }
        }

        public async Task SaveAccountAsync()
        {
            // Clears an earlier error first; the checks then run in order: name, pending policy,
            // then edit or new.
            ErrorMessage = string.Empty;
            if (string.IsNullOrEmpty(AccountName))
            {
                ErrorMessage = TextProvider.GetValue("account_name_required");
                return;
            }
            if (PolicyActionRequired)
            {
                // The prompt only offers the settings page; the method returns either way, so
                // nothing is saved until OnResume clears the flag.
                DisplayYesNo(TextProvider.GetValue("action_required"), TextProvider.GetValue("policy_merge_required_next_msg"), response =>
                {
                    if (response)
                    {
                        ShowPolicyView();
                    }
                });
                return;
            }
            if (IsEditMode)
            {
                await SaveEditAsync().ConfigureAwait(true);
                await PlatformService.NavigateFromAsync().ConfigureAwait(true);
                return;
            }

            try
            {
                IsBusy = true;
                // A false result means RegisterAndAddAccountAsync already set ErrorMessage, so the
                // page stays open showing it.
                if (await RegisterAndAddAccountAsync().ConfigureAwait(true))
                {
                    await PlatformService.UpdateAccountsDetails().ConfigureAwait(true);
                    PlatformService.NavigateToOnUI(typeof(MasterViewModel), null, false);
                }
            }
            catch (Exception e)
            {
                LoggerService.Error(Tag, e.Message);
                ErrorMessage = TextProvider.GetValue("action_failed");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Registers this device for the account with the server, then stores the account with its
        /// policy and the merged active policy. A stored account of the same user on the same
        /// server is replaced.
        /// </summary>
        private async Task<bool> RegisterAndAddAccountAsync()
        {
            // The description is sent to the server while the account name stays local; the push
            // token is awaited while the request is built.
            var request = new DNARegisterAccountRequest
            {
                SessionId = AccountItem.SessionId,
                User = new DNARegisterAccountUser { Id = AccountItem.ServerUserId },
                AccessToken = AccountItem.AccessToken,
                RefreshToken = AccountItem.RefreshToken,
                Dna = new DNARegisterAccount
                {
                    Description = Description,
                    PnRegistrationId = await _notificationManageService.GetPushToken().ConfigureAwait(true),
                    AppVersion = _deviceService.GetAppVersion(),
                    Uuid = PlatformService.GetDeviceId(),
                    Type = "DNA",
                    Platform = _deviceService.DevicePlatform(),
                    PlatformVersion = _deviceService.DeviceOsVersion(),
                    DeviceType = _deviceService.GetDeviceDescription(),
                    DeviceModel = _deviceService.DeviceModel(),
                    DeviceName = _deviceService.DeviceName(),
                    DeviceFriendlyName = _deviceService.FriendlyModelName(),
                    DeviceBrand = _deviceService.DeviceBrand()
                }
            };
            var response = await _restService.Post<DNARegisterResponse>(AccountItem.BaseUrl, CommonAppSettings.RegisterAPIRegister, request,
                AccountItem.AccessToken, CancellationToken.None).ConfigureAwait(true);
            // Success needs HTTP 200, a body, Error 0 and a Result; a 200 with Error 5 takes the
            // server-error branch with that code, while a 503 takes the network-error branch.
            if (response.Code != 200 || response.Data == null || response.Data.Error != 0 || response.Data.Result == null)
            {
                ErrorMessage = response.Code != 200
                    ? TextProvider.GetNetworkErrorMessage(response.Code, response.ErrorMessage)
                    : TextProvider.GetServerErrorMessage(response.Data?.Error, TextProvider.GetValue("failed_to_get_correct_data"));
                return false;
            }

            // One tick value stamps created, last-updated and token-updated times, so all three
            // start equal.
            var now = DateTimeOffset.Now.Ticks;
            var result = response.Data.Result;
            AccountItem.AccountId = Guid.NewGuid();
            AccountItem.AccountName = AccountName;
            AccountItem.Description = Description;
            AccountItem.DNARegistrationId = result.RegistrationId;
            AccountItem.DNAObjectId = result.Id;
            // When the server gives no DcsResponse, or a field of it is null, the value from
            // registration is kept.
            AccountItem.DcsUrl = result.DcsResponse?.Url ?? AccountItem.DcsUrl;
            AccountItem.AccessToken = result.DcsResponse?.AccessToken ?? AccountItem.AccessToken;
            AccountItem.RefreshToken = result.DcsResponse?.RefreshToken ?? AccountItem.RefreshToken;
            AccountItem.CreatedTime = now;
            AccountItem.LastUpdatedTime = now;
            AccountItem.TokenUpdatedTime = now;
            AccountItem.UpdatedWithServer = true;
            AccountItem.DNAVersion = request.Dna.AppVersion;
            AccountItem.Platform = request.Dna.Platform;
            AccountItem.PlatformVersion = request.Dna.PlatformVersion;
            AccountItem.DeviceName = request.Dna.DeviceName;

            // The duplicate lookup runs before encryption: stored ServerUserIds are decrypted and
            // compared with this item's still-plain one, and the first match's id goes to
            // AddAccount.
            var sameServer = await _localDatabaseService.GetAccountsWithSameUrl(AccountItem.DcsUrl, AccountItem.BaseUrl).ConfigureAwait(true);
            var existing = sameServer?.FirstOrDefault(i => PlatformService.GetDecryptDataForPlatform(i.ServerUserId) == AccountItem.ServerUserId);
            // A worked-out candidate merge policy wins; otherwise the current active policy is
            // stored again.
            var activePolicy = PlatformService.CandidateMergePolicy ?? PlatformService.ActivePolicy;
            // Identifiers and tokens are stored device-encrypted, as the token refresh stores them;
            // the account keeps the plain values it uses for server calls.
            var plain = (AccountItem.ServerUserId, AccountItem.DomainId, AccountItem.DNARegistrationId, AccountItem.AccessToken, AccountItem.RefreshToken);
            Func<string, string> encrypt = PlatformService.GetEncryptDataForPlatform;
            (AccountItem.ServerUserId, AccountItem.DomainId, AccountItem.DNARegistrationId, AccountItem.AccessToken, AccountItem.RefreshToken) =
                (encrypt(plain.ServerUserId), encrypt(plain.DomainId), encrypt(plain.DNARegistrationId), encrypt(plain.AccessToken), encrypt(plain.RefreshToken));
            // The plain values are put back right after AddAccount whatever it returns, so the
            // item keeps unencrypted tokens for later server calls.
            var added = await _localDatabaseService.AddAccount(AccountItem,
                _policy == null ? null : JsonConvert.SerializeObject(_policy),
                ActivePolicyValue(activePolicy), existing?.AccountId).ConfigureAwait(true);
            (AccountItem.ServerUserId, AccountItem.DomainId, AccountItem.DNARegistrationId, AccountItem.AccessToken, AccountItem.RefreshToken) = plain;
            if (!added)
            {
                ErrorMessage = TextProvider.GetValue("action_failed");
                return false;
            }
            // The in-memory policy state changes only after a successful store: the stored policy
            // becomes active and the candidate and its list are cleared.
            PlatformService.ActivePolicy = activePolicy;
            PlatformService.CandidateMergePolicy = null;
            PlatformService.PolicyImpromentObjectList = null;
            return true;
        }

        /// <summary>
        /// Removes the account here and on the server. The account is first queued for deletion, so
        /// PlatformService.TryToDeleteAccounts retries a server call that fails now.
        /// </summary>
        public async Task DeleteAccountAsync()
        {
            try
            {
                IsBusy = true;
                var policyItems = await _localDatabaseService.GetPolicyItems().ConfigureAwait(true);
                // The active policy is recomputed from all stored policies without this account's;
                // if none can be read, the current one is kept.
                var activePolicy = policyItems == null ? PlatformService.ActivePolicy : PolicyHelper.GetMergePolicyWithSkipingForAccountId(policyItems, AccountItem.AccountId);
                // The row holds the registration id and token device-encrypted; this page's item may be
                // the sign-in page's copy, whose ids it decrypted.
                var stored = await _localDatabaseService.GetAccountById(AccountItem.AccountId).ConfigureAwait(true) ?? AccountItem;

                // Queued before anything is deleted, carrying the registration id as stored, still
                // encrypted.
                await _localDatabaseService.AddToDeleteAccount(new DbToDeleteAccountItem
                {
                    AccountId = AccountItem.AccountId,
                    AccountName = AccountItem.AccountName,
                    SmartServerUrls = AccountItem.BaseUrl,
                    DNARegistrationId = stored.DNARegistrationId,
                    CreatedTime = DateTimeOffset.Now.Ticks
                }).ConfigureAwait(true);

                // If the local delete fails, the method stops with an error; the queue entry
                // already exists and the server is not called.
                if (!await _localDatabaseService.DeleteAccount(AccountItem, ActivePolicyValue(activePolicy)).ConfigureAwait(true))
                {
                    ErrorMessage = TextProvider.GetValue("action_failed");
                    return;
                }
                PlatformService.ActivePolicy = activePolicy;
                var defaultAccount = await _localDatabaseService.GetKeyValueAsync(AccountHomeViewModel.DefaultAccountKey).ConfigureAwait(true);
                // Compares with the same Guid.ToString text AccountHomeViewModel stores, so only
                // this account's default entry is removed.
                if (defaultAccount?.Value == AccountItem.AccountId.ToString())
                {
                    await _localDatabaseService.RemoveKeyValuePair(AccountHomeViewModel.DefaultAccountKey).ConfigureAwait(true);
                }

                // The server call needs the plain registration id in both query and body, and the
                // plain access token, so both are decrypted from the stored row.
                var registrationId = PlatformService.GetDecryptDataForPlatform(stored.DNARegistrationId);
                var response = await _restService.Delete<DeleteApiResponse>(AccountItem.BaseUrl, $"{CommonAppSettings.DeleteAPI}={registrationId}",
                    new DeleteDNARequest { Id = registrationId }, PlatformService.GetDecryptDataForPlatform(stored.AccessToken), CancellationToken.None).ConfigureAwait(true);
                // Only a 200 with Error 0 removes the queue entry; any other response is logged
                // and the entry stays queued.
                if (response.Code == 200 && response.Data?.Error == 0)
                {
                    await _localDatabaseService.DeleteToDeleteAccount(AccountItem.AccountId).ConfigureAwait(true);
                }
                else
                {
                    LoggerService.Error(Tag, $"server delete failed: {response.Code} {response.Data?.Message ?? response.ErrorMessage}");
                }

                // The page refreshes and returns to the master page whether or not the server
                // delete succeeded.
                await PlatformService.UpdateAccountsDetails().ConfigureAwait(true);
                PlatformService.NavigateToOnUI(typeof(MasterViewModel), null, false);
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
