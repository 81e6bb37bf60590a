/*
 * JSON shapes for a logon device and for a device-info result wrapped with an error code and
 * message.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Common.Models
{
    public class LogonDeviceInfo
    {
        [JsonProperty("ipAddress")] public string IpAddress { get; set; }
        /// <summary>
        /// A nested GeoLocation object, unlike the plain-string geolocation in DeviceInfoToken.
        /// </summary>
        [JsonProperty("geoLocation")] public GeoLocation GeoLocation { get; set; }
        [JsonProperty("os")] public string Os { get; set; }
        [JsonProperty("userAgent")] public string UserAgent { get; set; }
        [JsonProperty("model")] public string Model { get; set; }
        [JsonProperty("friendlyName")] public string FriendlyName { get; set; }
    }

    public class ResultDeviceInfoResult
    {
        /// <summary>
        /// Nullable, so a response without an error field stays null instead of 0.
        /// </summary>
        [JsonProperty("error")] public int? Error { get; set; }
        [JsonProperty("result")] public DeviceInfoResult Result { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }
}
