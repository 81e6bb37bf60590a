/*
 * Chooses a WebSocket notification implementation by Windows version. Below 10 it returns the
 * WebSocket4Net-based BackwordWebsocketNotificationService, and otherwise it returns
 * WebsocketNotificationService, each built with the caller's logger, URL and status callback.
 */
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Common.DCS;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;
using System;
using System.Collections.Generic;

namespace Ralmefen.DNA.Client.Wpf.Services
{
    public class WpfWebSocketNotificationServiceFactory : IWebsocketNotificationServiceFactory
    {
        private readonly IDeviceService _deviceService;
        private readonly ILoggerService _loggerService;

        public WpfWebSocketNotificationServiceFactory(IDeviceService deviceService,ILoggerService loggerService)
        {
            _deviceService = deviceService;
            _loggerService = loggerService;
        }
        /// <summary>
        /// The logger argument is handed to the created service, while the factory's injected
        /// logger records which implementation was chosen. For example, a version code of 6 takes
        /// the first branch, and 10 or above takes the second.
        /// </summary>
        public IWebsocketNotificationService GetService(ILoggerService loggerService, string urlString, Action<List<SimpleSocketConnectionModel>, DNAWebSocketStatus> connectionStatusCallback)
        {
            if (_deviceService.GetOSVersionCode() < 10)
            {
                _loggerService.Info(3, "SocketFactory", "Not Win10, using WebSocket4Net");
                return new BackwordWebsocketNotificationService(loggerService, urlString, connectionStatusCallback);
            }
            else
            {
                _loggerService.Info(3, "SocketFactory", "Win10, using WebSocketClient");
                return new WebsocketNotificationService(loggerService, urlString, connectionStatusCallback);
            }
        }


    }
}
