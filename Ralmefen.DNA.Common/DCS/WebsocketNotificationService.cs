/*
 * Keeps one client WebSocket open to a notification URL for a set of registration ids. Each status
 * change goes to a callback given at construction, and each received text frame goes to a callback
 * given per connection. ConnectToServerAsync closes any open socket, opens a new one with a bearer
 * token and one target query entry per id, then starts a long-running read loop. If the handshake
 * gets a 401, it asks updateTokensCallback for new tokens and retries. On a read error it
 * reconnects unless _disconnected is set, and DisconnectAsync sets that flag before closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Common.DCS
{
    public class WebsocketNotificationService : IWebsocketNotificationService
    {
        /// <summary>
        /// Replaced by a new instance on each connect. Each read loop compares the socket it
        /// captured with this field to tell whether it is still current.
        /// </summary>
        private ClientWebSocket _webSocketClient;
        private readonly ILoggerService _loggerService;
        /// <summary>
        /// Created on the first connect and reused by every later connect, send, receive and close.
        /// </summary>
        private CancellationTokenSource _cts;
        private const string Tag = "WebsocketNotificationService";

        private Action<List<SimpleSocketConnectionModel>, DNAWebSocketStatus>
            _connectionStatusCallback;


        /// <summary>
        /// True while a deliberate close is under way or done. The read loop reconnects after an
        /// error only when this is false.
        /// </summary>
        private bool _disconnected;

        /// <summary>
        /// A null client reads as not connected, because a null State never equals Open.
        /// </summary>
        public bool IsConnected => _webSocketClient?.State == WebSocketState.Open;
        public bool IsConnecting => _webSocketClient?.State == WebSocketState.Connecting;
        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        public string BaseUrl { get; private set; }
        public string Url { get; private set; }
        public List<SimpleSocketConnectionModel> Ids { get; set; }

        public int TokenRetryCount { get; set; }

        public WebsocketNotificationService(ILoggerService loggerService, string url,
            Action<List<SimpleSocketConnectionModel>, DNAWebSocketStatus> connectionStatusCallback)
        {
            _loggerService = loggerService;
            _connectionStatusCallback = connectionStatusCallback;
            Url = url;
        }


        /// <summary>
        /// Reports Disconnected at once when there is no socket, or when it is already closing,
        /// closed or aborted. Otherwise it sends a normal close frame first.
        /// </summary>
        public async Task DisconnectAsync()
        {
            if (_webSocketClient == null ||
                _webSocketClient.State == WebSocketState.Closed ||
                _webSocketClient.State == WebSocketState.CloseSent ||
                _webSocketClient.State == WebSocketState.CloseReceived ||
                _webSocketClient.State == WebSocketState.Aborted)
            {
                _disconnected = true;
                _connectionStatusCallback(Ids, DNAWebSocketStatus.Disconnected);
                return;
            }

            try
            {
                // Raised before the close, so a read error that happens during closing does not
                // lead to a reconnect.
                _disconnected = true;
                await _webSocketClient.CloseAsync(WebSocketCloseStatus.NormalClosure, "Normal Closure", _cts.Token);
                _connectionStatusCallback(Ids, DNAWebSocketStatus.Disconnected);
                _loggerService.Debug(Tag, "socket closed");
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception e)
            {
                // If the close failed but the socket has still left Open and Connecting, it counts
                // as disconnected. Otherwise the flag is cleared, so later read errors reconnect
                // again.
                if (_webSocketClient.State != WebSocketState.Open && _webSocketClient.State != WebSocketState.Connecting)
                {
                    _disconnected = true;
                    _connectionStatusCallback(Ids, DNAWebSocketStatus.Disconnected);
                    return;
                }

                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                _disconnected = false;
            }
        }

        /// <summary>
        /// ids must not be null, since it is enumerated for the log and for the query. Retries and
        /// reconnects call this method again with the same callbacks but a null
        /// updateDatabaseUrlCallback. That callback therefore runs only when the caller's own
        /// connect attempt succeeds, never after a retry or reconnect.
        /// </summary>
        public async Task ConnectToServerAsync(string dcsSocketId, List<SimpleSocketConnectionModel> ids,
            string accessToken, string refreshToken, string baseUrl,
            Action<IWebsocketNotificationService, string> messageReadCallback,
            Func<IWebsocketNotificationService, Task<bool>> updateTokensCallback,
            Func<Task> updateDatabaseUrlCallback)
        {
            Ids = ids;
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            BaseUrl = baseUrl;
            // Example: id "s1" with registrations a and b logs "s1,,a,b", because the seed is
            // empty and each registration adds a comma.
            _loggerService.Info(1, Tag, dcsSocketId + "," + ids.Aggregate("", (i, j) => i + "," + j.RegistrationId));
            if (_cts == null)
            {
                _cts = new CancellationTokenSource();
            }

            // An open socket is closed first, with _disconnected raised so its read loop does not
            // reconnect. A failed close ends the call without opening a new socket.
            if (_webSocketClient?.State == WebSocketState.Open)
            {
                try
                {
                    _disconnected = true;
                    await _webSocketClient.CloseAsync(WebSocketCloseStatus.NormalClosure, "Normal Closure",
                        _cts.Token);
                    _loggerService.Info(1, Tag, "opened socket closed");
                }
                catch (TaskCanceledException)
                {
                }
                catch (Exception e)
                {
                    _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                    return;
                }
                finally
                {
                    // Cleared in every case, including the failed-close return, so a later read
                    // error can reconnect again.
                    _disconnected = false;
                }
            }

            try
            {
                // A fresh client is made per attempt, since a ClientWebSocket cannot be connected
                // a second time.
                _webSocketClient = new ClientWebSocket();
                _webSocketClient.Options.SetRequestHeader("Authorization", "Bearer " + AccessToken);
                var tempIds = "";
                foreach (var id in ids)
                {
                    tempIds = tempIds + "&target=" + id.RegistrationId;
                }

                // Example: Url "U" with registrations a and b gives "U?&target=a&target=b". With
                // no ids it gives "U?".
                var connectionString = Url + "?" + tempIds;
                await _webSocketClient.ConnectAsync(new Uri(connectionString), _cts.Token);
                // Active is reported before updateDatabaseUrlCallback runs. An exception from that
                // callback is not caught by the handlers below and reaches the caller.
                _connectionStatusCallback(Ids, DNAWebSocketStatus.Active);
                _loggerService.Info(1, Tag, "socket opened");

                if (updateDatabaseUrlCallback != null)
                {
                    await updateDatabaseUrlCallback();
                }
            }

            catch (TaskCanceledException)
            {
                _connectionStatusCallback(Ids, DNAWebSocketStatus.Failed);
            }
            catch (WebSocketException ce)
            {
                // Only a handshake answered with HTTP 401 leads to a token refresh. Any other
                // WebSocketException is logged and reported as Failed.
                if (ce.InnerException is WebException webException)
                {
                    if (webException.Response is HttpWebResponse httpWebResponse)
                    {
                        if (httpWebResponse.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            // The callback gets this service and returns whether to retry. On true
                            // the connect is repeated with the current AccessToken and
                            // RefreshToken properties. On false the call ends without reporting
                            // Failed.
                            if (await updateTokensCallback.Invoke(this))
                            {
                                await ConnectToServerAsync(dcsSocketId, ids, AccessToken, RefreshToken, BaseUrl,
                                    messageReadCallback, updateTokensCallback,
                                    null);
                            }

                            return;
                        }
                    }
                }

                _loggerService.Error(Tag, ExceptionUtil.GetMessage(ce));
                _connectionStatusCallback(Ids, DNAWebSocketStatus.Failed);
                return;
            }

            try
            {
                // Captured so the loop can tell when a later connect has replaced the socket.
                var socket = _webSocketClient;
                // StartNew with an async lambda yields a Task<Task>, and awaiting it waits only
                // for the outer task. This method therefore returns once the loop reaches its
                // first pending receive, while the loop keeps running.
                await Task.Factory.StartNew(async () =>
                {
                    // Ends once another connect has put a new socket in place. A completed
                    // ReadMessage just starts the next read.
                    while (socket == _webSocketClient)
                    {
                        try
                        {
                            await ReadMessage(messageReadCallback);
                        }
                        catch (Exception e)
                        {
                            // A read error reconnects only when no deliberate close is under way
                            // and this loop's socket is still current. The nested connect starts
                            // its own loop, so this one ends.
                            if (!_disconnected && socket == _webSocketClient)
                            {
                                await ConnectToServerAsync(dcsSocketId, ids, AccessToken, RefreshToken, BaseUrl,
                                    messageReadCallback, updateTokensCallback,
                                    null);
                                break;
                            }

                            _loggerService.Error("WebsocketNotificationService-SocketClosed",
                                ExceptionUtil.GetMessage(e));
                            break;
                        }
                    }
                }, _cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception e)
            {
                _connectionStatusCallback(Ids, DNAWebSocketStatus.Failed);
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
            }
        }

        public async Task SendMessage(WssRequestMessage message)
        {
            var content = JsonConvert.SerializeObject(message);
            var requestBytes = Encoding.UTF8.GetBytes(content);
            var buffer = new ArraySegment<byte>(requestBytes);
            try
            {
                // Sent as one complete UTF-8 text frame. Any exception is logged and not rethrown.
                await _webSocketClient.SendAsync(buffer, WebSocketMessageType.Text, true, _cts.Token);
            }
            catch (Exception e)
            {
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
            }
        }

        private async Task ReadMessage(Action<IWebsocketNotificationService, string> messgeReceiveCallback)
        {
            // The text of each frame goes to the callback as soon as it is read, so a message
            // longer than 4096 bytes arrives as several calls. A non-text frame, such as a close,
            // ends the read without a callback.
            var buffer = new ArraySegment<byte>(new byte[4096]);
            WebSocketReceiveResult received;
            do
            {
                received = await _webSocketClient.ReceiveAsync(buffer, _cts.Token);
                if (received.MessageType != WebSocketMessageType.Text)
                {
                    break;
                }

                var requestBytes = buffer.Skip(buffer.Offset).Take(received.Count).ToArray();
                var message = Encoding.UTF8.GetString(requestBytes);

                messgeReceiveCallback(this, message);
            } while (!received.EndOfMessage);
        }

        /// <summary>
        /// Only stores the values. The next connect or retry reads AccessToken for its
        /// Authorization header.
        /// </summary>
        public void UpdateTokens(string refreshToken, string accessToken)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
        }

        /// <summary>
        /// Takes effect on the next connect. An open socket stays on its old URL.
        /// </summary>
        public void ChangeUrl(string url)
        {
            Url = url;
        }
    }
}
