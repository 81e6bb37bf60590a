using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// Message pushed over the socket; Data is a string that must be deserialized again according
    /// to EventType.
    /// </summary>
    public class SocketMessage
    {
        [JsonProperty("target")]
        public string Target { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// Event type of the message e.g. UserSync, TokenDelete
        /// </summary>
        [JsonProperty("eventType")]
        public EventTypeEnum EventType { get; set; }

        /// <summary>
        /// The message received can be following type in the Data
        /// 1. UpdateTokenRequest
        /// </summary>
        [JsonProperty("data")]
        public string Data { get; set; }
    }
}
