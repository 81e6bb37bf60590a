/*
 * One-time-password credential that sends the Cc value, the token ID and the PIN as "cc",
 * "tokenId" and "pin".
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class OTPAuthCredential : IO.Swagger.Model.Credential
    {
        [JsonProperty("cc")]
        public string Cc { get; set; }

        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        [JsonProperty("pin")]
        public string Pin { get; set; }
    }
}
