/*
 * Parses and validates authentication parameters from a URL's query string, and holds a simpler
 * application record. Building AuthcParameter from a string always runs validation, while the
 * parameterless constructor lets callers set any field, including SsoUrl, Sid, UserId and
 * PassBack, without checks.
 */
using Ralmefen.DNA.Base.Util;
using System;


namespace Ralmefen.DNA.Base.Models
{
    public class AuthcParameter
    {
        public string Url { get; set; }
        public string LoginName { get; set; }
        public string ApplicationName { get; set; }
        public string DomainId { get; set; }
        public string SsoUrl { get; set; }
        public string Sid { get; set; }
        public string UserId { get; set; }
        public string DnaRegistrationId { get; set; }
        public string OriginalSsoUrl { get; set; }
        public string PassBack { get; set; }
        public AuthcParameter() { }
        /// <summary>
        /// Rejects a null or empty string, keeps it as Url and reads LoginName, ApplicationName and
        /// DomainId through UriUtil.GetQueryParam. Check then throws ArgumentException if any of
        /// the three is empty, so a constructed instance always has all three set.
        /// </summary>
        public AuthcParameter(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                throw new ArgumentException("URL Cannot be NULL!");
            }
            Url = s;
            LoginName = UriUtil.GetQueryParam(Url, "LoginName");
            ApplicationName = UriUtil.GetQueryParam(Url, "ApplicationName");
            DomainId = UriUtil.GetQueryParam(Url, "DomainId");
            Check();
        }

        /// <summary>
        /// Fields are checked in order, so a URL missing both LoginName and DomainId reports only
        /// "loginName Incorrect".
        /// </summary>
        private void Check()
        {
            if (String.IsNullOrEmpty(LoginName))
            {
                throw new ArgumentException("loginName Incorrect");
            }
            if ((String.IsNullOrEmpty(ApplicationName)))
            {
                throw new ArgumentException("applicationName Incorrect");
            }
            if (String.IsNullOrEmpty(DomainId))
            {
                throw new ArgumentException("domainId Incorrect");
            }
        }
    }
    public class ApplicationParameter
    {
        public string Url { set; get; }
        public string ApplicationName { set; get; }
        public string ImageUrl { set; get; }
    }
}
