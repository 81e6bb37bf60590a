/*
 * JSON shapes for an event notification, with id, target, eventType and message fields, and for a
 * reply that carries only a message.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Common.Models
{
    public class DCSEventNotification
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("target")]
        public string Target { get; set; }

        /// <summary>
        /// The C# name DCSEventType maps to the JSON name eventType.
        /// </summary>
        [JsonProperty("eventType")]
        public string DCSEventType { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }
    }
    
    public class DCSEventResponse
    {
        [JsonProperty("message")]
        public string Message { get; set; }
    }
}
