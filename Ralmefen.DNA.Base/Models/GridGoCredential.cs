using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// For OTPAuth and GridGo, credential object through https://<dna-server>:8081/authentication-server/api/1.2/login endpoint
    /// </summary>
    public class GridGoCredential : IO.Swagger.Model.Credential
    {
        /// <summary>
        /// Same JSON shape as OTPAuthCredential, with an added "secret" field.
        /// </summary>
        [JsonProperty("cc")]
        public string Cc { get; set; }

        [JsonProperty("secret")]
        public string Secret { get; set; }

        [JsonProperty("tokenId")]
        public string TokenId { get; set; }

        [JsonProperty("pin")]
        public string Pin { get; set; }
    }
}
