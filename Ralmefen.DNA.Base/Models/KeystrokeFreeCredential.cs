/*
 * Keystroke-dynamics credential with the typing print, the typed text and the token ID. It sends
 * no static password.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class KeystrokeFreeCredential : IO.Swagger.Model.Credential
    {
        [JsonProperty("typePrint")]
        public string TypePrint { get; set; }

        [JsonProperty("typeText")]
        public string TypeText { get; set; }

        [JsonProperty("tokenId")]
        public string TokenId { get; set; }
    }
}
