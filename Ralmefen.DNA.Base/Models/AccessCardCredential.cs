/*
 * Access card credential that adds the card uid and PIN to the base Credential.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class AccessCardCredential : IO.Swagger.Model.Credential
    {
        [JsonProperty("uid")]
        public string Uid { get; set; }

        [JsonProperty("pin")]
        public string Pin { get; set; }
    }
}
