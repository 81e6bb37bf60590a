/*
 * State object carried through token registration. It has no JSON attributes, so none of its
 * properties are mapped to server field names here. It groups the chosen auth method, the SSO
 * session, the token identifiers, activation-code options, challenge data, account details and PIN
 * rules. Properties that are never set keep their type defaults.
 */
using System;
using IO.Swagger.Model;

namespace Ralmefen.DNA.Base.Models
{
    public class TokenRegisterRequest
    {
        public AuthMethodEnum AuthMethod { get; set; }
        public string SsoUrl { get; set; }
        public string SessionId { get; set; }
        public bool IsRegister { get; set; }
        public int ErrorCode { get; set; }
        public string TokenAssignmentId { get; set; }
        public string TokenSerial { get; set; }
        public bool RequirePin { get; set; }
        public bool RequestActivationCode { get; set; }
        public string ActivationCodeContactInfo { get; set; }
        public Guid AccountId { get; set; }
        public AccountPreference AccountPreference { get; set; }
        public string ChallengeCode { get; set; }
        public int ChallengeTimeout { get; set; }
        public string AppId { get; set; }
        public string Username { get; set; }
        public string Version { get; set; }
        public int MinPinLength { get; set; }
        public int PinSequence { get; set; }
        public int Similarity { get; set; }
        public string PinCharacters { get; set; }
        public int PinHistory { get; set; }
    }
}
