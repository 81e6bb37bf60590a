/*
 * Minimal response model that holds only the server's integer error code.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    public class SimpleResult
    {
        [JsonProperty("error")]
        public int Error { get; set; }
    }
}
