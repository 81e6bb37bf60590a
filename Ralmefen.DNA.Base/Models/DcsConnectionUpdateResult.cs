/*
 * Reply with an error code, a message and a JSON payload kept as text.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class DcsConnectionUpdateResult
    {
        [JsonProperty("error")] public int Error { get; set; }

        [JsonProperty("message")] public string Message { get; set; }

        [JsonProperty("json")] public string Json { get; set; }
    }
}
