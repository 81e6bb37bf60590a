/*
 * Groups an account's preferences into three lists: auth method steps, tokens bound to auth
 * methods and channels, and general id/value pairs. Only general preferences have a helper, which
 * keeps at most one entry per Id when used.
 */
using System;
using System.Collections.Generic;

namespace Ralmefen.DNA.Base.Models
{
    public class AccountPreference
    {
        public List<AuthMethodPreference> AuthMethodPreferences { get; set; }
        public List<TokenPreference> TokenPreferences { get; set; }
        public List<GeneralPreference> GeneralPreferences { get; set; }

        /// <summary>
        /// Replaces every entry with the same Id by the new preference. It does nothing when the
        /// list is null or the preference or its Id is null or empty. The lock on this instance
        /// keeps the remove and the add together, so concurrent calls cannot leave two entries for
        /// one key.
        /// </summary>
        public void AddGeneralPreference(GeneralPreference preference)
        {
            if (this.GeneralPreferences != null && !String.IsNullOrEmpty(preference?.Id))
            {
                lock (this)
                {
                    // Remove the old one of this key
                    this.GeneralPreferences.RemoveAll(i => i.Id == preference.Id);
                    // Add new value
                    this.GeneralPreferences.Add(preference);
                }
            }
        }

    }

    public class AuthMethodPreference
    {
        public int StepNumber { get; set; }
        public string AuthMethodName { get; set; }

    }

    public class TokenPreference
    {
        public string AuthMethodName { get; set; }
        public string TokenId { get; set; }
        public string ChannelId { get; set; }
    }

    public class GeneralPreference
    {
        public string Id { get; set; }
        public string Value { get; set; }
    }
}
