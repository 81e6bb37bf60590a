/*
 * Fingerprint training credential with action, finger and data strings. Unlike the register
 * variant, it sends no PIN.
 */
using System;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class TrainFingerprintCredential : IO.Swagger.Model.Credential
    {
        [JsonProperty("action")]
        public string Action { get; set; }

        [JsonProperty("finger")]
        public string Finger { get; set; }

        [JsonProperty("data")]
        public string Data { get; set; }
    }
}
