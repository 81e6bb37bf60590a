/*
 * Json.NET data shapes for FIDO2/WebAuthn work: registration and authentication options, the
 * attestation and assertion responses a device produces, and result wrappers that carry an error
 * code and a message. Fido2Constants supplies the numeric error codes and the three WebAuthn
 * userVerification strings. The Is-UV properties on the option classes compare against those
 * strings, so callers can branch on user verification without parsing it.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Ralmefen.DNA.Common.Fido2
{
    /// <summary>
    /// https://www.w3.org/TR/webauthn/#registering-a-new-credential
    /// </summary>
    public static class Fido2Constants
    {
        /// <summary>
        /// These codes are plain ints, so a result's ErrorCode can be compared directly against
        /// them.
        /// </summary>
        public const int NotAllowed = 1005;
        public const int UnknownError = 1006;
        public const int CtapError = 1007;
        public const int PathCannotBeEmpty = 1008;
        public const int Fido2Error = 1009;
        public const int AllDevicesFailedToAssert = 1010;
        public const int ResetRequired = 1011;
        public const int AssertFailedAndInvalidPIN = 1012;
        public const int MultipleDevices = 1101;
        public const int NoDevices = 1102;
        public const int AssertionFailed = 1103;
        public const int NotFido2 = 1104;
        public const int EmptyPin = 1104;

        public const int InvalidPin = 401;
        public const int PINBlocked = 40101;
        public const int PINRequired = 40102;

        /// <summary>
        /// These match the WebAuthn userVerification values exactly. The comparisons below are
        /// ordinal and case-sensitive, so "Required" would not match.
        /// </summary>
        public const string UVRequired = "required";
        public const string UVDiscouraged = "discouraged";
        public const string UVPreferred = "preferred";
    }

        public class AllowCredential
        {
            [JsonProperty("type")]
            public string Type { get; set; }

            [JsonProperty("id")]
            public string Id { get; set; }
        }
        /// <summary>
        /// Options for asserting an existing credential: the challenge to sign, the relying party
        /// ID, the credentials that may be used and the user verification level.
        /// </summary>
        public class PublicKeyCredentialRequestOptions
        {
            [JsonProperty("challenge")]
            public string Challenge { get; set; }

            [JsonProperty("rpId")]
            public string RpId { get; set; }

            [JsonProperty("allowCredentials")]
            public List<AllowCredential> AllowCredentials { get; set; }

            [JsonProperty("extensions")]
            public Extensions Extensions { get; set; }

            [JsonProperty("userVerification")]
            public string UserVerification { get; set; }

            /// <summary>
            /// A null or empty UserVerification makes all four properties false. Json.NET also
            /// writes these get-only properties under their C# names when serializing, and skips
            /// them when reading.
            /// </summary>
            public bool IsUVRequiredOrPreferred { get => !string.IsNullOrEmpty(UserVerification) && (UserVerification.Equals(Fido2Constants.UVRequired) || UserVerification.Equals(Fido2Constants.UVPreferred)); }
            public bool IsUVRequired { get => UserVerification?.Equals(Fido2Constants.UVRequired) ?? false; }
            public bool IsUVDiscuraged { get => UserVerification?.Equals(Fido2Constants.UVDiscouraged) ?? false; }
            public bool IsUVPreferred { get => UserVerification?.Equals(Fido2Constants.UVPreferred) ?? false; }

        }

        /// <summary>
        /// One binary value offered in several encodings. Json.NET writes and reads Bytes as a
        /// base64 string.
        /// </summary>
        public class Credential
        {
            [JsonProperty("base64")]
            public string Base64 { get; set; }

            [JsonProperty("base64Url")]
            public string Base64Url { get; set; }

            [JsonProperty("bytes")]
            public byte[] Bytes { get; set; }

            [JsonProperty("class")]
            public string ClassType { get; set; }

            [JsonProperty("empty")]
            public bool Empty { get; set; }

            [JsonProperty("hex")]
            public string Hex { get; set; }
        }

        /// <summary>
        /// Input for an assertion request: the origin, the request options, the user name and an ID
        /// for this authentication request.
        /// </summary>
        public class AuthenticationData
        {
            [JsonProperty("origin")]
            public string Origin { get; set; }

            [JsonProperty("publicKeyCredentialRequestOptions")]
            public PublicKeyCredentialRequestOptions PublicKeyCredentialRequestOptions { get; set; }

            [JsonProperty("username")]
            public string Username { get; set; }

            [JsonProperty("authRequestId")]
            public string AuthRequestId { get; set; }


        }

        /// <summary>
        /// Shared by the assertion and registration options. CredProps reads false when it is
        /// absent from the JSON.
        /// </summary>
        public class Extensions
        {
            [JsonProperty("appid")]
            public string Appid { get; set; }

            [JsonProperty("appidExclude")]
            public string AppidExclude { get; set; }

            [JsonProperty("credProps")]
            public bool CredProps { get; set; }
        }

        public class PubKeyCredParam
        {
            /// <summary>
            /// A COSE algorithm identifier as WebAuthn defines it, so negative values are normal.
            /// </summary>
            [JsonProperty("alg")]
            public int Alg { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }
        }

        /// <summary>
        /// Creation options for a new credential: the relying party, the user, the challenge, the
        /// acceptable key algorithms, the credentials to exclude, the attestation preference and
        /// the authenticator selection.
        /// </summary>
        public class RegistrationData
        {
            [JsonProperty("origin")]
            public string Origin { get; set; }

            [JsonProperty("rp")]
            public Rp Rp { get; set; }

            [JsonProperty("user")]
            public User User { get; set; }

            [JsonProperty("challenge")]
            public string Challenge { get; set; }

            [JsonProperty("pubKeyCredParams")]
            public List<PubKeyCredParam> PubKeyCredParams { get; set; }

            /// <summary>
            /// Typed as object, so Json.NET fills the list with JObject entries rather than a fixed
            /// class.
            /// </summary>
            [JsonProperty("excludeCredentials")]
            public List<object> ExcludeCredentials { get; set; }

            [JsonProperty("attestation")]
            public string Attestation { get; set; }

            [JsonProperty("authenticatorSelection")]
            public AuthenticatorSelection AuthenticatorSelection { get; set; }

            [JsonProperty("extensions")]
            public Extensions Extensions { get; set; }

            /// <summary>
            /// Same checks as on PublicKeyCredentialRequestOptions, but read through
            /// AuthenticatorSelection. A missing selection gives false rather than throwing.
            /// </summary>
            public bool IsUVRequiredOrPreferred { get => !string.IsNullOrEmpty(AuthenticatorSelection?.UserVerification) && (AuthenticatorSelection.UserVerification.Equals(Fido2Constants.UVRequired) || AuthenticatorSelection.UserVerification.Equals(Fido2Constants.UVPreferred)); }
            public bool IsUVRequired { get => AuthenticatorSelection?.UserVerification?.Equals(Fido2Constants.UVRequired) ?? false; }
            public bool IsUVDiscuraged { get => AuthenticatorSelection?.UserVerification?.Equals(Fido2Constants.UVDiscouraged) ?? false; }
            public bool IsUVPreferred { get => AuthenticatorSelection?.UserVerification?.Equals(Fido2Constants.UVPreferred) ?? false; }

        }

        public class AuthenticatorSelection
        {
            [JsonProperty("userVerification")]
            public string UserVerification { get; set; }
        }

        public class Rp
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("id")]
            public string Id { get; set; }
        }

        public class User
        {
            [JsonProperty("name")]
            public string Name { get; set; }

            [JsonProperty("displayName")]
            public string DisplayName { get; set; }

            [JsonProperty("id")]
            public string Id { get; set; }
        }


        /// <summary>
        /// Mirrors the challenge, origin and type members of WebAuthn collected client data.
        /// </summary>
        public class ClientData
        {
            [JsonProperty("challenge")]
            public string Challenge { get; set; }

            [JsonProperty("origin")]
            public string Origin { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }
        }

        /// <summary>
        /// The result wrappers below pair an ErrorCode, compared against Fido2Constants, with an
        /// ErrorMessage and a payload.
        /// </summary>
        public class DeviceListServiceResult
        {
            [JsonProperty("errorCode")]
            public int ErrorCode { get; set; }

            /// <summary>
            /// This property has no JsonProperty, so Json.NET writes it as "DeviceList"; on
            /// reading, names match case-insensitively.
            /// </summary>
            public List<FidoDevice> DeviceList { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Outcome of a registration: the attestation response, the new credential ID and the path
        /// of the device that was used.
        /// </summary>
        public class DeviceRegisterServiceResult
        {
            [JsonProperty("errorCode")]
            public int ErrorCode { get; set; }

            [JsonProperty("fido2DeviceRegisterResponse")]
            public DeviceRegisterResponse Fido2DeviceRegisterResponse { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("credentialId")]
            public string CredentialId { get; set; }

            [JsonProperty("selectedDevicePath")]
            public string SelectedDevicePath { get; set; }
        }

        public class DeviceRegisterResponse
        {
            [JsonProperty("attestationObject")]
            public string AttestationObject { get; set; }

            [JsonProperty("clientDataJSON")]
            public string ClientDataJSON { get; set; }
        }

        /// <summary>
        /// Outcome of an assertion. Its response property is bound to the JSON name
        /// fido2DeviceRegisterResponse, not to an assertion-named key.
        /// </summary>
        public class DeviceAssertionServiceResult
        {
            [JsonProperty("errorCode")]
            public int ErrorCode { get; set; }

            [JsonProperty("fido2DeviceRegisterResponse")]
            public DeviceAssertionResponse Fido2DeviceAssertionResponse { get; set; }

            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }

            [JsonProperty("credentialId")]
            public string CredentialId { get; set; }
            /// <summary>
            /// These counters have no JsonProperty attribute, so Json.NET uses their C# names.
            /// </summary>
            public int NewKeyCount { get; set; }
            public int TotalDeviceCount { get; set; }
            public int UVInvalidCount { get; set; }
            public int UVBlockCount { get; set; }
            public int PINRequiredCount { get; set; }
        }

        public class DeviceAssertionResponse
        {
            [JsonProperty("authenticatorData")]
            public string AuthenticatorData { get; set; }

            [JsonProperty("clientDataJSON")]
            public string ClientDataJSON { get; set; }

            [JsonProperty("signature")]
            public string Signature { get; set; }
        }


        /// <summary>
        /// A credential in the form a WebAuthn client returns after registration; Response holds
        /// attestationObject and clientDataJSON.
        /// </summary>
        public class PublicKeyCredential
        {
            /// <summary>
            /// Typed as object, so any extension output deserializes to a JToken.
            /// </summary>
            [JsonProperty("clientExtensionResults")]
            public object ClientExtensionResults { get; set; }

            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("response")]
            public DeviceRegisterResponse Response { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }
        }

        /// <summary>
        /// Neither this class nor FidoDevice has JsonProperty attributes, so their JSON names are
        /// the C# names.
        /// </summary>
        public class SetPinServiceResult
        {
            public int ErrorCode { get; set; }

            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Holds one device's product and manufacturer strings, its path, and four flags for user
        /// verification and PIN.
        /// </summary>
        public class FidoDevice
        {
            public string ProductString { get; set; }
            public string Path { get; set; }
            public string Manufacturer { get; set; }
            public bool SupportUV { get; set; }
            public bool HasUV { get; set; }
            public bool SupportPIN { get; set; }
            public bool HasPIN { get; set; }

        }

}
