using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// This class is used for getting the Result from Device Id endpoint
    /// Auth
    /// </summary>
    public class DevicePrintCredential : IO.Swagger.Model.Credential
    {
        /// <summary>
        /// The session value links this device print to an ongoing sign-in session.
        /// </summary>
        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        [JsonProperty("devicePrint")]
        public string DevicePrint { get; set; }

        [JsonProperty("session")]
        public string Session { get; set; }
    }
}
