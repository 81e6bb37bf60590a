/*
 * JSON shape of a login notification carrying session, app, user, device and pass-back fields.
 */
using System;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Common.Models
{
    public class LoginNotification
    {
        /// <summary>
        /// All fields are strings except Timestamp, including VerificationCompleted.
        /// </summary>
        [JsonProperty("sid")] public string Sid { get; set; }
        [JsonProperty("app")] public string App { get; set; }
        [JsonProperty("sso")] public string Sso { get; set; }
        [JsonProperty("userId")] public string UserId { get; set; }
        [JsonProperty("appLogo")] public string AppLogo { get; set; }
        [JsonProperty("notificationMessage")] public string NotificationMessage { get; set; }
        [JsonProperty("passBack")] public string PassBack { get; set; }
        [JsonProperty("deviceInfo")] public string DeviceInfo { get; set; }
        [JsonProperty("tokenAssignmentId")] public string TokenAssignmentId { get; set; }
        [JsonProperty("passBacks")] public string PassBacks { get; set; }
        [JsonProperty("verificationCompleted")] public string VerificationCompleted { get; set; }
        /// <summary>
        /// Json.NET parses this into a DateTimeOffset.
        /// </summary>
        [JsonProperty("timestamp")] public DateTimeOffset Timestamp { get; set; }
    }
}
