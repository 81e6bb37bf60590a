/*
 * Contract for one notification socket. It covers connect state, tokens, URLs, connect and
 * disconnect, sending, and a retry counter that callers may read and set.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.Common.Interfaces
{
    public interface IWebsocketNotificationService
    {
        List<SimpleSocketConnectionModel> Ids { get; set; }

        bool IsConnected { get; }

        bool IsConnecting { get; }
        string Url { get; }
        string AccessToken { get; }
        string RefreshToken { get; }
        string BaseUrl { get; }
        int TokenRetryCount { get; set; }


        void ChangeUrl(string url);
        void UpdateTokens(string refreshToken, string accessToken);
        /// <summary>
        /// The token callback returns whether to retry the connect. The URL callback may be null.
        /// </summary>
        Task ConnectToServerAsync(string dcsSocketId, List<SimpleSocketConnectionModel> ids, string accessToken,
            string refreshToken, string baseUrl, System.Action<IWebsocketNotificationService, string> messageReadCallback, System.Func<IWebsocketNotificationService, System.Threading.Tasks.Task<bool>> updateTokensCallback,
            System.Func<System.Threading.Tasks.Task> updateDatabaseUrlCallback);

        Task DisconnectAsync();
        Task SendMessage(WssRequestMessage message);
    }
}
