/*
 * Keeps one notification socket service per websocket URL in step with the account list that the
 * platform service pushes through the callback registered in the constructor. Account items are
 * grouped by server URL and converted to ws form. Existing services are then reconnected or sent
 * an update listing added and removed registration ids. Unknown URLs get a new service from the
 * factory, and services whose URL has disappeared are disconnected and dropped. Incoming JSON
 * either triggers a token refresh or disconnect on error codes, or becomes a LoginRequest that is
 * stored and passed to a callback or to home navigation. A token refresh stores the encrypted
 * tokens and may move the service to a new URL.
 */
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Ralmefen.DNA.Base.Services
{
    public class WssNotificationCollection : IWssNotificationCollection
    {
        private const string LogTag = "WSSNotificationCollection";
        private readonly IPlatformService _platformService;
        private readonly ILoggerService _loggerService;
        private readonly IRestService _restService;
        private readonly ILocalDatabaseService _localDatabaseService;
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IWebsocketNotificationServiceFactory _websocketNotificationServiceFactory;

        private Action<LoginRequest> _loginRequestReceivedCallback;
        private int _oldCount = 0;
        private List<IWebsocketNotificationService> _websocketNotificationServices;
        /// <summary>
        /// Caps ConnectWebSocket at two attempts per call.
        /// </summary>
        private const int TriesCount = 2;

        public WssNotificationCollection(IPlatformService platformService, ILoggerService loggerService, IRestService restService, IEncryptionKeyService encryptionKeyService, ILocalDatabaseService localDatabaseService, IWebsocketNotificationServiceFactory websocketNotificationServiceFactory)
        {
            _platformService = platformService;
            _loggerService = loggerService;
            _restService = restService;
            _localDatabaseService = localDatabaseService;
            _encryptionKeyService = encryptionKeyService;
            _websocketNotificationServiceFactory = websocketNotificationServiceFactory;

            _websocketNotificationServices = new List<IWebsocketNotificationService>();

            // Hooks this instance into the platform service, so account updates arrive through
            // UpdateConnections without the caller invoking it.
            platformService.WssConnectionUpdateCallback = UpdateConnections;
        }

        /// <summary>
        /// When no callback is set, MessageReceived hands login requests to the platform service
        /// and navigates home instead.
        /// </summary>
        public void SetMessageCallback(Action<LoginRequest> loginRequestReceivedCallback)
        {
            _loginRequestReceivedCallback = loginRequestReceivedCallback;
        }

        /// <summary>
        /// async void, so the caller gets control back at the first await and cannot wait for the
        /// update to finish. A null list leaves every existing service untouched, while an empty
        /// list disconnects and removes all of them.
        /// </summary>
        public async void UpdateConnections(IEnumerable<WssUrlItem> wssUrlItems, Action<List<SimpleSocketConnectionModel>, DNAWebSocketStatus> statusUpdateCallback)
        {
            if (wssUrlItems == null)
            {
                return;
            }

            _oldCount = wssUrlItems.Count();

            await UpdateSocketServices(wssUrlItems, statusUpdateCallback);
        }

        private async Task UpdateSocketServices(IEnumerable<WssUrlItem> wsUrlItems, Action<List<SimpleSocketConnectionModel>, DNAWebSocketStatus> statusUpdateCallback)
        {
            var urlList = new List<string>();

            // Items sharing a DcsUrl become one entry. Tokens and BaseUrl come from the first item
            // of the group, so differing tokens on the other items are not used.
            var wssMltiple = wsUrlItems
                .GroupBy(i => i.DcsUrl)
                .Select(i => new WssMultipleUrlItem
                {
                    UrlString = i.Key,
                    RegistrationIds = i.Select(j => new SimpleSocketConnectionModel
                    {
                        AccountId = j.AccountId,
                        RegistrationId = j.DNARegistrationId
                    }).ToList(),
                    AccessToken = i.First().AccessToken,
                    RefreshToken = i.First().RefreshToken,
                    BaseUrl = i.First().BaseUrl,
                }).ToList();

            foreach (var item in wssMltiple)
            {
                // urlList collects the converted URLs, which the disconnect pass below compares
                // against each service's Url.
                item.UrlString = GetWsUrlFromHttpUrl(item.UrlString);
                urlList.Add(item.UrlString);

                // Services are added only when no match is found, so at most one per URL is
                // expected here.
                var wssService = _websocketNotificationServices.SingleOrDefault(i => i.Url == item.UrlString);

                if (wssService != null)
                {
                    if (!wssService.IsConnected)
                    {
                        await ConnectWebSocket(wssService, item.RegistrationIds, item.AccessToken, item.RefreshToken, item.BaseUrl);
                    }
                    else
                    {
                        // Example: the service holds ids {A, B} and the item lists {B, C}, so adds
                        // is [C] and remove is [A]. Both lists compare only RegistrationId.
                        var adds = item.RegistrationIds.Where(i => wssService.Ids.All(j => i.RegistrationId != j.RegistrationId)).Select(i => i.RegistrationId).ToList();
                        var remove = wssService.Ids.Where(i => item.RegistrationIds.All(j => i.RegistrationId != j.RegistrationId)).Select(i => i.RegistrationId).ToList();

                        // An update message is sent only when the access token or the id set has
                        // changed; otherwise a connected service is left alone.
                        if (wssService.AccessToken != item.AccessToken || adds.Count > 0 || remove.Count > 0)
                        {
                            var wssUpdateMessage = new WssUpdateMessage
                            {
                                MessageType = WssConstants.UpdateMessageType,
                                Adds = adds,
                                Removals = remove,
                                AccessToken = item.AccessToken,
                            };

                            // Ids are replaced before sending and tokens only after the send
                            // completes.
                            wssService.Ids = item.RegistrationIds;
                            await wssService.SendMessage(wssUpdateMessage);
                            wssService.UpdateTokens(item.RefreshToken, item.AccessToken);
                        }
                    }
                }
                else
                {
                    wssService = _websocketNotificationServiceFactory.GetService(_loggerService, item.UrlString, statusUpdateCallback);
                    _websocketNotificationServices.Add(wssService);

                    await ConnectWebSocket(wssService, item.RegistrationIds, item.AccessToken, item.RefreshToken, item.BaseUrl);
                }
            }

            // Removal is collected first and done after the loop, because removing from
            // _websocketNotificationServices while enumerating it would throw.
            var disconnectList = new List<IWebsocketNotificationService>();
            foreach (var item in _websocketNotificationServices)
            {
                if (!urlList.Any(i => i == item.Url))
                {
                    await item.DisconnectAsync();
                    disconnectList.Add(item);
                }
            }

            foreach (var item in disconnectList)
            {
                _websocketNotificationServices.Remove(item);
            }
        }

        private string GetWsUrlFromHttpUrl(string url)
        {
            if (url.Contains("https"))
            {
                url = url.Replace("https", "wss");
            }
            else if (url.Contains("http"))
            {
                url = url.Replace("http", "ws");
            }

            if (!url.Contains("api/channel/"))
            {
                if (url.EndsWith("/"))
                {
                    url += CommonAppSettings.WebSocketUrl;
                }
                else
                {
                    url += "/" + CommonAppSettings.WebSocketUrl;
                }
            }

            return url;
        }

      public async Task RefreshAll()
      {
        // A snapshot is iterated because the list can change during the awaits. Each service
        // reconnects with the ids and tokens it already holds.
        foreach (var item in _websocketNotificationServices.ToList())
        {
          if (!item.IsConnected)
            await ConnectWebSocket(item, item.Ids, item.AccessToken, item.RefreshToken, item.BaseUrl);
        }
      }

      private async Task ConnectWebSocket(IWebsocketNotificationService wssService, List<SimpleSocketConnectionModel> ids, string accessToken, string refreshToken, string baseUrl)
        {
            var triesCount = 0;

            // Stops once the service is connected or connecting. Each attempt is followed by a
            // 5-second wait, so two failed attempts take about 10 seconds. MessageReceived and
            // GetNewToken are passed in so the service can report messages and refresh its own
            // tokens.
            while (!wssService.IsConnected && !wssService.IsConnecting && triesCount < TriesCount)
            {
                await wssService.ConnectToServerAsync(_platformService.DCSSocketId, ids, accessToken, refreshToken, baseUrl, MessageReceived, GetNewToken, null);

                triesCount++;

                await Task.Delay(5 * 1000);
            }
        }

        /// <summary>
        /// Each disconnect is awaited in turn and those services are then removed from the list,
        /// so a later update creates fresh services.
        /// </summary>
        public async void DisconnectAll()
        {
            var services = _websocketNotificationServices.ToList();
            foreach (var item in services)
            {
                await item.DisconnectAsync();
            }

            // Only the snapshot's services are removed, so a service added by an update during the
            // awaits stays in the list.
            _websocketNotificationServices.RemoveAll(services.Contains);
        }

        /// <summary>
        /// Codes 800 and 801 refresh the token and send it to the server; any other nonzero code
        /// disconnects the service. Only 801 waits 2 seconds and raises TokenRetryCount. Once the
        /// count reaches 5, the service is disconnected instead, so repeated 801s give five
        /// refreshes before giving up. MessageReceived resets the count on any error-free message
        /// that is not a logon event.
        /// </summary>
        private async void HandleWssMessage(IWebsocketNotificationService wssService, WssResponseMessage wssResponse)
        {
            switch (wssResponse.Error)
            {
                case 800:
                case 801:
                    if (wssService.TokenRetryCount >= 5)
                    {
                        _loggerService.Error(LogTag, "WSS service tried for getting token 5 times and all verificaion failed");
                        await wssService.DisconnectAsync();

                        return;
                    }

                    if (wssResponse.Error == 801)
                    {
                        await Task.Delay(2000);
                        wssService.TokenRetryCount++;
                    }

                    if (!await GetNewToken(wssService))
                    {
                        _loggerService.Error(LogTag, "failed to get new token to update the connected token");
                        return;
                    }

                    var updateMessage = new WssUpdateTokenMessage
                    {
                        MessageType = WssConstants.UpdateAccessTokenType,
                        AccessToken = wssService.AccessToken
                    };

                    await wssService.SendMessage(updateMessage);
                    break;

                default:
                    await wssService.DisconnectAsync();
                    break;
            }
        }

        /// <summary>
        /// async void, called once for each message by the service. Every exception thrown before
        /// its first await is caught and logged below.
        /// </summary>
        private async void MessageReceived(IWebsocketNotificationService wssService, string message)
        {
            _loggerService.Info(1, LogTag, message);

            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            try
            {
                var wssResponse = JsonConvert.DeserializeObject<WssLoginNotification>(message);

                // Error is checked before EventType, so an error reply never reaches the logon
                // handling.
                if (wssResponse.Error != 0)
                {
                    HandleWssMessage(wssService, wssResponse);
                    return;
                }

                if (wssResponse?.EventType != "DNA_START_LOGON")
                {
                    wssService.TokenRetryCount = 0;

                    return;
                }
                else
                {
                    if (string.IsNullOrEmpty(wssResponse?.Data))
                    {
                        return;
                    }

                    var loginNotification = JsonConvert.DeserializeObject<LoginNotification>(wssResponse.Data);
                    // A notification already marked completed with PassBacks removes the stored
                    // notification under that key and produces no request.
                    if (loginNotification.VerificationCompleted == "true" && !string.IsNullOrEmpty(loginNotification.PassBacks))
                    {
                        await _localDatabaseService.RemoveLoginNotificationByKey(loginNotification.PassBacks);
                        return;
                    }

                    // A notification missing App, Sso or UserId is dropped without logging.
                    if (loginNotification == null || string.IsNullOrEmpty(loginNotification.App) || string.IsNullOrEmpty(loginNotification.Sso) || string.IsNullOrEmpty(loginNotification.UserId))
                    {
                        return;
                    }

                    var loginRequest = new LoginRequest
                    {
                        AppName = loginNotification.App,
                        Sid = loginNotification.Sid,
                        SsoUrl = loginNotification.Sso,
                        UserId = loginNotification.UserId,
                        AppIcon = loginNotification.AppLogo,
                        NotificationMessage = loginNotification.NotificationMessage,
                        PassBack = loginNotification.PassBack,
                        DeviceInfo = loginNotification.DeviceInfo,
                        ShowLogonRequest = true,
                        TokenAssignmentId = loginNotification.TokenAssignmentId,
                        ReceivedAtUTC = loginNotification.Timestamp < DateTimeOffset.UtcNow.AddYears(-10) ? 
                            DateTimeOffset.UtcNow : 
                            loginNotification.Timestamp
                    };

                    // Only requests carrying a PassBack are saved locally, which is the key the
                    // completed-verification branch removes by.
                    if (!string.IsNullOrEmpty(loginRequest.PassBack))
                    {
                        await _localDatabaseService.AddLoginNotification(LoginNotificationItem.GetFromLoginRequest(loginRequest));
                    }

                    if (_loginRequestReceivedCallback == null)
                    {
                        _platformService.LoginRequest = loginRequest;
                        _platformService.NavigateToHomeAsync();
                    }
                    else
                    {
                        // The callback runs on the main thread, because this method runs on the
                        // socket's read loop.
                        _platformService.BeginInvokeOnMainThread(() => _loginRequestReceivedCallback(loginRequest));
                    }
                }
            }
            catch (Exception ex)
            {
                _loggerService.Error(LogTag, ex.GetMessage());
            }
        }

        /// <summary>
        /// Returns false when the server gives no data or a nonzero error, and true otherwise, even
        /// if saving the tokens locally fails.
        /// </summary>
        private async Task<bool> GetNewToken(IWebsocketNotificationService wssService)
        {
            // Nothing cancels a refresh call, so one refresh never cancels another service's request.
            var result = await _restService.Post<DCSRefreshTokenResponse>(wssService.BaseUrl, CommonAppSettings.UpdateTokenAPI, new DCSRefreshToken
            {
                AccessToken = wssService.AccessToken,
                RefreshToken = wssService.RefreshToken,
            }, null, CancellationToken.None);

            if (result.Data == null)
            {
                _loggerService.Error(LogTag, result.ErrorMessage);
                return false;
            }

            if (result.Data.Error != 0)
            {
                _loggerService.Error(LogTag, $"failed to get new token. Error: {result.Data.Error}");
                return false;
            }

            // Every account id on this service receives the same new tokens, encrypted with the
            // device key before storage.
            if (!await _localDatabaseService.UpdateAccountTokens(
              wssService.Ids.Select(i => i.AccountId).ToList(),
              _encryptionKeyService.GetDeviceEncryptedValue(result.Data.Result.RefreshToken),
              _encryptionKeyService.GetDeviceEncryptedValue(result.Data.Result.AccessToken),
              result.Data.Result.DcsUrl))
            {
                _loggerService.Error(LogTag, "failed to update new tokens in db");
            }

            _loggerService.Info(5, LogTag, "updated new tokens in db");

            // If the server reports a DcsUrl whose ws form differs from the current one, the
            // service moves to that URL. It disconnects, then reconnects with the new tokens,
            // which ConnectToServerAsync receives as arguments in place of UpdateTokens.
            if (!string.IsNullOrEmpty(result.Data.Result.DcsUrl) && wssService.Url != GetWsUrlFromHttpUrl(result.Data.Result.DcsUrl))
            {
                var newSocketUrl = GetWsUrlFromHttpUrl(result.Data.Result.DcsUrl);

                wssService.ChangeUrl(newSocketUrl);
                await wssService.DisconnectAsync();

                await wssService.ConnectToServerAsync(_platformService.DCSSocketId, wssService.Ids, result.Data.Result.AccessToken, result.Data.Result.RefreshToken, wssService.BaseUrl, MessageReceived, GetNewToken, null);
            }
            else
            {
                wssService.UpdateTokens(result.Data.Result.RefreshToken, result.Data.Result.AccessToken);
            }

            return true;
        }
    }
}
