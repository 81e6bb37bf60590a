/*
 * A recording interface fake and a test of the web-socket notification path. ProxyFake extends
 * DispatchProxy: each call is logged with its method name and arguments, and the handler's
 * non-null answer wins; otherwise the return type's default comes back. The test wires
 * WssNotificationCollection to fakes, catches the message callback it passes to
 * ConnectToServerAsync, and pushes two server messages through it. The first, a logon start, must
 * become a LoginRequest and a stored notification; the second, a completion, must remove that
 * notification by its passBack key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;
using Xunit;

namespace Ralmefen.DNA.Base.Tests.BaseServices
{
    /// <summary>
    /// Interface fake: records each call and answers through a handler, else with the return type's
    /// default (completed tasks included).
    /// </summary>
    public class ProxyFake : DispatchProxy
    {
        /// <summary>
        /// Receives the member name and the arguments; returning null means "use the default".
        /// </summary>
        public Func<string, object[], object> Handler;
        /// <summary>
        /// Locked on write, because proxied calls may come from background threads; readers get the
        /// live list.
        /// </summary>
        public readonly List<(string Name, object[] Args)> Calls = new List<(string, object[])>();

        public static T Create<T>(Func<string, object[], object> handler = null)
        {
            // DispatchProxy.Create builds an instance that is both T and ProxyFake, hence the cast
            // through object.
            var fake = DispatchProxy.Create<T, ProxyFake>();
            ((ProxyFake)(object)fake).Handler = handler;
            return fake;
        }

        /// <summary>
        /// Throws InvalidCastException for an object that is not a ProxyFake.
        /// </summary>
        public static List<(string Name, object[] Args)> CallsOf(object fake) => ((ProxyFake)fake).Calls;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            lock (Calls) Calls.Add((method.Name, args));
            var result = Handler?.Invoke(method.Name, args);
            // A handler cannot force null for a value type: null always falls through to the
            // defaults below.
            if (result != null) return result;
            var type = method.ReturnType;
            if (type == typeof(Task)) return Task.CompletedTask;
            // Task<T> gets an already completed task holding default(T), built by reflection
            // because T is known only at run time.
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                var inner = type.GetGenericArguments()[0];
                return typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(inner)
                    .Invoke(null, new[] { inner.IsValueType ? Activator.CreateInstance(inner) : null });
            }
            // typeof(void) counts as a value type but cannot be instantiated, so void methods
            // return null.
            return type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
        }
    }

    public class WssNotificationTests
    {
        [Fact]
        public async Task PushedStartLogonBecomesLogonRequestAndCompletionRemovesIt()
        {
            Action<IWebsocketNotificationService, string> push = null;
            var connected = false;
            var socket = ProxyFake.Create<IWebsocketNotificationService>((name, args) =>
            {
                // The sixth argument is kept as the callback that delivers server messages.
                if (name == "ConnectToServerAsync") { push = (Action<IWebsocketNotificationService, string>)args[5]; connected = true; }
                if (name == "get_IsConnected") return connected;
                return null;
            });
            // Every factory call returns the same socket fake.
            var factory = ProxyFake.Create<IWebsocketNotificationServiceFactory>((name, args) => socket);
            var platform = ProxyFake.Create<IPlatformService>((name, args) =>
            {
                // Main-thread work runs inline on the calling thread.
                if (name == "BeginInvokeOnMainThread") ((Action)args[0])();
                return null;
            });
            var database = ProxyFake.Create<ILocalDatabaseService>();
            var collection = new WssNotificationCollection(platform, ProxyFake.Create<ILoggerService>(), ProxyFake.Create<IRestService>(),
                ProxyFake.Create<IEncryptionKeyService>(), database, factory);
            var received = new TaskCompletionSource<LoginRequest>();
            collection.SetMessageCallback(r => received.TrySetResult(r));

            collection.UpdateConnections(new[] { new WssUrlItem { DcsUrl = "https://dcs.local/", DNARegistrationId = "reg-1", AccessToken = "a" } }, (ids, status) => { });
            // Connecting may happen in the background, so wait up to about two seconds for the
            // callback.
            for (var i = 0; push == null && i < 100; i++) await Task.Delay(20);
            var logon = new { sid = "sid-9", app = "Portal", sso = "http://127.0.0.1/sso/v1", userId = "u1", passBack = "pb-1", tokenAssignmentId = "ta-3" };
            // The envelope targets reg-1 and carries the logon as a nested JSON string in data.
            push(socket, JsonConvert.SerializeObject(new { error = 0, eventType = "DNA_START_LOGON", target = "reg-1", data = JsonConvert.SerializeObject(logon) }));
            var request = await received.Task.WaitAsync(TimeSpan.FromSeconds(5));
            // The completion names pb-1 in passBacks, the key the first message stored.
            push(socket, JsonConvert.SerializeObject(new { error = 0, eventType = "DNA_START_LOGON", data = JsonConvert.SerializeObject(new { verificationCompleted = "true", passBacks = "pb-1" }) }));
            // Nothing here awaits the removal, so a short pause lets it finish.
            await Task.Delay(200);

            var connect = ProxyFake.CallsOf(socket).First(c => c.Name == "ConnectToServerAsync").Args;
            // One connection was opened, for the single registration.
            Assert.Equal("reg-1", ((List<SimpleSocketConnectionModel>)connect[1]).Single().RegistrationId);
            Assert.Equal(("Portal", "sid-9", "http://127.0.0.1/sso/v1", "u1", "ta-3"), (request.AppName, request.Sid, request.SsoUrl, request.UserId, request.TokenAssignmentId));
            Assert.True(request.ShowLogonRequest);
            var stored = (LoginNotificationItem)ProxyFake.CallsOf(database).Single(c => c.Name == "AddLoginNotification").Args[0];
            Assert.Equal("pb-1", stored.KeyValue);
            Assert.Equal("pb-1", ProxyFake.CallsOf(database).Single(c => c.Name == "RemoveLoginNotificationByKey").Args[0]);
        }
    }
}
