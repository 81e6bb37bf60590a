// Stand-in for the Ralmefen authentication server's DCS websocket channel (plain stand-in): `api/channel/connect`
// with a bearer DCS access token and `target` registration ids; pushes events (DNA_START_LOGON) to the targets and
// takes the app's UPDATE_CONN_INFO / UPDATE_ACCESS_TOKEN messages.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace AuthServer;

public class ChannelHub
{
    class Connection
    {
        public WebSocket Socket;
        public HashSet<string> Targets = new();
        public readonly SemaphoreSlim SendLock = new(1, 1);
    }

    readonly List<Connection> _connections = new();

    public async Task Accept(HttpContext context, Store store)
    {
        var bearer = context.Request.Headers.Authorization.ToString();
        var token = bearer.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? bearer[7..].Trim() : null;
        var connection = new Connection();
        lock (store.Lock)
        {
            if (!context.WebSockets.IsWebSocketRequest || store.RegistrationByAccessToken(token) == null)
            {
                context.Response.StatusCode = context.WebSockets.IsWebSocketRequest ? 401 : 400;
                return;
            }
            connection.Targets = Known(store, context.Request.Query["target"]);
        }
        connection.Socket = await context.WebSockets.AcceptWebSocketAsync();
        lock (_connections) _connections.Add(connection);
        Console.WriteLine($"[channel] connected for {string.Join(",", connection.Targets)}");
        try
        {
            var buffer = new byte[16 * 1024];
            while (connection.Socket.State == WebSocketState.Open)
            {
                var text = new StringBuilder();
                WebSocketReceiveResult received;
                do
                {
                    received = await connection.Socket.ReceiveAsync(buffer, context.RequestAborted);
                    text.Append(Encoding.UTF8.GetString(buffer, 0, received.Count));
                } while (!received.EndOfMessage);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await connection.Socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "closed", CancellationToken.None);
                    break;
                }
                var reply = Handle(store, connection, JsonNode.Parse(text.ToString()));
                if (reply != null) await Send(connection, reply);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException or System.Text.Json.JsonException)
        {
        }
        finally
        {
            lock (_connections) _connections.Remove(connection);
        }
    }

    /// <summary>Answers an app message; null when it is accepted silently, an error 800 when its token is not valid.</summary>
    static JsonObject Handle(Store store, Connection connection, JsonNode message)
    {
        lock (store.Lock)
        {
            if (store.RegistrationByAccessToken(Json.Str(message, "accessToken")) == null)
            {
                return new JsonObject { ["error"] = 800, ["message"] = "access token not valid" };
            }
            switch (Json.Str(message, "msgType"))
            {
                case "UPDATE_CONN_INFO":
                    lock (connection.Targets)
                    {
                        connection.Targets.UnionWith(Known(store, (Json.Get(message, "adds") as JsonArray)?.Select(i => i?.GetValue<string>())));
                        connection.Targets.ExceptWith((Json.Get(message, "removals") as JsonArray)?.Select(i => i?.GetValue<string>()) ?? Array.Empty<string>());
                    }
                    return null;
                case "UPDATE_ACCESS_TOKEN":
                    return null;
                default:
                    return new JsonObject { ["error"] = 1, ["message"] = "unknown msgType" };
            }
        }
    }

    static HashSet<string> Known(Store store, IEnumerable<string> targets) =>
        (targets ?? Array.Empty<string>()).Where(i => i != null && store.Registrations.ContainsKey(i)).ToHashSet();

    /// <summary>Sends an event to every connection serving the target; returns how many got it.</summary>
    public async Task<int> Push(string target, string eventType, string data)
    {
        var message = new JsonObject
        {
            ["error"] = 0, ["target"] = target, ["eventType"] = eventType,
            ["createdOn"] = DateTimeOffset.UtcNow.ToString("o"), ["data"] = data,
        };
        List<Connection> receivers;
        lock (_connections) receivers = _connections.Where(i => { lock (i.Targets) return i.Targets.Contains(target); }).ToList();
        var count = 0;
        foreach (var connection in receivers)
        {
            try
            {
                await Send(connection, message);
                count++;
            }
            catch (WebSocketException)
            {
            }
        }
        return count;
    }

    static async Task Send(Connection connection, JsonObject message)
    {
        await connection.SendLock.WaitAsync();
        try
        {
            await connection.Socket.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            connection.SendLock.Release();
        }
    }
}
