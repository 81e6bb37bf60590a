/*
 * Models the JSON returned by the registration query call and checks it before use. The response
 * wraps an error code and a QueryInfoResult. That result groups the SSO server URLs, the user
 * identity, the FCM sender, the DCS endpoint and the remote DNARemotePolicy. ValidateResult walks
 * this tree with null-conditional access, so any missing branch gives false instead of an
 * exception. The SSO URLs and the policy are not checked.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// Response for the /api/1.3/query endpoint
    /// </summary>
    public class RegisterAPIQueryInfoResponse
    {
        /// <summary>
        /// This is a long, so any numeric error code fits. ValidateResult ignores it and looks only
        /// at Result.
        /// </summary>
        [JsonProperty("error")]
        public long Error { get; set; }

        [JsonProperty("result")]
        public QueryInfoResult Result { get; set; }

        /// <summary>
        /// Validate the response object
        /// </summary>
        /// <returns></returns>
        public bool ValidateResult()
        {
            // dcs url, fcm sender id and user details are required
            if (Result?.Dcs?.Url == null)
            {
                // A null Result, Dcs or Url all end up here.
                return false;
            }
            // IsNullOrEmpty rejects both a missing Fcm and an empty sender ID.
            if (string.IsNullOrEmpty(Result.Fcm?.SenderId))
            {
                return false;
            }
            // All four user fields must be non-empty, while Description is optional. Result is
            // already known to be non-null here, so only User needs the null-conditional operator.
            if (string.IsNullOrEmpty(Result.User?.DomainName) || string.IsNullOrEmpty(Result.User?.LoginName) 
                || string.IsNullOrEmpty(Result.User?.DomainId)
                || string.IsNullOrEmpty(Result.User?.Id))
            {
                return false;
            }
            // Reached only when the DCS URL, the FCM sender ID and the four user fields are all
            // present, whatever Error holds.
            return true;
        }
    }

    public class QueryInfoResult
    {
        [JsonProperty("ssoServerUrls")]
        public List<string> SsoServerUrls { get; set; }

        [JsonProperty("user")]
        public QueryInfoUser User { get; set; }

        [JsonProperty("fcm")]
        public Fcm Fcm { get; set; }

        [JsonProperty("dcs")]
        public Dcs Dcs { get; set; }

        /// <summary>
        /// The policy is not validated, so it can be null even when ValidateResult returns true.
        /// </summary>
        [JsonProperty("policy")]
        public DNARemotePolicy Policy { get; set; }
    }

    /// <summary>
    /// DNA Policy from the DNA Server
    /// </summary>
    public class DNARemotePolicy
    {
        /// <summary>
        /// If a JSON key is missing, these ints stay 0 and the bools stay false, the same as values
        /// the server sent explicitly.
        /// </summary>
        [JsonProperty("sessionTime")]
        public int SessionTime { get; set; }

        [JsonProperty("authSessionTime")]
        public int AuthSessionTime { get; set; }

        [JsonProperty("passwordLength")]
        public int PasswordLength { get; set; }

        [JsonProperty("enableAllowSavingPassword")]
        public bool EnableAllowSavingPassword { get; set; }

        [JsonProperty("enableAllowSavingPin")]
        public bool EnableAllowSavingPin { get; set; }

        [JsonProperty("enableLockWithPassword")]
        public bool EnableLockWithPassword { get; set; }

        [JsonProperty("enableLockWithLocalAuthentication")]
        public bool EnableLockWithLocalAuthentication { get; set; }

        [JsonProperty("enableMustIncludeNumbers")]
        public bool EnableMustIncludeNumbers { get; set; }

        [JsonProperty("enableMustIncludeUppercaseLetters")]
        public bool EnableMustIncludeUppercaseLetters { get; set; }

        [JsonProperty("enableMustIncludeLowercaseLetters")]
        public bool EnableMustIncludeLowercaseLetters { get; set; }

        [JsonProperty("enableMustIncludeSpecialLetters")]
        public bool EnableMustIncludeSpecialLetters { get; set; }

        [JsonProperty("passwordRetries")]
        public int PasswordRetries { get; set; }

        [JsonProperty("passwordLockoutTime")]
        public int PasswordLockoutTime { get; set; }

        [JsonProperty("appIdleLock")]
        public int AppIdleLock { get; set; }

        [JsonProperty("passwordMaxSequence")]
        public int PasswordMaxSequence { get; set; }

        /// <summary>
        /// Number of allowed simultaneous receurived characters
        /// </summary>
        [JsonProperty("passwordCharRepeating")]
        public int PasswordCharRepeating { get; set; }
    }

    public class Dcs
    {
        [JsonProperty("url")]
        public Uri Url { get; set; }

        /// <summary>
        /// ValidateResult checks only the URL, so this token can be missing in a result that
        /// passes.
        /// </summary>
        [JsonProperty("accessToken")]
        public string AccessToken { get; set; }
    }

    public class Fcm
    {
        [JsonProperty("senderId")]
        public string SenderId { get; set; }
    }

    /// <summary>
    /// Description is the only field here that ValidateResult does not require.
    /// </summary>
    public class QueryInfoUser
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("loginName")]
        public string LoginName { get; set; }

        [JsonProperty("domainName")]
        public string DomainName { get; set; }

        [JsonProperty("domainId")]
        public string DomainId { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }
    }
}
