/*
 * JSON shape of a device token record. It holds identity, status, network and location, OS and app
 * fields.
 */
using System;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Common.Models
{
    public class DeviceInfoToken
    {
        /// <summary>
        /// Every field is a string except the two dates.
        /// </summary>
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("clientIpAddress")] public string ClientIpAddress { get; set; }
        /// <summary>
        /// Geolocation is a plain string here, unlike the GeoLocation object in LogonDeviceInfo.
        /// </summary>
        [JsonProperty("geolocation")] public string Geolocation { get; set; }
        /// <summary>
        /// Json.NET parses both dates into DateTimeOffset values.
        /// </summary>
        [JsonProperty("dateCreated")] public DateTimeOffset DateCreated { get; set; }
        [JsonProperty("lastUpdated")] public DateTimeOffset LastUpdated { get; set; }
        [JsonProperty("lastAccessIp")] public string LastAccessIp { get; set; }
        [JsonProperty("lastAccessGeoLocation")] public string LastAccessGeoLocation { get; set; }
        [JsonProperty("os")] public string Os { get; set; }
        [JsonProperty("imei")] public string Imei { get; set; }
        [JsonProperty("deviceId")] public string DeviceId { get; set; }
        [JsonProperty("userAgent")] public string UserAgent { get; set; }
        [JsonProperty("appName")] public string AppName { get; set; }
        [JsonProperty("friendlyName")] public string FriendlyName { get; set; }
        [JsonProperty("model")] public string Model { get; set; }
        [JsonProperty("appVersion")] public string AppVersion { get; set; }
        [JsonProperty("deviceType")] public string DeviceType { get; set; }
    }
}
