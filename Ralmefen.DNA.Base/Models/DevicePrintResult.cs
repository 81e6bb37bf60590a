using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// This class represent a Device Id Result
    /// Part of Issue Token Response
    /// /// </summary>
    public class Token
    {
        /// <summary>
        /// Id, uid, description and product describe a server token (TokenAssignment.Token).
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("uid")]
        public string Uid { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("product")]
        public Newtonsoft.Json.Linq.JObject Product { get; set; }

        /// <summary>
        /// The device id reported inside the issue-token response.
        /// </summary>
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("domain")]
        public string Domain { get; set; }
    }

    /// <summary>
    /// This class represent a Device Id Result
    /// Part of Issue Token Response
    /// /// </summary>
    public class DeviePrintResult
    {
        /// <summary>
        /// Method used to produce the device print.
        /// </summary>
        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("devicePrint")]
        public string DevicePrint { get; set; }

        /// <summary>
        /// Frauddaita already JSON Base 64 enocoded
        /// {
        ///     "machineInfo":
        /// }
        /// </summary>
        [JsonProperty("description")]
        public string Description { get; set; }

        /// <summary>
        /// Nested token block with the device id and its domain.
        /// </summary>
        [JsonProperty("token")]
        public Token Token { get; set; }
    }
}
