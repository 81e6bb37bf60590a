/*
 * Mirrors the access-card policy shape for FIDO U2F. FidoU2FPolicy forwards its optional
 * descriptive arguments to the generic Policy base and overrides Options with FidoU2FOptions,
 * which Newtonsoft.Json fills from the camelCase keys named in the attributes. Unlike
 * AccessCardOptions, the lifetimes, token limit and pin repeat are long rather than int, and there
 * is an extra registerDataTimeout key.
 */
using IO.Swagger.Model;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class FidoU2FPolicy : Policy<FidoU2FOptions>
    {
        /// <summary>
        /// All parameters are optional and go unchanged to the base constructor; this class keeps
        /// none of them.
        /// </summary>
        public FidoU2FPolicy(string Name = default(string), string DisplayName = default(string), string Description = default(string), bool? Enabled = default(bool?), bool? IsTemplate = default(bool?), bool? IsProduct = default(bool?), bool? IsTopLevel = default(bool?), bool? Inherited = default(bool?)) : base(Name, DisplayName, Description, Enabled, IsTemplate, IsProduct, IsTopLevel, Inherited)
        {
        }

        /// <summary>
        /// Overriding gives the serializer the concrete FidoU2FOptions type for the options object.
        /// </summary>
        [JsonProperty("options")]
        public override FidoU2FOptions Options { get; set; }
    }

    public class FidoU2FOptions
    {
        [JsonProperty("contactInfo")]
        public string ContactInfo { get; set; }

        [JsonProperty("tokenLifeTime")]
        public long TokenLifeTime { get; set; }

        [JsonProperty("enableOfflineLogon")]
        public bool EnableOfflineLogon { get; set; }

        [JsonProperty("enablePin")]
        public bool EnablePin { get; set; }

        [JsonProperty("deviceRegistration")]
        public string DeviceRegistration { get; set; }

        [JsonProperty("pinLifetime")]
        public long PinLifetime { get; set; }

        /// <summary>
        /// This is the one key with no counterpart in AccessCardOptions, and it is stored as long
        /// like TokenLifeTime and PinLifetime.
        /// </summary>
        [JsonProperty("registerDataTimeout")]
        public long RegisterDataTimeout { get; set; }

        [JsonProperty("pinHistory")]
        public int PinHistory { get; set; }

        [JsonProperty("pinSequence")]
        public int PinSequence { get; set; }

        [JsonProperty("similarity")]
        public int Similarity { get; set; }

        [JsonProperty("pinLength")]
        public int PinLength { get; set; }

        [JsonProperty("activate")]
        public string Activate { get; set; }

        [JsonProperty("tokenLimit")]
        public long TokenLimit { get; set; }

        [JsonProperty("pinRepeat")]
        public long PinRepeat { get; set; }

        [JsonProperty("requestActivationCode")]
        public bool RequestActivationCode { get; set; }

        [JsonProperty("pinNotEqualToUserId")]
        public bool PinNotEqualToUserId { get; set; }

        [JsonProperty("pinCharacters")]
        public string PinCharacters { get; set; }
    }
}
