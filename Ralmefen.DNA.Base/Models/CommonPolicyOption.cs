/*
 * Maps policy option settings from JSON, one property per key. They cover PINs, tokens, activation
 * and delivery channels. Keys absent from the JSON leave C# defaults: false for flags, 0 for
 * numbers, null for strings. Most numeric fields are long, so large values fit, while Length is an
 * int.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class CommonPolicyOption
    {
        [JsonProperty("contactInfo")] public string ContactInfo { get; set; }

        /// <summary>
        /// A char, so the JSON value is expected to be a one-character string; a missing key leaves
        /// '\0'.
        /// </summary>
        [JsonProperty("pinUsage")] public char PinUsage { get; set; }

        [JsonProperty("pinLifetime")] public long PinLifetime { get; set; }

        /// <summary>
        /// Defaults to false when the key is absent.
        /// </summary>
        [JsonProperty("mustChangePin")] public bool MustChangePin { get; set; }

        [JsonProperty("pinHistory")] public long PinHistory { get; set; }

        [JsonProperty("pinSequence")] public long PinSequence { get; set; }

        [JsonProperty("similarity")] public long Similarity { get; set; }

        [JsonProperty("displayKeypad")] public bool DisplayKeypad { get; set; }

        [JsonProperty("pinCharacters")] public string PinCharacters { get; set; }

        /// <summary>
        /// The property name and the key "mustChangeDefaultPath" must stay in step if either is
        /// renamed.
        /// </summary>
        [JsonProperty("mustChangeDefaultPath")]
        public bool MustChangeDefaultPath { get; set; }

        [JsonProperty("defaultPin")] public string DefaultPin { get; set; }

        [JsonProperty("tokenLifeTime")] public long TokenLifeTime { get; set; }

        /// <summary>
        /// An int, unlike PinLength, which is a long; a value above int range fails
        /// deserialization.
        /// </summary>
        [JsonProperty("length")] public int Length { get; set; }

        [JsonProperty("randomPath")] public bool RandomPath { get; set; }

        [JsonProperty("history")] public long History { get; set; }

        [JsonProperty("tokenProvision")] public string TokenProvision { get; set; }

        [JsonProperty("defaultPath")] public string DefaultPath { get; set; }

        [JsonProperty("pinLength")] public long PinLength { get; set; }

        /// <summary>
        /// A string rather than a flag, so any value the server sends is kept as text.
        /// </summary>
        [JsonProperty("activate")] public string Activate { get; set; }

        [JsonProperty("tokenLimit")] public long TokenLimit { get; set; }

        [JsonProperty("pinRepeat")] public long PinRepeat { get; set; }

        [JsonProperty("requestActivationCode")]
        public bool RequestActivationCode { get; set; }

        [JsonProperty("pinNotEqualToUserId")] public bool PinNotEqualToUserId { get; set; }

        [JsonProperty("wrap")] public bool Wrap { get; set; }

        [JsonProperty("randomPin")] public bool RandomPin { get; set; }

        [JsonProperty("lifetime")] public long Lifetime { get; set; }

        [JsonProperty("characters")] public string Characters { get; set; }

        [JsonProperty("requireStaticPassword")]
        public bool RequireStaticPassword { get; set; }

        /// <summary>
        /// Each channel has its own flag, telephone, SMS, SMTP and Twitter, and all default to
        /// false.
        /// </summary>
        [JsonProperty("useChannelTelephone")] public bool UseChannelTelephone { get; set; }

        [JsonProperty("useChannelSMS")] public bool UseChannelSms { get; set; }

        [JsonProperty("overwrite")] public bool Overwrite { get; set; }

        [JsonProperty("useChannelSMTP")] public bool UseChannelSmtp { get; set; }

        /// <summary>
        /// Long key name kept as in the JSON; renaming the property does not change the key.
        /// </summary>
        [JsonProperty("usePersonalCommunicationChannelsIfAvailable")]
        public bool UsePersonalCommunicationChannelsIfAvailable { get; set; }

        [JsonProperty("useChannelTwitter")] public bool UseChannelTwitter { get; set; }

        /// <summary>
        /// The key "maxuses" is all lower case; JsonProperty keeps the exact spelling for
        /// serialization.
        /// </summary>
        [JsonProperty("maxuses")] public long Maxuses { get; set; }

        [JsonProperty("requestGap")] public long RequestGap { get; set; }

        [JsonProperty("autosend")] public bool Autosend { get; set; }

        [JsonProperty("showFreeText")] public bool ShowFreeText { get; set; }

        [JsonProperty("autoMode")] public bool AutoMode { get; set; }
    }
}
