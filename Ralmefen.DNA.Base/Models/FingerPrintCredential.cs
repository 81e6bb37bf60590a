/*
 * Fingerprint sign-in credential that sends the sample data and the PIN.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class FingerprintCredential : IO.Swagger.Model.Credential
    {
        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("pin")]
        public string Pin { get; set; }
    }
}
