/*
 * Parses an OTP request URL into named fields once, in the constructor, by reading each query
 * parameter through UriUtil.GetQueryParam. Check then enforces which of those fields are required.
 * Construction only rejects a null or empty URL, so Check must run before the fields are relied
 * on. Browser and BrowserCallbackUrl are read but Check does not test them.
 */
using System;
using Ralmefen.DNA.Base.Util;

namespace Ralmefen.DNA.Base.Models
{
    public class OTPParameter
    {
        public string Url { get; private set; }

        public string LoginName { get; private set; }

        public string ApplicationName { get; private set; }

        public string AuthMethod { get; private set; }

        public string FirebasePath { get; private set; }

        public string DnaContextObjId { get; private set; }

        public string SsoApiServerUri { get; private set; }

        public string SsoCredentialSubmitUri { get; private set; }

        public string Browser { get; private set; }

        public string BrowserCallbackUrl { get; private set; }

        public OTPParameter(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                // Thrown for empty input as well as null.
                throw new ArgumentException("URL Cannot be NULL!");
            }

            Url = url;
            LoginName = UriUtil.GetQueryParam(url, "loginName");
            ApplicationName = UriUtil.GetQueryParam(url, "applicationName");
            AuthMethod = UriUtil.GetQueryParam(url, "authMethod");
            FirebasePath = UriUtil.GetQueryParam(url, "firebasePath");
            DnaContextObjId = UriUtil.GetQueryParam(url, "dnaContextObjId");
            SsoApiServerUri = UriUtil.GetQueryParam(url, "ssoApiServerUri");
            SsoCredentialSubmitUri = UriUtil.GetQueryParam(url, "ssoCredentialSubmitUri");
            Browser = UriUtil.GetQueryParam(url, "browser");
            // This key is snake_case, unlike the camelCase keys above.
            BrowserCallbackUrl = UriUtil.GetQueryParam(url, "browser_callback_url");
        }

        /// <summary>
        /// Throws an ArgumentException naming the first failing parameter in this order, so only
        /// one problem is reported per call.
        /// </summary>
        public void Check()
        {
            if (string.IsNullOrEmpty(LoginName))
            {
                throw new ArgumentException("loginName Incorrect");
            }

            if (string.IsNullOrEmpty(ApplicationName))
            {
                throw new ArgumentException("applicationName Incorrect");
            }

            if (string.IsNullOrEmpty(AuthMethod))
            {
                throw new ArgumentException("authMethod Incorrect");
            }

            if (string.IsNullOrEmpty(DnaContextObjId))
            {
                throw new ArgumentException("dnaContextObjId Incorrect");
            }

            // Besides being present, firebasePath must contain ".json" somewhere; for example
            // "a/b.json" passes and "a/b" fails.
            if (string.IsNullOrEmpty(FirebasePath) || !FirebasePath.Contains(".json"))
            {
                throw new ArgumentException("firebasePath Incorrect");
            }

            if (string.IsNullOrEmpty(SsoApiServerUri))
            {
                throw new ArgumentException("ssoApiServerUri Incorrect");
            }

            if (string.IsNullOrEmpty(SsoCredentialSubmitUri))
            {
                throw new ArgumentException("ssoCredentialSubmitUri Incorrect");
            }
        }
    }
}
