/*
 * Credential that reports the outcome of on-device authentication as one result string.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class LocalAuthenticationCredential : IO.Swagger.Model.Credential
    {
        [JsonProperty("result")]
        public string Result { get; set; }

    }
}
