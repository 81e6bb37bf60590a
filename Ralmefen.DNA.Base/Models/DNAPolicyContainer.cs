using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// DNA Policy container retuned in DNA Policy
    /// </summary>
    public class DNAPolicyContainer
    {
        /// <summary>
        /// Named wrapper around the same options shape used by the query response policy.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("options")]
        public DNARemotePolicy Options { get; set; }
    }
}
