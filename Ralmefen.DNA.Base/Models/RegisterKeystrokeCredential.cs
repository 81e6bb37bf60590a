/*
 * Registration payload for keystroke tokens. It sends the same typing print, typed text, token ID
 * and static password as the keystroke password credential, plus the login name.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// See page 34 in the api document
    /// </summary>
    public class RegisterKeystrokeCredential : IO.Swagger.Model.Credential
    {
        [JsonProperty("typePrint")]
        public string TypePrint { get; set; }

        [JsonProperty("typeText")]
        public string TypeText { get; set; }

        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        [JsonProperty("staticPass")]
        public string StaticPass { get; set; }

        [JsonProperty("loginName")]
        public string LoginName { get; set; }
    }
}
