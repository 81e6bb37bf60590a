/*
 * JSON shape with status, start and expiry as strings and a nested token object.
 */
namespace Ralmefen.DNA.Common.Models
{
    public class DeviceInfoResult
    {
        [Newtonsoft.Json.JsonProperty("status")]
        public string Status { get; set; }

        [Newtonsoft.Json.JsonProperty("starts")]
        public string Starts { get; set; }

        [Newtonsoft.Json.JsonProperty("expires")]
        public string Expires { get; set; }

        [Newtonsoft.Json.JsonProperty("token")]
        public DeviceInfoToken Token { get; set; }
    }
}
