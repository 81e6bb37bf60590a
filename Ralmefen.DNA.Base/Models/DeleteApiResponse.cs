using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// Response for the DeleteAPIRequest
    /// </summary>
    public class DeleteApiResponse
    {
        /// <summary>
        /// Error code of the delete call; Message holds the details.
        /// </summary>
        [JsonProperty("error")]
        public int Error { get; set; }

        /// <summary>
        /// If there are any errors
        /// </summary>
        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
