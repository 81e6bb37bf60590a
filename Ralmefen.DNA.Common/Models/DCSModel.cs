/*
 * JSON shapes for socket traffic and connection settings. Request types share the msgType property
 * through WssRequestMessage, so sending any subclass writes msgType plus its own fields.
 * WssLoginNotification extends the error, message and result response shape with target, event
 * type, creation time and a string data field. WssUrlItem and WssMultipleUrlItem have no JSON
 * attributes.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Common.Models
{
    public class WssRequestMessage
    {
        [JsonProperty("msgType")] public string MessageType { get; set; }
    }

    public class WssResponseMessage
    {
        [JsonProperty("error")] public int Error { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
        [JsonProperty("result")] public string Result { get; set; }
    }

    public class WssLoginNotification : WssResponseMessage
    {
        [JsonProperty("target")] public string Target { get; set; }
        [JsonProperty("eventType")] public string EventType { get; set; }
        [JsonProperty("createdOn")] public string CreatedOn { get; set; }
        [JsonProperty("data")] public string Data { get; set; }
    }

    /// <summary>
    /// Carries lists of string ids to add and remove, plus an access token.
    /// </summary>
    public class WssUpdateMessage : WssRequestMessage
    {
        [JsonProperty("adds")] public System.Collections.Generic.List<string> Adds { get; set; }
        [JsonProperty("removals")] public System.Collections.Generic.List<string> Removals { get; set; }

        [JsonProperty("accessToken")] public string AccessToken { get; set; }
    }

    public class WssUpdateTokenMessage : WssRequestMessage
    {
        [JsonProperty("accessToken")] public string AccessToken { get; set; }
    }

    /// <summary>
    /// Settings for one registration, with its own DCS URL, tokens, base URL and account.
    /// </summary>
    public class WssUrlItem
    {
        public string DcsUrl { get; set; }
        public string DNARegistrationId { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string BaseUrl { get; set; }
        public System.Guid AccountId { get; set; }
    }

    /// <summary>
    /// Several registrations that share one URL and one token pair, the same shape as the arguments
    /// ConnectToServerAsync takes.
    /// </summary>
    public class WssMultipleUrlItem
    {
        public string UrlString { get; set; }
        public System.Collections.Generic.List<SimpleSocketConnectionModel> RegistrationIds { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string BaseUrl { get; set; }
    }

    public class WssMigrationNotification
    {
        [JsonProperty("isMigration")] public bool IsMigration { get; set; }
        [JsonProperty("migrationUrl")] public string MigrationUrl { get; set; }
        /// <summary>
        /// Json.NET parses this into a DateTimeOffset. A missing property leaves the default value.
        /// </summary>
        [JsonProperty("lastUpdate")] public System.DateTimeOffset LastUpdate { get; set; }
    }
}
