/*
 * Sends a connection id and an array of target strings.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class DcsConnectionUpdateRequest
    {
        [JsonProperty("connectionId")] public string ConnectionId { get; set; }

        [JsonProperty("targets")] public string[] Targets { get; set; }
    }
}
