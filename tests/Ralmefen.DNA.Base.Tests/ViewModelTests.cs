/*
 * Integration tests that drive view models resolved from the container against a local database
 * and an HTTP listener on a free loopback port. Each test instance starts the listener, which
 * answers every request with canned JSON chosen by the end of the path and records the method, raw
 * URL and body in _seen. Every public non-generic Ralmefen.DNA interface in the IPlatformService
 * assembly, plus ILoggerService, is registered as a ProxyFake sharing one handler, so a value
 * written to a fake property can be read back through any fake. The collection attribute makes
 * xUnit run classes of the "container" collection one after another, not in parallel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using Ralmefen.DNA.Base.Enums;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Tests.BaseServices;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;
using Xunit;

namespace Ralmefen.DNA.Base.Tests.ViewModels
{
    /// <summary>
    /// View models resolved from the container BaseAppNavigation builds, with recording fakes for the
    /// platform-side services and an HttpListener on 127.0.0.1 answering the server calls.
    /// </summary>
    [Collection("container")]
    public class ViewModelTests : IDisposable
    {
        /// <summary>
        /// Answers the server calls; closed in Dispose.
        /// </summary>
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Every request the listener received, in arrival order. Serve adds to it from another
        /// thread, hence the lock there.
        /// </summary>
        private readonly List<(string Method, string Url, string Body)> _seen = new List<(string, string, string)>();
        /// <summary>
        /// Property bag shared by all fakes: setters store values here, getters read from here, and
        /// tests seed it directly.
        /// </summary>
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        private readonly string _host;
        private readonly IContainer _container;
        private readonly object _platform;
        /// <summary>
        /// What the next ScanQRCodeAsync call returns.
        /// </summary>
        private string _qrCode;
        /// <summary>
        /// Training progress the listener reports: trainToken raises it by one and resetToken sets
        /// it to 0.
        /// </summary>
        private int _progress;
        /// <summary>
        /// When set, the /dna endpoint answers with error 554 instead of success.
        /// </summary>
        private bool _deleteFails;

        public ViewModelTests()
        {
            // Port 0 lets the OS pick a free port; the probe is stopped at once so the
            // HttpListener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _host = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(_host + "/");
            _listener.Start();
            // Runs unawaited and ends when Dispose closes the listener.
            Task.Run(Serve);

            // The database connection and the text service are process-wide, so every test class gets
            // the same database folder and the texts the WPF head ships.
            var dataPath = typeof(LocalDatabaseServiceTests).GetField("DataPath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // One handler serves every fake, so its answer depends only on the member name.
            // dataPath was read above by reflection from a private static field of
            // LocalDatabaseServiceTests.
            object Handler(string name, object[] args)
            {
                if (name == "get_LocalDataPath") return dataPath;
                if (name == "GetTextFromFile")
                {
                    var file = Path.Combine(Resources(), (string)args[0]);
                    return Task.FromResult(File.Exists(file) ? File.ReadAllText(file) : null);
                }
                // A plain handler, so HTTP calls really go out to the listener.
                if (name == "GetHttpMessageHandler") return new HttpClientHandler();
                if (name == "ScanQRCodeAsync") return Task.FromResult(_qrCode);
                if (name == "GetAppVersion") return "1.0";
                // Encryption is the identity here: the input comes back unchanged.
                if (name is "GetEncryptDataForPlatform" or "GetDecryptDataForPlatform") return args[0];
                // Property setters arrive as set_ plus the name, with the value as the only
                // argument.
                if (name.StartsWith("set_")) { _props[name.Substring(4)] = args[0]; return null; }
                // An unset property gives null, which ProxyFake turns into the return type's
                // default.
                if (name.StartsWith("get_")) return _props.GetValueOrDefault(name.Substring(4));
                return null;
            }

            var builder = new ContainerBuilder();
            // ILoggerService sits in another assembly, so it is added by hand. The filter keeps
            // public, non-generic interfaces in Ralmefen.DNA namespaces, and DispatchProxy can
            // only proxy interfaces.
            var fakes = typeof(IPlatformService).Assembly.GetTypes().Concat(new[] { typeof(ILoggerService) })
                .Where(t => t.IsInterface && t.IsPublic && !t.IsGenericType && t.Namespace?.StartsWith("Ralmefen.DNA") == true);
            foreach (var type in fakes)
            {
                // The interface is known only at run time, so DispatchProxy.Create<T, TProxy>() is
                // found by reflection (two type parameters, no arguments) and closed over it.
                var fake = (object)typeof(DispatchProxy).GetMethod(nameof(DispatchProxy.Create), 2, Type.EmptyTypes)
                    .MakeGenericMethod(type, typeof(ProxyFake)).Invoke(null, null);
                ((ProxyFake)fake).Handler = Handler;
                builder.RegisterInstance(fake).As(type);
                // Kept so that PlatformCalls can read this fake's recorded calls.
                if (type == typeof(IPlatformService)) _platform = fake;
            }
            // Registration runs after the fakes are added, and the container it returns serves
            // every Resolve in these tests.
            _container = BaseAppNavigation.BaseRegisterServices(builder, PlatformType.WPF);
        }

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, which ends Serve.
        /// </summary>
        public void Dispose() => _listener.Close();

        private static string Resources([CallerFilePath] string path = null) =>
            Path.Combine(Path.GetDirectoryName(path), "..", "..", "Ralmefen.DNA.Client.Wpf", "Resources");

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // The exception after the listener closes is the loop's way out.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                lock (_seen) _seen.Add((ctx.Request.HttpMethod, ctx.Request.RawUrl, body));
                var path = ctx.Request.Url.AbsolutePath;
                // Default answer for any path not matched below: success with no result.
                var text = "{\"error\":0}";
                // Registration returns ids reg-1 and obj-1 and a DCS block pointing back at this
                // listener with tokens a1 and r1, which the first test expects to find stored on
                // the account.
                if (path.EndsWith("/registerDna"))
                    text = "{\"error\":0,\"result\":{\"id\":\"obj-1\",\"registrationId\":\"reg-1\",\"dcs\":{\"url\":\"" + _host + "/\",\"accessToken\":\"a1\",\"refreshToken\":\"r1\"}}}";
                if (path.EndsWith("/dna") && _deleteFails)
                    text = "{\"error\":554,\"message\":\"no such registration\"}";
                // Two samples are enough: progress counts trainToken calls since the last
                // resetToken, and training is fixed at 2.
                if (path.EndsWith("/trainToken") || path.EndsWith("/resetToken"))
                    text = "{\"error\":0,\"result\":{\"training\":2,\"progress\":" + (_progress = path.EndsWith("/trainToken") ? _progress + 1 : 0) + "}}";
                var bytes = Encoding.UTF8.GetBytes(text);
                // No status is set, so every reply is 200 with the JSON body. Write errors after a
                // client has gone are ignored.
                try { await ctx.Response.OutputStream.WriteAsync(bytes); ctx.Response.Close(); } catch { }
            }
        }

        /// <summary>
        /// The live list of calls on the platform fake. Read it after the awaited action has
        /// finished, or through Until.
        /// </summary>
        private List<(string Name, object[] Args)> PlatformCalls => ProxyFake.CallsOf(_platform);

        private static async Task Until(Func<bool> condition)
        {
            // Polls up to 200 times, 25 ms apart (about five seconds), then asserts, so a
            // condition that is never met fails the test.
            for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
            Assert.True(condition());
        }

        /// <summary>
        /// Each call gets a new ServerUserId. Both URLs point at this test's listener, and the
        /// access token a0 is later replaced by the server's a1.
        /// </summary>
        private AccountItem NewRegistration() => new AccountItem
        {
            BaseUrl = _host, DcsUrl = _host, SessionId = "session-1", ServerUserId = "user-" + Guid.NewGuid().ToString("N"), LoginId = "alice", AccessToken = "a0"
        };

        [Fact]
        public async Task AddEditAndDeleteAccount_RegistersStoresAndRemovesItHereAndOnTheServer()
        {
            var database = _container.Resolve<ILocalDatabaseService>();
            // NamedParameter hands the account to the view model's accountItem constructor
            // parameter.
            var create = _container.Resolve<AddOrEditAccountViewModel>(new NamedParameter("accountItem", NewRegistration()));
            // An account built by NewRegistration opens in create mode.
            Assert.False(create.IsEditMode);
            create.AccountName = "Work";

            await create.SaveAccountAsync();

            // Exactly one registration request must reach /dsc/api/register/registerDna.
            var register = _seen.Single(i => i.Url == "/dsc/api/register/registerDna");
            Assert.Contains("\"sessionId\":\"session-1\"", register.Body);
            var stored = await database.GetAccountById(create.AccountItem.AccountId);
            // The stored row carries the server's answer, not the token the test passed in.
            Assert.Equal(("Work", "reg-1", "a1", "r1"), (stored.AccountName, stored.DNARegistrationId, stored.AccessToken, stored.RefreshToken));
            Assert.Contains(PlatformCalls, c => c.Name == "NavigateToOnUI" && (Type)c.Args[0] == typeof(MasterViewModel));

            // The same view model, given the stored account, is in edit mode, and its save updates
            // the existing row.
            var edit = _container.Resolve<AddOrEditAccountViewModel>(new NamedParameter("accountItem", stored));
            Assert.True(edit.IsEditMode);
            edit.Description = "laptop";
            await edit.SaveAccountAsync();
            Assert.Equal("laptop", (await database.GetAccountById(stored.AccountId)).Description);

            await edit.DeleteAccountAsync();

            // Deletion calls the server with the registration id the server handed out at
            // registration.
            Assert.Contains(_seen, i => i.Method == "DELETE" && i.Url == "/sso/v1/authc/dna?registrationId=reg-1");
            Assert.Null(await database.GetAccountById(stored.AccountId));
            // A successful server delete leaves nothing queued in the to-delete list.
            Assert.DoesNotContain(await database.GetToDeleteAccounts(), i => i.AccountId == stored.AccountId);
        }

        [Fact]
        public async Task DeleteRefusedByTheServer_StaysQueuedForLater()
        {
            var database = _container.Resolve<ILocalDatabaseService>();
            var account = NewRegistration();
            account.AccountId = Guid.NewGuid();
            account.DNARegistrationId = "reg-9";
            Assert.True(await database.AddAccount(account));
            // Set after AddAccount, so only the DELETE call sees the error.
            _deleteFails = true;

            await _container.Resolve<AddOrEditAccountViewModel>(new NamedParameter("accountItem", account)).DeleteAccountAsync();

            // The local row goes even when the server refuses; the account stays queued with its
            // registration id.
            Assert.Null(await database.GetAccountById(account.AccountId));
            Assert.Contains(await database.GetToDeleteAccounts(), i => i.AccountId == account.AccountId && i.DNARegistrationId == "reg-9");
        }

        [Fact]
        public async Task AccountHome_SetsDefaultAndScansALoginCode()
        {
            var database = _container.Resolve<ILocalDatabaseService>();
            var account = NewRegistration();
            account.AccountId = Guid.NewGuid();
            account.AccountName = "Home";
            Assert.True(await database.AddAccount(account));
            // A different default in the property bag makes this account eligible to become the
            // default.
            _props["DefaultAccount"] = new AccountItem { AccountId = Guid.NewGuid(), AccountName = "Other" };
            var vm = _container.Resolve<AccountHomeViewModel>(new NamedParameter("accountItem", account));
            Assert.True(vm.SetAsDefaultEnabled);

            // The command runs without being awaited, so the test polls for its last visible
            // effect.
            vm.SetAsDefaultAccountCommand.Execute(null);

            await Until(() => PlatformCalls.Any(c => c.Name == "UpdateAccountsDetails"));
            // The default is stored as the account id string under DefaultAccountKey.
            Assert.Equal(account.AccountId.ToString(), (await database.GetKeyValueAsync(AccountHomeViewModel.DefaultAccountKey)).Value);
            Assert.False(vm.SetAsDefaultEnabled);

            // A login code is JSON with app, sid, sso and userId; the view model navigates to the
            // authentication page with a LoginRequest as the second argument.
            _qrCode = "{\"app\":\"Portal\",\"sid\":\"sid-7\",\"sso\":\"" + _host + "\",\"userId\":\"u1\"}";
            vm.ScanToLoginCommand.Execute(null);
            await Until(() => PlatformCalls.Any(c => c.Name == "NavigateToOnUI" && (Type)c.Args[0] == typeof(AppAuthenticationViewModel)));
            var request = (LoginRequest)PlatformCalls.Last(c => c.Name == "NavigateToOnUI").Args[1];
            Assert.Equal(("Portal", "sid-7", "u1"), (request.AppName, request.Sid, request.UserId));

            // Text that is not a login code leads to an alert instead of navigation.
            _qrCode = "not a login code";
            vm.ScanToLoginCommand.Execute(null);
            await Until(() => PlatformCalls.Any(c => c.Name == "DisplayAlertOnUI"));
        }

        [Fact]
        public async Task TrainKeystroke_SendsEachSampleUntilTheServerHasEnoughAndResets()
        {
            // The SSO url carries /sso/v1, which the request paths asserted below begin with.
            _container.Resolve<IAuthenticationService>().Initialize(new AuthcParameter { SsoUrl = _host + "/sso/v1", Sid = "sid-1" });
            var vm = _container.Resolve<TrainKeystrokeViewModel>(new NamedParameter("trainKeystrokeRequest",
                new TrainKeystrokeRequest { TokenId = "tok-1", PhraseText = "hi", TotalSteps = 2 }));
            Assert.True(vm.IsTrainingFreeText);

            // "ho" differs from the phrase "hi", so nothing is sent and only the error is set.
            vm.OpenText = "ho";
            await vm.TrainTokenAsyncUI();
            Assert.Equal(TextProvider.GetValue("typesense_text_mismatch"), vm.ErrorMessage);
            Assert.Empty(_seen);

            vm.AddOpenTextKeyItem(1, 72);
            vm.AddOpenTextKeyItem(2, 72);
            vm.AddOpenTextKeyItem(1, 13);
            vm.OpenText = "hi";
            await vm.TrainTokenAsyncUI();

            var sample = _seen.Single();
            Assert.Equal("/sso/v1/authc/trainToken?tokenId=tok-1", sample.Url);
            Assert.Contains("\"typeText\":\"hi\"", sample.Body);
            // The key data travels as a JSON string inside the body, hence the escaped quotes. The
            // entry with mode 2 for key 72 appears, and none for key 13.
            Assert.Contains("\\\"Mode\\\":2,\\\"Key\\\":72", sample.Body);
            Assert.DoesNotContain("\\\"Key\\\":13", sample.Body);
            // After the first sample the listener reports progress 1 of 2: step 1, still training,
            // and the text is cleared for the next sample.
            Assert.Equal((1, true, ""), (vm.CurrentStep, vm.IsTraining, vm.OpenText));

            vm.OpenText = "hi";
            await vm.TrainTokenAsyncUI();
            // The second sample brings progress to 2, equal to the training count, so training
            // stops and the page navigates back.
            Assert.False(vm.IsTraining);
            Assert.Contains(PlatformCalls, c => c.Name == "NavigateFromAsync");

            await vm.ResetTokenAsyncUI();
            Assert.Equal("/sso/v1/authc/resetToken?tokenId=tok-1", _seen.Last().Url);
            // Reset sets the listener's progress to 0, and the view model starts over at step 0.
            Assert.Equal((0, true), (vm.CurrentStep, vm.IsTraining));
        }

        [Fact]
        public void PinRules_NameEachFailureAndNeedAMatchingConfirmation()
        {
            // Built directly rather than resolved, so the request and the completion callback can
            // be passed in. PinCharacters "N,U" asks for a number and an uppercase letter.
            var vm = new PinValidationViewModel(_container.Resolve<ILoggerService>(), _container.Resolve<IAppStyles>(), _container.Resolve<IPlatformService>(),
                new PinValidationRequest { MinPinLength = 6, PinCharacters = "N,U", PinSequence = 3, Similarity = 2 }, () => Task.CompletedTask);

            // "abcdaaa" is long enough but has no number and no uppercase, the run abcd of 4 over
            // the limit 3, and aaa, three equal characters over the limit 2.
            vm.Pin.Value = "abcdaaa";
            Assert.False(vm.IsValidPin);
            // The sequence and adjacency messages end with their limits, ": 3" and ": 2".
            Assert.Equal(new[] { "must_contain_numbers", "must_contain_upper", "max_seq_length", "max_similar_adj_length" }
                .Select((key, i) => TextProvider.GetValue(key) + (i == 2 ? ": 3" : i == 3 ? ": 2" : "")), vm.Pin.Errors);
            // Of the five rule rows, only the first, which the value meets, is valid.
            Assert.Equal(new[] { true, false, false, false, false }, vm.ValidationRules.Select(i => i.IsValid));

            vm.Pin.Value = "Ab1x9Z";
            // The PIN itself passes every rule, so the only failure is the confirmation, which
            // lacks the last character.
            vm.ConfirmPin.Value = "Ab1x9";
            Assert.False(vm.IsValidPin);
            Assert.Empty(vm.Pin.Errors);
            Assert.Equal(TextProvider.GetValue("confirm_password_validation_error"), vm.ConfirmPin.FirstError);

            vm.ConfirmPin.Value = "Ab1x9Z";
            Assert.True(vm.IsValidPin);
        }
    }
}
