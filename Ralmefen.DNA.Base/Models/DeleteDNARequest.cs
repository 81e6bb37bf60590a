/*
 * Request body holding the single id to delete.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class DeleteDNARequest
    {
        [JsonProperty("id")]
        public string Id { get; set; }
    }
}
