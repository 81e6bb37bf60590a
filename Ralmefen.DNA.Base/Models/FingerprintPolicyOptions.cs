/*
 * Maps fingerprint policy options from JSON. They cover token limits and lifetimes, matching
 * threshold and similarity, finger counts, and optional PIN rules. Unlike CommonPolicyOption,
 * numeric fields here are int, so a value beyond int range fails deserialization. Absent keys
 * leave 0, false or null.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class FingerprintPolicyOptions
    {
        /// <summary>
        /// An int here, while the common policy uses long for the same key.
        /// </summary>
        [JsonProperty("tokenLimit")] public int TokenLimit { get; set; }

        [JsonProperty("tokenLifeTime")] public int TokenLifeTime { get; set; }

        [JsonProperty("expirationNotice")] public int ExpirationNotice { get; set; }

        /// <summary>
        /// A string, not a bool, so the server's value is kept as text.
        /// </summary>
        [JsonProperty("sendExpirationNotice")] public string SendExpirationNotice { get; set; }

        /// <summary>
        /// A double, so fractional thresholds such as 0.75 are kept exactly as parsed.
        /// </summary>
        [JsonProperty("threshold")] public double Threshold { get; set; }

        [JsonProperty("throttle")] public int Throttle { get; set; }

        [JsonProperty("tokenProvision")] public string TokenProvision { get; set; }

        [JsonProperty("activate")] public string Activate { get; set; }

        [JsonProperty("requestActivationCode")]
        public bool RequestActivationCode { get; set; }

        [JsonProperty("contactInfo")] public string ContactInfo { get; set; }

        [JsonProperty("authorisation")] public string Authorisation { get; set; }

        /// <summary>
        /// Defaults to 0 when the key is absent.
        /// </summary>
        [JsonProperty("minFingersAllowed")] public int MinFingersAllowed { get; set; }

        [JsonProperty("training")] public int Training { get; set; }

        [JsonProperty("similarity")] public int Similarity { get; set; }

        /// <summary>
        /// Turns on the PIN settings that follow, pinLength through pinHistory.
        /// </summary>
        [JsonProperty("enablePin")] public bool EnablePin { get; set; }

        [JsonProperty("pinLength")] public int PinLength { get; set; }

        [JsonProperty("pinLifetime")] public int PinLifetime { get; set; }

        [JsonProperty("pinExpirationNotice")] public int PinExpirationNotice { get; set; }

        /// <summary>
        /// Like sendExpirationNotice, kept as a string.
        /// </summary>
        [JsonProperty("sendPinNotice")] public string SendPinNotice { get; set; }

        [JsonProperty("pinCharacters")] public string PinCharacters { get; set; }

        [JsonProperty("pinRepeat")] public int PinRepeat { get; set; }

        [JsonProperty("pinSequence")] public int PinSequence { get; set; }

        [JsonProperty("pinNotEqualToUserId")] public bool PinNotEqualToUserId { get; set; }

        [JsonProperty("pinSimilarity")] public int PinSimilarity { get; set; }

        /// <summary>
        /// Null when the server sends no default PIN.
        /// </summary>
        [JsonProperty("defaultPin")] public string DefaultPin { get; set; }

        [JsonProperty("randomPin")] public bool RandomPin { get; set; }

        [JsonProperty("mustChangePin")] public bool MustChangePin { get; set; }

        [JsonProperty("pinHistory")] public int PinHistory { get; set; }
    }
}
