/*
 * Keystroke credential that pairs the typing print and typed text with a static password, sent as
 * "staticPass", for the given token ID.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class KeystrokePasswordCredential : IO.Swagger.Model.Credential
    {
        [JsonProperty("typePrint")]
        public string TypePrint { get; set; }

        [JsonProperty("typeText")]
        public string TypeText { get; set; }

        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        [JsonProperty("staticPass")]
        public string StaticPass { get; set; }
    }
}
