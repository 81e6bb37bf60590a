/*
 * JSON shapes for a challenge payload that holds arrays of authenticate and register requests.
 * Each request carries a challenge, an appId and a version.
 */
using Newtonsoft.Json;
using System;

namespace Ralmefen.DNA.Common
{
    public class FidoChallangeData
    {
        [JsonProperty("authenticateRequests")]
        public AuthenticateRequest[] AuthenticateRequests { get; set; }

        [JsonProperty("registerRequests")]
        public RegisterRequest[] RegisterRequests { get; set; }
    }

    public class RegisterRequest
    {
        [JsonProperty("challenge")]
        public string Challenge { get; set; }

        [JsonProperty("appId")]
        public string AppId { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }

    public class AuthenticateRequest
    {
        [JsonProperty("challenge")]
        public string Challenge { get; set; }

        [JsonProperty("appId")]
        public string AppId { get; set; }

        /// <summary>
        /// Only authenticate requests carry a keyHandle, which names an existing credential to sign
        /// with.
        /// </summary>
        [JsonProperty("keyHandle")]
        public string KeyHandle { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }
    }

}
