/*
 * Creates a notification socket service for one URL, given a logger and a status callback.
 */
using System.Collections.Generic;
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.Common.Interfaces
{
    public interface IWebsocketNotificationServiceFactory
    {
        IWebsocketNotificationService GetService(ILoggerService loggerService, string urlString,
            System.Action<List<SimpleSocketConnectionModel>, DNAWebSocketStatus> connectionStatusCallback);
    }
}
