/*
 * Shows the details of one login notification and lets the user continue, cancel or delete it.
 * SetupWithParam must run first: it stores the request and restores any device details saved with
 * it as JSON. InitUI then leaves the page if the stored notification has gone, and fetches device
 * details from the server when they are missing. RefreshDeviceInfo merges the server data into
 * LogonDeviceInfo, saves it back into the local database and raises change notifications for every
 * display property. The display properties derive their text from LogonDeviceInfo, and the
 * location and user-agent strings are cached once built.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Input;

using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Base.Services;
using Newtonsoft.Json;
using Ralmefen.DNA.Base.Helpers;
using System.Net;

namespace Ralmefen.DNA.Base.ViewModels
{
    public class NotificationDetailViewModel : BaseViewModel
    {
        #region Properties

        /// <summary>
        /// Set only by SetupWithParam. CreatedTimeDisplay and CheckIfNotificationCleared read it
        /// without a null check, so they need a prior non-null setup.
        /// </summary>
        LoginRequest loginRequest;
        private readonly ILocalDatabaseService _localDatabaseService;
        private readonly IRestService _restService;
        private readonly IDeviceService _deviceService;
        /// <summary>
        /// Holds the source for the request in flight, so a new refresh can cancel the previous
        /// one.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Caches for GeoLocation and UserAgent. Once built they are returned unchanged, and
        /// nothing in this class clears them.
        /// </summary>
        private string _geoLocation;
        private string _userAgent;

        public NotificationDetailViewModel(ILoggerService loggerService, IAppStyles appStyles
             , IRestService restService, IDeviceService deviceService
            , IPlatformService platformService, ILocalDatabaseService localDatabaseService) : base(loggerService, appStyles, platformService, "NotificationDetailVM")
        {
            _restService = restService;
            _localDatabaseService = localDatabaseService;
            _deviceService = deviceService;
            DeleteLoginCommand = new ActionCommand(DeleteLoginRequest);
            CancelLoginCommand = new AsyncCommand(CancelLoginRequest, null, null);
            ContinueLoginCommand = new AsyncCommand(ContinueToLogin, null, null);
            RefreshDeviceInfoCommand = new AsyncCommand(RefreshDeviceInfo, null, null);
        }

        /// <summary>
        /// A null request is stored as-is and returns early, so LogonDeviceInfo and DisplayMap keep
        /// their earlier values.
        /// </summary>
        public void SetupWithParam(LoginRequest loginRequest)
        {
            this.loginRequest = loginRequest;
            if (loginRequest == null)
            {
                return;
            }
            try
            {
                // Malformed or missing JSON is logged and leaves LogonDeviceInfo null, which
                // InitUI may then fill from the server.
                var t = JsonConvert.DeserializeObject<LogonDeviceInfo>(loginRequest.DeviceInfo);
                LogonDeviceInfo = t;
            }
            catch (Exception ex)
            {
                LogonDeviceInfo = null;
                LoggerService.Error(Tag, ex);
            }
            CheckDisplayMap();
        }

        /// <summary>
        /// A request without a PassBack key has no stored notification behind it; the InitUI and
        /// delete paths use the same test to decide whether to touch the local database.
        /// </summary>
        public bool IsLogonRequest { get { return String.IsNullOrEmpty(loginRequest?.PassBack); } }
        /// <summary>
        /// Always false for a logon request. Otherwise it is true when the model is empty, which is
        /// what makes InitUI fetch device details from the server.
        /// </summary>
        public bool DeviceInfoNotAvailable { get { return IsLogonRequest ? false : String.IsNullOrEmpty(LogonDeviceInfo?.Model); } }
        public LogonDeviceInfo LogonDeviceInfo { get; set; }

        public string CreatedTimeDisplay
        {
            get
            {
                // The UTC receive time is converted to device-local time and formatted with the
                // "f" pattern, which gives the long date plus a short time in the current culture.
                var t = loginRequest.ReceivedAtUTC;
                t= t.ToLocalTime();
                return t.ToString("f");
            }
        }

        public string AppName { get { return loginRequest?.AppName; } }
        public string UserAgent { get { return GetUserAgent(); } }
        public string GeoLocation { get { return GetGeoLocation(); } }
        public string IpAddress { get { return LogonDeviceInfo?.IpAddress; } }
        /// <summary>
        /// The IP address is shown only when there is no location text and an IP exists; for
        /// example, a location of "C, K" hides the IP, while an empty location with an IP shows it.
        /// </summary>
        public bool ShowIPAddress { get { return string.IsNullOrEmpty(GeoLocation) == false ? false : string.IsNullOrEmpty(IpAddress) == false; } }
        public string Model { get { return LogonDeviceInfo?.Model; } }
        public string FriendlyName { get { return LogonDeviceInfo?.FriendlyName; } }

        public ICommand ContinueLoginCommand { get; set; }
        public ICommand CancelLoginCommand { get; set; }
        public ICommand DeleteLoginCommand { get; set; }
        public ICommand RefreshDeviceInfoCommand { get; set; }

        public bool DisplayMap { get; set; }

        /// <summary>
        /// Missing coordinates read as 0. CheckDisplayMap decides separately whether the map is
        /// shown.
        /// </summary>
        public double Latitude { get { return (LogonDeviceInfo?.GeoLocation?.Latitude) ?? 0; } }
        public double Longitude { get { return (LogonDeviceInfo?.GeoLocation?.Longitude) ?? 0; } }

        /// <summary>
        /// Invoked with no null check at the end of a successful refresh, so it must be assigned
        /// before a refresh can succeed.
        /// </summary>
        public Action ShowMapCallback { get; set; }

        /// <summary>
        /// Async void and fire-and-forget. It awaits with ConfigureAwait(true) so that navigation
        /// and property updates resume on the captured context.
        /// </summary>
        public async void InitUI()
        {
            BasePlatformService.AccountUpdateRequired = true; // After any action from the notification detail page, we should reload all data again

            if (string.IsNullOrEmpty(loginRequest?.PassBack) == false)
            {
                // The notification may have been removed since this page was opened; in that case
                // the page is left and no device refresh happens.
                var result = await _localDatabaseService.GetLoginNotificationByKey(loginRequest.PassBack).ConfigureAwait(true);
                if (result == null)
                {
                    await PlatformService.NavigateFromAsync();
                    return;
                }
            }

            if (DeviceInfoNotAvailable)
            {
                await RefreshDeviceInfo().ConfigureAwait(true);
            }

        }

        /// <summary>
        /// Only stored notifications, those with a PassBack key, are checked. The page is left when
        /// the database no longer holds the key.
        /// </summary>
        public async void CheckIfNotificationCleared()
        {
            if (string.IsNullOrEmpty(loginRequest.PassBack))
            {
                return;
            }

            var loginNotification = await _localDatabaseService.GetLoginNotificationByKey(loginRequest.PassBack).ConfigureAwait(true);
            if (loginNotification == null)
            {
                // This data must have been removed by another app
                // App push kicks in when user login from another app
                // Go back to the actual notification which must be the main account
                await PlatformService.NavigateFromAsync();
                return;
            }

        }

        #region Private methods

        /// <summary>
        /// The request is handed to the authentication page, which carries on the login.
        /// </summary>
        private async System.Threading.Tasks.Task ContinueToLogin()
        {
            // Show login page and confirm
            await PlatformService.NavigateToAsync(typeof(AppAuthenticationViewModel), loginRequest, true);
        }

        private async System.Threading.Tasks.Task CancelLoginRequest()
        {
            await PlatformService.NavigateFromAsync();
        }

        /// <summary>
        /// Nothing happens unless the user answers yes. For a stored notification, the row is
        /// removed, the matching system notification is cleared and the account details are
        /// reloaded; the page is left in both cases.
        /// </summary>
        private void DeleteLoginRequest()
        {
            PlatformService.DisplayYesNo(TextProvider.GetValue("delete_logon_request_title")
                , TextProvider.GetValue("delete_logon_request_msg"), async (bool result) => {
                    if (result == false)
                    {
                        return;
                    }

                    if (string.IsNullOrEmpty(loginRequest?.PassBack) == false)
                    {
                        int idRemoved = await _localDatabaseService.RemoveLoginNotificationByKey(loginRequest.PassBack)
                            .ConfigureAwait(true);

                        // A positive id means a row was removed, and that id identifies the shown
                        // notification to clear.
                        if (idRemoved > 0)
                        {
                            _deviceService.ClearNotification(idRemoved, loginRequest.PassBack);
                        }

                        await PlatformService.UpdateAccountsDetails().ConfigureAwait(true);
                    }

                    await PlatformService.NavigateFromAsync();

                }, "Yes", "No");
        }

        /// <summary>
        /// Returns silently when the request lacks an SSO URL or token assignment id. Any exception
        /// is logged rather than shown, and IsBusy is reset on every path.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshDeviceInfo()
        {
            try
            {
                if (string.IsNullOrEmpty(loginRequest?.SsoUrl) || string.IsNullOrEmpty(loginRequest.TokenAssignmentId))
                {
                    return;
                }

                // Cancel any previous tasks
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Cancel();
                    _cancellationTokenSource = null;
                }

                // A fresh source for each call; only its token goes to the REST call.
                _cancellationTokenSource = new CancellationTokenSource();

                IsBusy = true;

                // Assume this is a server url change from the DNAConstants :(
                string url = loginRequest.SsoUrl;
                // The base URL is normalised so the path is appended exactly once: a base X
                // becomes X/sso/v1, while X/sso/v1 is left unchanged.
                if (url.EndsWith("/sso/v1") == false)
                {
                    url += "/sso/v1";
                }

                DNARestResponse<ResultDeviceInfoResult> response = await _restService
                    .Get<ResultDeviceInfoResult>(url, "authc/tokenAssignment?id=" + loginRequest.TokenAssignmentId, (List<KeyValuePair<string, string>>)null, (string)null, _cancellationTokenSource.Token)
                    .ConfigureAwait(true);


                // A missing token is an error. A non-OK HTTP code yields a network message; an OK
                // code with no token yields the server's own error and message.
                if (response?.Data?.Result?.Token == null)
                {
                    string errorMsg = string.Empty;
                    if (response.Code != (int)HttpStatusCode.OK)
                    {
                        errorMsg = TextProvider.GetNetworkErrorMessage(response.Code, response.ErrorMessage);
                    }
                    else
                    {
                        errorMsg = TextProvider.GetServerErrorMessage(response.Data?.Error, response.Data?.Message);
                    }

                    await PlatformService.DisplayAlert(TextProvider.GetValue("action_failed"), errorMsg);
                    return;
                }
                LogonDeviceInfo deviceInfo = new LogonDeviceInfo
                {
                    FriendlyName = response.Data.Result.Token.FriendlyName,
                    IpAddress = response.Data.Result.Token.ClientIpAddress,
                    Model = response.Data.Result.Token.Model,
                    Os = response.Data.Result.Token.Os,
                    UserAgent = response.Data.Result.Token.UserAgent
                };

                // With no existing details, the server data is taken as a whole, and the server's
                // geolocation text is stored as the country name only.
                if (LogonDeviceInfo == null)
                {
                    // First time
                    if (!string.IsNullOrEmpty(response.Data.Result.Token.Geolocation))
                    {
                        deviceInfo.GeoLocation = new GeoLocation { CountryName = response.Data.Result.Token.Geolocation };
                    }

                    // The request's DeviceInfo JSON is rewritten before saving, so a later
                    // SetupWithParam on this request restores these details.
                    loginRequest.DeviceInfo = JsonConvert.SerializeObject(deviceInfo);
                    await _localDatabaseService.AddLoginNotification(LoginNotificationItem.GetFromLoginRequest(loginRequest))
                        .ConfigureAwait(true);

                    LogonDeviceInfo = deviceInfo;
                }
                else // Update anything if necessary
                {
                    // Merge rules: geolocation is set only if absent; friendly name, model and OS
                    // are overwritten only by non-empty values; IP address and user agent are left
                    // as they were.
                    if (LogonDeviceInfo.GeoLocation == null && !string.IsNullOrEmpty(response.Data.Result.Token.Geolocation))
                    {
                        LogonDeviceInfo.GeoLocation = new GeoLocation { CountryName = response.Data.Result.Token.Geolocation };
                    }
                    if (!string.IsNullOrEmpty(response.Data.Result.Token.FriendlyName))
                    {
                        LogonDeviceInfo.FriendlyName = response.Data.Result.Token.FriendlyName;
                    }
                    if (!string.IsNullOrEmpty(response.Data.Result.Token.Model))
                    {
                        LogonDeviceInfo.Model = response.Data.Result.Token.Model;
                    }
                    if (!string.IsNullOrEmpty(response.Data.Result.Token.Os))
                    {
                        LogonDeviceInfo.Os = response.Data.Result.Token.Os;
                    }
                    loginRequest.DeviceInfo = JsonConvert.SerializeObject(LogonDeviceInfo);
                    await _localDatabaseService.AddLoginNotification(LoginNotificationItem.GetFromLoginRequest(loginRequest))
                        .ConfigureAwait(true);
                }

                // The map decision is re-evaluated before notifying, so bindings read the updated
                // DisplayMap.
                CheckDisplayMap();

                OnPropertyChanged(nameof(DeviceInfoNotAvailable));
                OnPropertyChanged(nameof(AppName));
                OnPropertyChanged(nameof(UserAgent));
                OnPropertyChanged(nameof(GeoLocation));
                OnPropertyChanged(nameof(IpAddress));
                OnPropertyChanged(nameof(ShowIPAddress));
                OnPropertyChanged(nameof(Model));
                OnPropertyChanged(nameof(FriendlyName));
                OnPropertyChanged(nameof(Latitude));
                OnPropertyChanged(nameof(Longitude));

                // Invoked only after the change notifications, so the map view sees the new
                // coordinates.
                ShowMapCallback();
            }
            catch (Exception ex)
            {
                LoggerService.Error(Tag, ex);
                return;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// The map is shown only on Android, iOS, Mac or UWP, and only when both coordinates are
        /// present and not both reported as zero; for example, latitude 0 with longitude 10 still
        /// shows the map.
        /// </summary>
        private void CheckDisplayMap()
        {
            if (PlatformService.IsAndroid() || PlatformService.IsIOS() || PlatformService.IsMac() || PlatformService.IsUWP())
            {
                if (LogonDeviceInfo?.GeoLocation?.Latitude != null && LogonDeviceInfo?.GeoLocation?.Longitude != null)
                {
                    if (ValueHelper.CheckDoubleForZero(LogonDeviceInfo.GeoLocation.Latitude.Value))
                    {
                        if (ValueHelper.CheckDoubleForZero(LogonDeviceInfo.GeoLocation.Longitude.Value))
                        {
                            DisplayMap = false;
                            return;
                        }
                    }
                    DisplayMap = true;
                    return;
                }
                DisplayMap = false;
                return;
            }
            else
            {
                DisplayMap = false; // No other platforms for now
            }
        }

        /// <summary>
        /// Returns null while there is no location and does not cache that result. Otherwise it
        /// joins city, region and country with ", ", skipping empty parts: city "C", an empty
        /// region and country "K" give "C, K".
        /// </summary>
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

            _geoLocation = string.Empty;
            if (Ralmefen.DNA.Common.Models.GeoLocation.IsNullOrEmpty(LogonDeviceInfo.GeoLocation.CityName) == false)
            {
                _geoLocation = LogonDeviceInfo.GeoLocation.CityName;
            }

            if (Ralmefen.DNA.Common.Models.GeoLocation.IsNullOrEmpty(LogonDeviceInfo.GeoLocation.RegionName) == false)
            {
                _geoLocation = _geoLocation.Length > 0 ? _geoLocation + ", " + LogonDeviceInfo.GeoLocation.RegionName : LogonDeviceInfo.GeoLocation.RegionName;
            }

            if (Ralmefen.DNA.Common.Models.GeoLocation.IsNullOrEmpty(LogonDeviceInfo.GeoLocation.CountryName) == false)
            {
                _geoLocation = _geoLocation.Length > 0 ? _geoLocation + ", " + LogonDeviceInfo.GeoLocation.CountryName : LogonDeviceInfo.GeoLocation.CountryName;
            }

            return _geoLocation;
        }

        /// <summary>
        /// Null until device details exist. After that it joins the user agent and OS with ", ":
        /// "UA" and "OS1" give "UA, OS1", and an empty user agent gives "OS1".
        /// </summary>
        private string GetUserAgent()
        {
            if(_userAgent != null)
            {
                return _userAgent;
            }

            if(LogonDeviceInfo == null)
            {
                return null;
            }

            _userAgent = string.Empty;
            if(string.IsNullOrEmpty(LogonDeviceInfo.UserAgent) == false)
            {
                _userAgent = LogonDeviceInfo.UserAgent;
            }

            if (string.IsNullOrEmpty(LogonDeviceInfo.Os) == false)
            {
                _userAgent = (_userAgent.Length > 0) ?
                    _userAgent + ", " + LogonDeviceInfo.Os
                    : LogonDeviceInfo.Os;
            }
            return _userAgent;

        }
        #endregion

        #endregion
    }
}
