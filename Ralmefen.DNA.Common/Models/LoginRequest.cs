/*
 * Login request as passed to the login-request callback. It has no JSON attributes, a display flag
 * and a receive time in UTC.
 */
using System;

namespace Ralmefen.DNA.Common.Models
{
    public class LoginRequest
    {
        public string AppName { get; set; }
        public string AppIcon { get; set; }
        public string Url { get; set; }
        public string IpAddress { get; set; }
        public string GeoLocation { get; set; }
        public string DomainId { get; set; }
        public string SsoUrl { get; set; }
        public string TokenAssignmentId { get; set; }
        public string Sid { get; set; }
        public string NotificationMessage { get; set; }
        public string PassBack { get; set; }
        public string UserId { get; set; }
        public string DeviceInfo { get; set; }
        public bool ShowLogonRequest { get; set; }
        public DateTimeOffset ReceivedAtUTC { get; set; }
    }
}
