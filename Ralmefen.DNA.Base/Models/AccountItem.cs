/*
 * Holds one account's identity, server addresses, tokens, device details and UI state as plain
 * settable properties. The read-only properties derive display flags and strings from AccountName,
 * DomainName, ImageUrl, SettingsName and NotificationCount each time they are read, so they always
 * match the current stored values. IsSameBaseUrl compares only the host of a given URL with the
 * stored BaseUrl.
 */
using System;
using System.Windows.Input;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class AccountItem
    {
        public Guid AccountId { set; get; }
        public string AccountName { set; get; }
        public string DNARegistrationId { set; get; }
        public string DNAObjectId { set; get; }
        public string ServerUserId { set; get; }
        public string SenderId { set; get; }
        public string DcsUrl { set; get; }
        public string BaseUrl { set; get; }
        public string LoginId { set; get; }
        public string Email { set; get; }
        public string Description { set; get; }
        public string ServerUrls { set; get; }
        public string BackgroundColor { set; get; }
        public string ImageUrl { set; get; }
        public string DomainId { set; get; }
        public bool IsSupportOTP { set; get; }
        public long LastUpdatedTime { set; get; }
        public long CreatedTime { set; get; }
        public long TokenUpdatedTime { set; get; }
        public bool UpdatedWithServer { set; get; }
        public string PushToken { set; get; }
        public string DomainName { set; get; }
        public string AccessToken { set; get; }
        public string RefreshToken { set; get; }
        public bool PolicyMergeRequired { set; get; }
        public string DNAVersion { set; get; }
        public string Platform { set; get; }
        public string PlatformVersion { set; get; }
        public string DeviceName { set; get; }
        public string SessionId { set; get; }
        public bool IsSelected { set; get; }
        public int SessionTimeoutMins { set; get; }
        public bool IsDefaultAccount { set; get; }
        public string ItemKey { set; get; }
        public string SettingsName { set; get; }
        public bool IsSocketWarning { set; get; }
        /// <summary>
        /// True only for a positive count, so zero or a negative count hides the badge.
        /// </summary>
        public bool NotificationVisible => NotificationCount > 0;
        public int NotificationCount { set; get; }
        /// <summary>
        /// AccountName "Ann" with DomainName "corp" gives "Ann(corp)"; a null DomainName still
        /// keeps the brackets, giving "Ann()".
        /// </summary>
        public string ListDisplayName => AccountName + "(" + DomainName + ")";
        /// <summary>
        /// Uppercases the first character of AccountName, so "ann" gives "A"; an empty or null name
        /// gives "".
        /// </summary>
        public string FirstLetter => !string.IsNullOrEmpty(AccountName) ? AccountName[0].ToString().ToUpper() : "";
        public bool ShowItem => !string.IsNullOrEmpty(AccountName);
        /// <summary>
        /// ShowLabel and ShowImage never both hold; both are false when AccountName is empty.
        /// </summary>
        public bool ShowLabel => ShowItem && string.IsNullOrEmpty(ImageUrl);
        public bool ShowImage => ShowItem && !string.IsNullOrEmpty(ImageUrl);
        public bool IsSettings => !string.IsNullOrEmpty(SettingsName);
        /// <summary>
        /// True when neither a settings name nor an account name is set.
        /// </summary>
        public bool IsDummy => string.IsNullOrEmpty(SettingsName) && string.IsNullOrEmpty(AccountName);
        /// <summary>
        /// Falls back to Description when DomainName is null or empty.
        /// </summary>
        public string SmartDescription => !string.IsNullOrEmpty(DomainName) ? DomainName : Description;
        public string SmartServerUrls { get; set; }
        /// <summary>
        /// DomainName "corp" and LoginId "ann" give corp\ann; without a domain the bare LoginId is
        /// returned.
        /// </summary>
        public string CombinedLoginId => !string.IsNullOrEmpty(DomainName) ? DomainName + @"\" + LoginId : LoginId;
        public ICommand TryConnectingToSocketCommand { get; set; }

        public DNAPolicy DNARemotePolicy { get; set; }

        public bool IsSameBaseUrl(string url)
        {
            if (BaseUrl == null || url == null) return false;
            var url1 = new Uri(url);
            var url2 = new Uri(BaseUrl);
            return url1.Host == url2.Host;
        }
    }
}
