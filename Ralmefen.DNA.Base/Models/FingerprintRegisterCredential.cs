/*
 * Fingerprint registration credential. Besides the data and PIN, it sends an action and a finger
 * value, both as plain strings.
 */
using System;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class FingerprintRegisterCredential : IO.Swagger.Model.Credential
    {
        [JsonProperty("data")]
        public string Data { get; set; }

        [JsonProperty("pin")]
        public string Pin { get; set; }

        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("finger")]
        public string Finger { get; set; }
    }
}
