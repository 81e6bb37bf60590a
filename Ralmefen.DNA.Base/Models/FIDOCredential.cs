/*
 * Credential payloads for security-key sign-in, built on the Credential model from
 * IO.Swagger.Model. U2FCredential and Fido2Credential each send an authenticate response string
 * and a PIN. Fido2Credential also carries an authRequestId. Its nested Fido2AuthData describes an
 * assertion as id, response, type and client extension results.
 */
using System;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class U2FCredential : IO.Swagger.Model.Credential
    {
        [JsonProperty("authenticateResponse")]
        public string AuthenticateResponse { get; set; }

        [JsonProperty("pin")]
        public string Pin { get; set; }
    }

    public class Fido2Credential : IO.Swagger.Model.Credential
    {
        /// <summary>
        /// Its JSON names follow the public-key credential shape: id, response, type and
        /// clientExtensionResults.
        /// </summary>
        public class Fido2AuthData
        {
            [JsonProperty("id")]
            public string Id { get; set; }

            [JsonProperty("response")]
            public Common.Fido2.DeviceAssertionResponse Response { get; set; }

            [JsonProperty("type")]
            public string Type { get; set; }

            /// <summary>
            /// Declared as object, so any JSON shape is accepted here without a typed model.
            /// </summary>
            [JsonProperty("clientExtensionResults")]
            public object ClientExtensionResults { get; set; }
        }

        [JsonProperty("authenticateResponse")]
        public string AuthenticateResponse { get; set; }

        [JsonProperty("pin")]
        public string Pin { get; set; }

        [JsonProperty("authRequestId")]
        public string AuthRequestId { get; set; }
    }
}
