/*
 * Contract for the app's persistent store, grouped into login notifications, key/value pairs,
 * accounts, policies, preferences and the key vault. Every member returns a Task. Accounts,
 * preferences and the vault are addressed by Guid, and notifications by int id or string key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Database;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.Base.Interfaces
{
    /// <summary>
    /// The app's local store: key/value pairs, accounts, policies, preferences, the key vault and
    /// stored logon notifications.
    /// </summary>
    public interface ILocalDatabaseService
    {
        Task<int> AddLoginNotification(LoginNotificationItem loginNotificationItem);
        Task<int> GetLoginNotificationsCount();
        Task<List<LoginNotificationItem>> GetLoginNotifications();
        Task<LoginNotificationItem> GetLoginNotificationByKey(string key);
        Task<List<LoginNotificationItem>> RemoveAllLoginNotifications();
        Task<bool> RemoveLoginNotification(int id);
        /// <summary>
        /// Takes all keys in a single string and returns a list of ints, unlike the single-key form
        /// below, which returns one int.
        /// </summary>
        Task<List<int>> RemoveLoginNotificationByKeys(string keyString);
        Task<int> RemoveLoginNotificationByKey(string key);

        /// <summary>
        /// A call that gives only key and value passes expiryTime 0 and isExpire false.
        /// </summary>
        Task<bool> AddKeyValuePair(string key, string value, long expiryTime = 0, bool isExpire = false);
        Task<bool> RemoveKeyValuePair(string key);
        Task<KeyValue> GetKeyValueAsync(string key);

        /// <summary>
        /// The policy string, active policy and existing account id are all optional, so a call
        /// with only the AccountItem is valid.
        /// </summary>
        Task<bool> AddAccount(AccountItem accountItem, string accountPolicyString = null, KeyValue activePolicy = null, Guid? existingAccountId = null);
        Task<bool> EditAccount(AccountItem accountItem);
        Task<bool> SimpleSaveAccount(AccountItem accountItem);
        Task<bool> EditAccountForMergePolicy(AccountItem accountItem, KeyValue activePolicy);
        /// <summary>
        /// Applies one refresh token, access token and DCS URL to all the accounts listed by Guid;
        /// UpdateDCSUrl does the same for the URL alone.
        /// </summary>
        Task<bool> UpdateAccountTokens(List<Guid> list, string refreshToken, string accessToken, string dcsUrl);
        Task<bool> UpdateDCSUrl(List<Guid> list, string newUrl);
        Task<AccountItem> GetAccountById(Guid id);
        Task<List<AccountItem>> GetAccountsByEmailOrLoginId(string id);
        Task<List<AccountItem>> GetAccounts();
        Task InitializeDeveloperData(List<AccountItem> accountItems);
        Task<bool> DeleteAccount(AccountItem accountItem, KeyValue activePolicy = null);
        Task<List<AccountItem>> GetAccountsWithSameUrl(string dcsUrl, string baseUrl);
        /// <summary>
        /// Accounts queued for deletion live in their own list, with add, remove-by-id and list
        /// calls.
        /// </summary>
        Task<bool> AddToDeleteAccount(DbToDeleteAccountItem accountItem);
        Task<bool> DeleteToDeleteAccount(Guid accountId);
        Task<List<DbToDeleteAccountItem>> GetToDeleteAccounts();

        Task<bool> UpdatePreferenceItem(PreferenceItem preferenceItem);
        Task<PreferenceItem> GetPreferenceItem(Guid accountId);

        Task<List<DbPolicyItem>> GetPolicyItems();
        Task<DbPolicyItem> GetPolicyItem(Guid id);
        Task<bool> AddOrEditPolicyItem(DbPolicyItem model);
        Task<bool> UpdatePolicyForMergeRequired(DbPolicyItem model);
        Task DeletePolicyItem(string id);
        Task<bool> UpdateLocalAndActivePolicies(string activeString, string localString);

        Task DeleteDeveloperData();
        Task<bool> AddItemToVault(KeyModel keyModel);
        /// <summary>
        /// Vault entries can be added one KeyModel at a time or as a list under an account id, and
        /// removed by entry id or by account.
        /// </summary>
        Task<bool> AddAccountToVault(Guid accountId, List<KeyModel> keyModelItems);
        Task<bool> DeleteFromVault(Guid id);
        Task<bool> DeleteAccountFromVault(Guid accountId);
        Task<List<KeyModel>> GetAccountFromVault(Guid accountId);
        Task DeleteEncryptedData();
        Task<bool> DeleteDatabase();
    }
}
