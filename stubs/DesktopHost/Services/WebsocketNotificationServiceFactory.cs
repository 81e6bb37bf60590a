// Stand-in for the WPF head's WpfWebSocketNotificationServiceFactory (001 Services): the Windows 10 branch only,
// 004's WebsocketNotificationService (System.Net.WebSockets); the WebSocket4Net branch for older Windows is left out.
using System;
using System.Collections.Generic;
using Ralmefen.DNA.Common.DCS;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.DesktopHost.Services
{
    public class WebsocketNotificationServiceFactory : IWebsocketNotificationServiceFactory
    {
        private readonly ILoggerService _loggerService;

        public WebsocketNotificationServiceFactory(ILoggerService loggerService)
        {
            _loggerService = loggerService;
        }

        public IWebsocketNotificationService GetService(ILoggerService loggerService, string urlString, Action<List<SimpleSocketConnectionModel>, DNAWebSocketStatus> connectionStatusCallback)
        {
            _loggerService.Info(3, "SocketFactory", "Win10, using WebSocketClient");
            return new WebsocketNotificationService(loggerService, urlString, connectionStatusCallback);
        }
    }
}
