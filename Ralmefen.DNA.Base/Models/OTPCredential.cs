/*
 * Holds an OTP and, optionally, its auth method; both are fixed at construction.
 */
namespace Ralmefen.DNA.Base.Models
{
    public class OTPCredential
    {
        public string Credential { get; private set; }

        public string AuthMethod { get; private set; }

        public OTPCredential(string otp)
        {
            Credential = otp;
        }

        public OTPCredential(string authMethod, string otp)
        {
            AuthMethod  = authMethod;
            Credential = otp;
        }

        /// <summary>
        /// The one-argument constructor leaves AuthMethod null, so a credential built that way
        /// always fails this check.
        /// </summary>
        public bool CheckFormat()
        {
            return !string.IsNullOrEmpty(Credential) && !string.IsNullOrEmpty(AuthMethod);
        }
    }
}
