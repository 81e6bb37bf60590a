/*
 * Keeps a single ClientWebSocket, opens it with an id in the query string, and passes each
 * received text frame, decoded as UTF-8, to a caller-supplied callback from a long-running read
 * loop. One CancellationTokenSource, created on the first connect, is shared by the connect, close
 * and receive calls. Connecting again closes an open socket before a new client replaces the old
 * one, and DisconnectAsync acts only on the current client.
 */
using System;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base.Services
{
    public class WebSocketService : IWebSocketService
    {
        /// <summary>
        /// Replaced on every connect attempt, so IsConnected and DisconnectAsync always act on the
        /// newest client.
        /// </summary>
        private ClientWebSocket _webSocketClient;

        #region private variables
        private readonly ILoggerService _loggerService;
        private const string Tag = "WebSocketService";
        /// <summary>
        /// Created only when null and never replaced here, so every connect, close and receive uses
        /// the same token.
        /// </summary>
        private CancellationTokenSource _cts;
        #endregion

        public WebSocketService(ILoggerService loggerService)
        {
            _loggerService = loggerService;
        }

        #region IServices implementation

        public bool IsConnected => _webSocketClient?.State == WebSocketState.Open;

        public async Task DisconnectAsync()
        {
            // Returns early when no client exists or a close has already started or finished, so
            // CloseAsync is only tried on a socket in one of the remaining states.
            if (_webSocketClient == null ||
                _webSocketClient.State == WebSocketState.Closed ||
                _webSocketClient.State == WebSocketState.CloseSent ||
                _webSocketClient.State == WebSocketState.CloseReceived ||
                _webSocketClient.State == WebSocketState.Aborted)
            {
                return;
            }

            try
            {
                // _cts is assigned before any client is created, so it is set whenever a client
                // exists at this point.
                await _webSocketClient.CloseAsync(WebSocketCloseStatus.NormalClosure, "Normal Closure", _cts.Token);
                _loggerService.Debug(Tag, "socket closed");
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                _loggerService.Error(Tag, ex.GetMessage());
            }
        }

        public async Task ConnectToServerAsync(string id, Action<string> messageReadCallback)
        {
            if (_cts == null)
            {
                _cts = new CancellationTokenSource();
            }

            // If closing the old socket fails with anything other than cancellation, the method
            // stops here and no new client is made.
            if (_webSocketClient?.State == WebSocketState.Open)
            {
                try
                {
                    await _webSocketClient.CloseAsync(WebSocketCloseStatus.NormalClosure, "Normal Closure", _cts.Token);
                    _loggerService.Debug(Tag, "opened socket closed");
                }
                catch (TaskCanceledException)
                {
                }
                catch (Exception ex)
                {
                    _loggerService.Error(Tag, ex.GetMessage());
                    return;
                }
            }

            try
            {
                _webSocketClient = new ClientWebSocket();
                await _webSocketClient.ConnectAsync(new Uri($"api/channel/connect?id={id}"), _cts.Token);
                _loggerService.Debug(Tag, "socket opened");
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                _loggerService.Error(Tag, ex.GetMessage());
                return;
            }

            try
            {
                // StartNew with an async lambda returns a nested task; awaiting it waits only
                // until the loop first yields. This method therefore returns while reading goes
                // on, and errors raised inside the loop do not reach these catch blocks.
                await Task.Factory.StartNew(
                    async () =>
                    {
                        await ReadMessage(messageReadCallback);
                    },
                    _cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                _loggerService.Error(Tag, ex.GetMessage());
            }
        }
        #endregion

        #region message read handlers

        private async Task ReadMessage(Action<string> messgeReceiveCallback)
        {
            // One 4096-byte buffer is reused for every receive, so each callback call carries the
            // bytes of a single receive, at most 4096.
            var buffer = new ArraySegment<byte>(new byte[4096]);

            WebSocketReceiveResult result;

            do
            {
                result = await _webSocketClient.ReceiveAsync(buffer, _cts.Token);

                // A binary or close frame ends the loop, and only another connect starts a new
                // one.
                if (result.MessageType != WebSocketMessageType.Text)
                {
                    break;
                }

                var messageBytes = buffer.Skip(buffer.Offset).Take(result.Count).ToArray();
                var message = Encoding.UTF8.GetString(messageBytes);

                messgeReceiveCallback.Invoke(message);
            }
            while (_webSocketClient.State == WebSocketState.Open);
        }
        #endregion
    }
}
