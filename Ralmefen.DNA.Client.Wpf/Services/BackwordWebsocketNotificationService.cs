/*
 * Wraps a WebSocket4Net client that pushes notifications for a set of registration ids.
 * ConnectToServerAsync first stores the tokens and callbacks, closes any open socket and builds a
 * URL with one target parameter per id. It then opens the socket with a Bearer header on a worker
 * task. The socket's events update IsConnected and IsConnecting, report status through the
 * constructor's callback and forward message text to the read callback. An error whose message
 * contains "401" runs the token callback, and a true result triggers a reconnect with the stored
 * values.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common;
using WebSocket4Net;
using Ralmefen.DNA.Common.Models;
using System.Threading;
using SuperSocket.ClientEngine;
using System.Security.Authentication;
using System.Windows;
using Windows.Networking.Connectivity;
using Windows.Storage.Streams;
using System.Net.Sockets;

namespace Ralmefen.DNA.Client.Wpf.Services
{
    public class BackwordWebsocketNotificationService : IWebsocketNotificationService
    {
        /// <summary>
        /// Created anew by each ConnectToServerAsync and set to null by DisconnectAsync.
        /// </summary>
        private WebSocket _webSocketClient;
        /// <summary>
        /// Created on the first connect and then reused; its token is passed only to the teardown
        /// task in DisconnectAsync.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Receives the current Ids with Connected or Closed from the socket's Opened and Closed
        /// handlers.
        /// </summary>
        private Action<List<SimpleSocketConnectionModel>, DNAWebSocketStatus> _connectionStatusCallback;
        private Action<IWebsocketNotificationService, string> _messageReadCallback;
        /// <summary>
        /// Called on a 401 error. When it returns true, the reconnect reads AccessToken and
        /// RefreshToken after the call, so tokens changed during it (for example through
        /// UpdateTokens) are used.
        /// </summary>
        private Func<IWebsocketNotificationService, Task<bool>> _updateTokensCallback;
        /// <summary>
        /// Run without awaiting after each open when set. The 401 reconnect passes null, so it does
        /// not run after that reconnect.
        /// </summary>
        private Func<Task> _updateDatabaseUrlCallback;
        private readonly ILoggerService _loggerService;
        private const string Tag = "WebsocketNotificationService";

        public string Url { get; private set; }

        public List<SimpleSocketConnectionModel> Ids { get; set; }

        public string AccessToken { get; private set; }
        public string RefreshToken { get; private set; }
        public string BaseUrl { get; private set; }

        public int TokenRetryCount { get; set; }

        public BackwordWebsocketNotificationService(ILoggerService loggerService, string url, Action<List<SimpleSocketConnectionModel>, DNAWebSocketStatus> connectionStatusCallback)
        {
            _loggerService = loggerService;
            _connectionStatusCallback = connectionStatusCallback;
            Url = url;
        }

        public bool IsConnected { get; private set; }

        public bool IsConnecting { get; private set; }

        /// <summary>
        /// Returns at once unless connected. Otherwise, on a worker task, it closes the client,
        /// removes the Opened, Closed and MessageReceived handlers, disposes the client, clears it
        /// and resets both flags. Failures are logged, not thrown.
        /// </summary>
        public async Task DisconnectAsync()
        {
            if (!IsConnected)
            {
                return;
            }

            try
            {
                await Task.Factory.StartNew(() =>
                {
                    _webSocketClient.Close();
                    _webSocketClient.Opened -= SocketOpened;
                    _webSocketClient.Closed -= SocketClosed ;            
                    _webSocketClient.MessageReceived -= MessageReceived;
                    _webSocketClient.Dispose();
                    _webSocketClient = null;
                    IsConnected = false;
                    IsConnecting = false;
                }, _cts.Token);
                _loggerService.Debug(Tag, "socket closed");
            }
            catch (TaskCanceledException e)
            {
                //No need to throw TaskCanceledException as this was requested.
            }
            catch (Exception ex)
            {
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(ex));
            }

        }

        /// <summary>
        /// Passes the raw message text to the read callback stored by the latest
        /// ConnectToServerAsync.
        /// </summary>
        private void MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            _loggerService.Info(3, Tag, "Socket received a message");
            _messageReadCallback.Invoke(this, e.Message);
        }

        /// <summary>
        /// Clears both flags and reports Closed with the current Ids.
        /// </summary>
        private void SocketClosed(object sender, EventArgs e)
        {
            _loggerService.Info(3, Tag, "Socket closed");
            IsConnected = false;
            IsConnecting = false;
            _connectionStatusCallback.Invoke(Ids, DNAWebSocketStatus.Closed);
        }

        /// <summary>
        /// Marks the service connected, reports Connected, then starts the database URL callback
        /// without awaiting it.
        /// </summary>
        private void SocketOpened(object sender, EventArgs e)
        {          
            _loggerService.Info(3, Tag, "Socket opened");
            IsConnected = true;
            IsConnecting = false;
            _connectionStatusCallback.Invoke(Ids, DNAWebSocketStatus.Connected);
            _updateDatabaseUrlCallback?.Invoke();          
        }
        
        /// <summary>
        /// The arguments are stored before any socket work so that the event handlers and the 401
        /// retry can reuse them; dcsSocketId is used only in the log line.
        /// </summary>
        public async Task ConnectToServerAsync(string dcsSocketId, List<SimpleSocketConnectionModel> ids, string accessToken, string refreshToken, string baseUrl, Action<IWebsocketNotificationService, string> messageReadCallback, Func<IWebsocketNotificationService, Task<bool>> updateTokensCallback, Func<Task> updateDatabaseUrlCallback)
        {
            Ids = ids;
            AccessToken = accessToken;
            RefreshToken = refreshToken;
            BaseUrl = baseUrl;
            _messageReadCallback = messageReadCallback;
            _updateTokensCallback = updateTokensCallback;
            _updateDatabaseUrlCallback = updateDatabaseUrlCallback;
            // Logs dcsSocketId and then each RegistrationId with a leading comma: for id "s1" and
            // ids a and b, the line is "s1,,a,b".
            _loggerService.Info(3, Tag, dcsSocketId + "," + ids.Aggregate("", (i, j) => i + "," + j.RegistrationId));

            if (_cts == null)
            {
                _cts = new CancellationTokenSource();
            }

            // An open socket is closed first. If that close throws, the error is logged and the
            // method returns without reconnecting.
            if (IsConnected)
            {
                try
                {
                    await Task.Factory.StartNew(() => { _webSocketClient.Close(); });
                    _loggerService.Debug(Tag, "opened socket closed");
                    
                }
                catch (TaskCanceledException e)
                {
                    //No need to throw TaskCanceledException as this was requested.
                }
                catch (Exception ex)
                {
                    _loggerService.Error(Tag, ExceptionUtil.GetMessage(ex));
                    return;
                }
            }

            try
            {

                string query = "";
                // Each id adds a target pair, so ids a and b give Url?&target=a&target=b, and an
                // empty list gives just Url?.
                foreach (SimpleSocketConnectionModel socketId in ids)
                {
                    query += "&target=" + socketId.RegistrationId ;
                }

                var socketUrl = Url + "?" + ""  + query;

                var headers = new List<KeyValuePair<string, string>>();
                headers.Add(new KeyValuePair<string, string>("Authorization", "Bearer " + AccessToken));
                // The access token goes only into the Authorization header; the other constructor
                // arguments are passed as empty, null or none.
                _webSocketClient = new WebSocket(socketUrl, string.Empty, null, headers, string.Empty, string.Empty, WebSocketVersion.None, null, SslProtocols.None, 0);
                
                _webSocketClient.Error += SocketError;
                _webSocketClient.Opened += SocketOpened;
                _webSocketClient.Closed += SocketClosed;
                _webSocketClient.MessageReceived += MessageReceived;
                
                // Set before Open so callers can see a connection in progress; the Opened, Closed
                // and Error handlers clear it.
                IsConnecting = true;
                // Open runs on a worker task. The debug line after it records only that Open
                // returned, because the Opened event is what sets IsConnected.
                await Task.Factory.StartNew(() => {_webSocketClient.Open();});

                _loggerService.Debug(Tag, "socket opened");

            }
            catch (TaskCanceledException e)
            {
                //No need to throw TaskCanceledException as this was requested.
                IsConnecting = false;
            }
            catch (Exception ex)
            {
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(ex));
                IsConnecting = false;
            }
        }

        /// <summary>
        /// An async void event handler. Every error clears IsConnecting, but only a message
        /// containing "401" leads to a token refresh. If that refresh returns true, it reconnects
        /// with the stored Ids, tokens and callbacks, passing null for dcsSocketId and the database
        /// URL callback.
        /// </summary>
        private async void SocketError(object sender, ErrorEventArgs e)
        {
            var ex = e.Exception.GetType();
            IsConnecting = false;
            if (e.Exception?.Message.Contains("401") ?? false)
            {
                if (await _updateTokensCallback.Invoke(this))
                {
                    await ConnectToServerAsync(null, Ids, AccessToken, RefreshToken, BaseUrl, _messageReadCallback, _updateTokensCallback, null);
                }
            }
        }

        /// <summary>
        /// Serializes the message with Json.NET and sends it on a worker task; send failures are
        /// logged and not thrown.
        /// </summary>
        public async Task SendMessage(WssRequestMessage message)
        {
            var messageString = JsonConvert.SerializeObject(message);

            try
            {
                await Task.Run(() =>
                {
                    _webSocketClient.Send(messageString);
                });
            }
            catch (Exception e)
            {
                _loggerService.Error(Tag, ExceptionUtil.GetMessage(e));
            }
           
        }

        /// <summary>
        /// Only replaces the stored tokens. An open socket keeps the header it was opened with, and
        /// the new access token takes effect on the next connect.
        /// </summary>
        public void UpdateTokens(string refreshToken, string accessToken)
        {
            AccessToken = accessToken;
            RefreshToken = refreshToken;
        }

        /// <summary>
        /// Takes effect on the next ConnectToServerAsync, which builds the socket URL from Url.
        /// </summary>
        public void ChangeUrl(string url)
        {
            Url = url;
        }
    }
}
