/*
 * Turns a login request into a list item for display. GetFromLoginRequest fills the key, app name,
 * receipt ticks and the request as JSON, and leaves LoginRequest and LogonDeviceInfo unset. The
 * display properties put a localized label from TextProvider before each value. The geo and
 * user-agent strings are built once from LogonDeviceInfo and cached, so that object should be set
 * before they are first read.
 */
using System;
using Ralmefen.DNA.Common.Models;
using Newtonsoft.Json;
using System.Windows.Input;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Base.Services;

namespace Ralmefen.DNA.Base.Models
{
    public class LoginNotificationItem
    {
        private string _geoLocation;
        private string _userAgent;

        public LoginNotificationItem()
        {
            // SelectItemCallback is read when the command runs, not here, so it may be assigned
            // later; if it is null, the command does nothing.
            SelectItemCommand = new ActionParamCommand(param =>
            {
                SelectItemCallback?.Invoke(param, this);
            });
        }

        public int Id { get; set; }

        public string KeyValue { get; set; }

        public string AppName { get; set; }

        public string NotificationData { get; set; }

        /// <summary>
        /// Holds ticks, filled from ReceivedAtUTC.Ticks in GetFromLoginRequest.
        /// </summary>
        public long CreatedTimeUTC { get; set; }

        public string CreatedTimeDisplay
        {
            get
            {
                // The ticks are taken as UTC, shifted to the local time zone, and shown with
                // format "f", which is the culture's long date and short time.
                var dt = new DateTimeOffset(CreatedTimeUTC, TimeSpan.Zero);
                dt = dt.ToLocalTime();
                return $"{TextProvider.GetValue("received_at")}: {dt.ToString("f")}";
            }
        }

        public ICommand SelectItemCommand { get; set; }

        public LoginRequest LoginRequest { get; set; }

        public LogonDeviceInfo LogonDeviceInfo { get; set; }

        public string UserAgent => $"{TextProvider.GetValue("user_agent")}: {GetUserAgent()}";

        public string GeoLocation => $"{TextProvider.GetValue("geo_location")}: {GetGeoLocation()}";

        /// <summary>
        /// True only when there is no geo text (null or empty) but there is an IP address.
        /// </summary>
        public bool ShowIPAddress
        {
            get
            {
                return string.IsNullOrEmpty(GetGeoLocation()) && !string.IsNullOrEmpty(LogonDeviceInfo?.IpAddress);
            }
        }

        public string IpAddress => $"{TextProvider.GetValue("ip_address")}: {LogonDeviceInfo?.IpAddress}";

        public string Model => $"{TextProvider.GetValue("model")}: {LogonDeviceInfo?.Model}";

        public string FriendlyName => $"{TextProvider.GetValue("user_device")}: {LogonDeviceInfo?.FriendlyName}";

        public Action<object, LoginNotificationItem> SelectItemCallback { get; set; }

        /// <summary>
        /// KeyValue prefers PassBack and falls back to Sid; Id stays 0.
        /// </summary>
        public static LoginNotificationItem GetFromLoginRequest(LoginRequest loginRequest)
        {
            return new LoginNotificationItem
            {
                KeyValue = loginRequest.PassBack ?? loginRequest.Sid,
                AppName = loginRequest.AppName,
                CreatedTimeUTC = loginRequest.ReceivedAtUTC.Ticks,
                NotificationData = JsonConvert.SerializeObject(loginRequest)
            };
        }

        /// <summary>
        /// Null, empty or unparsable text all give DateTimeOffset.MinValue instead of throwing;
        /// parsing follows the current culture.
        /// </summary>
        public static DateTimeOffset GetReceivedTime(string time)
        {
            if (string.IsNullOrEmpty(time))
            {
                return DateTimeOffset.MinValue;
            }

            try
            {
                return DateTimeOffset.Parse(time);
            }
            catch (Exception)
            {
                return DateTimeOffset.MinValue;
            }
        }

        private string GetGeoLocation()
        {
            if (_geoLocation != null)
            {
                return _geoLocation;
            }

            if (LogonDeviceInfo?.GeoLocation == null)
            {
                return null;
            }

            // From here on the cache is non-null, even when every part is empty, so later calls
            // reuse it. A null GeoLocation is not cached and is checked again on the next call.
            // Parts join as city, region, country with ", "; for example, no city, region "R" and
            // country "C" give "R, C".
            _geoLocation = string.Empty;
            if (!Ralmefen.DNA.Common.Models.GeoLocation.IsNullOrEmpty(LogonDeviceInfo.GeoLocation.CityName))
            {
                _geoLocation = LogonDeviceInfo.GeoLocation.CityName;
            }
            if (!Ralmefen.DNA.Common.Models.GeoLocation.IsNullOrEmpty(LogonDeviceInfo.GeoLocation.RegionName))
            {
                _geoLocation = _geoLocation.Length > 0 ? $"{_geoLocation}, {LogonDeviceInfo.GeoLocation.RegionName}" : LogonDeviceInfo.GeoLocation.RegionName;
            }
            if (!Ralmefen.DNA.Common.Models.GeoLocation.IsNullOrEmpty(LogonDeviceInfo.GeoLocation.CountryName))
            {
                _geoLocation = _geoLocation.Length > 0 ? $"{_geoLocation}, {LogonDeviceInfo.GeoLocation.CountryName}" : LogonDeviceInfo.GeoLocation.CountryName;
            }

            return _geoLocation;
        }

        private string GetUserAgent()
        {
            if (_userAgent != null)
            {
                return _userAgent;
            }

            if (LogonDeviceInfo == null)
            {
                return null;
            }

            // Uses the same caching as the geo text, joining the user agent and then the OS with
            // ", ".
            _userAgent = string.Empty;
            if (!string.IsNullOrEmpty(LogonDeviceInfo.UserAgent))
            {
                _userAgent = LogonDeviceInfo.UserAgent;
            }
            if (!string.IsNullOrEmpty(LogonDeviceInfo.Os))
            {
                _userAgent = _userAgent.Length > 0 ? $"{_userAgent}, {LogonDeviceInfo.Os}" : LogonDeviceInfo.Os;
            }

            return _userAgent;
        }
    }
}
