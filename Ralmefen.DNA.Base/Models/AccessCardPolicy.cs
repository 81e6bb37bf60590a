/*
 * Describes an access-card policy as a JSON-mapped shape. AccessCardPolicy passes its eight
 * optional descriptive arguments straight to the generic Policy base and narrows Options to
 * AccessCardOptions. Newtonsoft.Json reads and writes AccessCardOptions under the camelCase names
 * in each JsonProperty attribute. No logic runs here, and a value absent from the JSON stays at
 * its CLR default of null, 0 or false.
 */
using IO.Swagger.Model;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class AccessCardPolicy : Policy<AccessCardOptions>
    {
        /// <summary>
        /// Every parameter has a default, so a call with no arguments also works. None of them is
        /// stored here; all are forwarded to the base constructor in the same order.
        /// </summary>
        public AccessCardPolicy(string Name = default(string), string DisplayName = default(string), string Description = default(string), bool? Enabled = default(bool?), bool? IsTemplate = default(bool?), bool? IsProduct = default(bool?), bool? IsTopLevel = default(bool?), bool? Inherited = default(bool?)) : base(Name, DisplayName, Description, Enabled, IsTemplate, IsProduct, IsTopLevel, Inherited)
        {
        }

        /// <summary>
        /// Overrides the base Options so the serializer sees the concrete AccessCardOptions type
        /// when it reads the options object.
        /// </summary>
        [JsonProperty("options")]
        public override AccessCardOptions Options { get; set; }
    }

    public class AccessCardOptions
    {
        [JsonProperty("contactInfo")]
        public string ContactInfo { get; set; }

        [JsonProperty("tokenLifeTime")]
        public int TokenLifeTime { get; set; }

        [JsonProperty("enableOfflineLogon")]
        public bool EnableOfflineLogon { get; set; }

        [JsonProperty("enablePin")]
        public bool EnablePin { get; set; }

        [JsonProperty("deviceRegistration")]
        public string DeviceRegistration { get; set; }

        [JsonProperty("pinLifetime")]
        public int PinLifetime { get; set; }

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
        public int TokenLimit { get; set; }

        [JsonProperty("pinRepeat")]
        public int PinRepeat { get; set; }

        [JsonProperty("requestActivationCode")]
        public bool RequestActivationCode { get; set; }

        [JsonProperty("pinNotEqualToUserId")]
        public bool PinNotEqualToUserId { get; set; }

        [JsonProperty("pinCharacters")]
        public string PinCharacters { get; set; }
    }
}
