/*
 * Contract for managing many notification sockets: set a login-request callback, update
 * connections from URL items, and disconnect or refresh all.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ralmefen.DNA.Common.Models;

namespace Ralmefen.DNA.Common.Interfaces
{
    public interface IWssNotificationCollection
    {
        void SetMessageCallback(Action<LoginRequest> loginRequestReceivedCallback);
        void DisconnectAll();
        Task RefreshAll();

        void UpdateConnections(IEnumerable<WssUrlItem> wssUrlItems,
            Action<List<SimpleSocketConnectionModel>, DNAWebSocketStatus> statusUpdateCallback);
    }
}
