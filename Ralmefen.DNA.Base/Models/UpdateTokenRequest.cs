using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// Request for /update endpoint
    /// 
    /// Parameters are optional. For changing the user or domain, send a new sign in request to 
    /// DNA server
    /// </summary>
    public class UpdateTokenRequest
    {
        /// <summary>
        /// Both parts are optional; a null part leaves the matching data unchanged.
        /// </summary>
        [JsonProperty("user")]
        public UpdateTokenRequestUser User { get; set; }

        [JsonProperty("dna")]
        public UpdateTokenRequestDna Dna { get; set; }
    }

    public class UpdateTokenRequestUser
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }

    public class UpdateTokenRequestDna
    {
        [JsonProperty("registrationId")]
        public string RegistrationId { get; set; }

        /// <summary>
        /// The old and new push ids are sent together so the server can swap the registration.
        /// </summary>
        [JsonProperty("oldPnRegistrationId")]
        public string OldPnRegistrationId { get; set; }

        [JsonProperty("newPnRegistrationId")]
        public string NewPnRegistrationId { get; set; }

        [JsonProperty("platform")]
        public string Platform { get; set; }

        [JsonProperty("platformVersion")]
        public string PlatformVersion { get; set; }

        [JsonProperty("appVersion")]
        public string AppVersion { get; set; }

        [JsonProperty("deviceName")]
        public string DeviceName { get; set; }
    }
}
