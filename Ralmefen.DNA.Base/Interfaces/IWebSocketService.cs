/*
 * A socket connection opened under an id, whose incoming messages are handed as strings to
 * messageReadCallback.
 */
using System;
using System.Threading.Tasks;

namespace Ralmefen.DNA.Base.Interfaces
{
    public interface IWebSocketService
    {
        bool IsConnected { get; }
        Task ConnectToServerAsync(string id, Action<string> messageReadCallback);
        Task DisconnectAsync();
    }
}
