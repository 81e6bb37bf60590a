/*
 * Tests that drive AppAuthenticationViewModel through whole logons against an HttpListener on a
 * free loopback port, which answers the /authc calls. The constructor starts the listener and its
 * Serve loop. It then registers DispatchProxy fakes for the public, non-generic Ralmefen.DNA
 * interfaces of the Base assembly, plus the logger and encryption key services, and routes all of
 * their calls to one Handler before building the container. Serve records each request in _seen
 * and answers it through Answer, which follows the logon's position in _step over the _steps that
 * StartLogon sets. A test polls view model flags with Until, sets credentials, taps Continue, and
 * then checks the recorded requests and the platform fake's calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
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
using IO.Swagger.Model;
using Newtonsoft.Json.Linq;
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
    /// AppAuthenticationViewModel resolved from the container BaseAppNavigation builds and started as
    /// AppNavigation starts it (SetupWithParam, InitAsyncUI), against an HttpListener on 127.0.0.1
    /// that plays the server's /authc calls for the logon steps a test sets.
    /// </summary>
    [Collection("container")]
    public class AppAuthenticationTests : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Each request in arrival order, as last path segment, query and body. Serve fills it from
        /// pool threads while tests read it, so every access locks it.
        /// </summary>
        private readonly List<(string Name, NameValueCollection Query, string Body)> _seen = new List<(string, NameValueCollection, string)>();
        private readonly string _host;
        private readonly IContainer _container;
        private readonly object _platform;
        private readonly string _userId = "user-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// One array per logon step, holding the method names accepted at that step. _step is the
        /// zero-based index into it: userLogonProcedure resets it and each accepted verify advances
        /// it.
        /// </summary>
        private string[][] _steps;
        private int _step;
        /// <summary>
        /// Set by each sendOTP; an OTPoD verify must send back this code.
        /// </summary>
        private string _sentCode;

        public AppAuthenticationTests()
        {
            // Listening on port 0 lets the OS pick a free port, which is read and released for the
            // HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _host = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(_host + "/");
            _listener.Start();
            // Not awaited: the loop runs in the background until the listener is closed.
            Task.Run(Serve);

            // Reads the private static DataPath of LocalDatabaseServiceTests by reflection, so
            // both test classes use the same data folder.
            var dataPath = typeof(LocalDatabaseServiceTests).GetField("DataPath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Answers every faked member by name, with property getters arriving as get_ names;
            // any name not listed returns null.
            object Handler(string name, object[] args)
            {
                switch (name)
                {
                    case "get_LocalDataPath": return dataPath;
                    case "GetHttpMessageHandler": return new HttpClientHandler();
                    case "GetTextFromFile":
                        // Reads from the WPF head's Resources folder; a missing file gives a
                        // completed task whose result is null.
                        var file = Path.Combine(Resources(), (string)args[0]);
                        return Task.FromResult(File.Exists(file) ? File.ReadAllText(file) : null);
                    case "GetDecryptDataForPlatform":
                    // Both directions return the input unchanged, so stored values stay as
                    // written.
                    case "GetEncryptDataForPlatform": return args[0];
                    // Runs the action inline on the calling thread instead of posting it.
                    case "BeginInvokeOnMainThread": ((Action)args[0])(); return null;
                    default: return null;
                }
            }

            var builder = new ContainerBuilder();
            var fakes = typeof(IPlatformService).Assembly.GetTypes().Concat(new[] { typeof(ILoggerService), typeof(IEncryptionKeyService) })
                .Where(t => t.IsInterface && t.IsPublic && !t.IsGenericType && t.Namespace?.StartsWith("Ralmefen.DNA") == true);
            foreach (var type in fakes)
            {
                // DispatchProxy.Create is picked by generic arity 2 and no parameters, then made
                // generic at run time, because each interface type is known only while looping.
                var fake = (object)typeof(DispatchProxy).GetMethod(nameof(DispatchProxy.Create), 2, Type.EmptyTypes)
                    .MakeGenericMethod(type, typeof(ProxyFake)).Invoke(null, null);
                ((ProxyFake)fake).Handler = Handler;
                builder.RegisterInstance(fake).As(type);
                // Kept so PlatformCalls can read what the view model asked of the platform, such
                // as navigation.
                if (type == typeof(IPlatformService)) _platform = fake;
            }
            _container = BaseAppNavigation.BaseRegisterServices(builder, PlatformType.WPF);
        }

        /// <summary>
        /// Closing makes the pending GetContextAsync throw, which ends Serve.
        /// </summary>
        public void Dispose() => _listener.Close();

        /// <summary>
        /// CallerFilePath gives this source file's path at compile time, so the folder is found two
        /// levels up in the source tree, not in the build output.
        /// </summary>
        private static string Resources([CallerFilePath] string path = null) =>
            Path.Combine(Path.GetDirectoryName(path), "..", "..", "Ralmefen.DNA.Client.Wpf", "Resources");

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // Any failure while waiting, such as the listener closing, ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var body = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                // Only the last path segment is matched: a request to
                // /authc/userLogonProcedure?username=x gives "userLogonProcedure".
                var name = ctx.Request.Url.AbsolutePath.Split('/').Last();
                string text;
                // Recording and answering under one lock keeps _step and _sentCode consistent when
                // requests overlap.
                lock (_seen)
                {
                    _seen.Add((name, ctx.Request.QueryString, body));
                    text = Answer(name, ctx.Request.QueryString, body);
                }
                var bytes = Encoding.UTF8.GetBytes(text);
                // The status stays 200 even for error bodies, since errors travel in the JSON
                // "error" field. Write failures, such as a client that has gone, are ignored so
                // serving goes on.
                try { await ctx.Response.OutputStream.WriteAsync(bytes); ctx.Response.Close(); } catch { }
            }
        }

        private static string Ok(string result) => "{\"error\":0,\"result\":" + result + "}";

        /// <summary>
        /// currentStep is one-based. With _steps [[SPASS],[QNA,OTP]] and _step 1, this gives
        /// currentStep 2, totalSteps 2 and the methods QNA and OTP.
        /// </summary>
        private string Procedure() => "{\"currentStep\":" + (_step + 1) + ",\"totalSteps\":" + _steps.Length
            + ",\"logonStepList\":[{\"authMethodList\":[" + string.Join(",", _steps[_step].Select(m => "{\"name\":\"" + m + "\"}")) + "]}]}";

        /// <summary>
        /// The server side of a logon: the steps set by the test, each passed with its one right
        /// credential.
        /// </summary>
        private string Answer(string name, NameValueCollection query, string body)
        {
            switch (name)
            {
                case "userLogonProcedure":
                    // Each new procedure request restarts at the first step.
                    _step = 0;
                    return Ok("{\"logonSuccess\":false,\"logonProcedure\":" + Procedure() + "}");
                case "hasIceLogonSteps":
                    return Ok("false");
                case "tokenAssignmentList":
                    return Ok("[{\"id\":\"ta-1\",\"tokenAssignmentId\":\"ta-1\",\"status\":\"ACTIVE\",\"token\":{\"id\":\"tok-1\",\"description\":\"phone\"}}]");
                case "challengeQuestions":
                    return Ok("[{\"question\":\"Pet?\"},{\"question\":\"City?\"}]");
                case "getODPAvailableChannels":
                    return Ok("[{\"messageChannel\":\"SMS\",\"tokenAssignmentList\":[{\"id\":\"ta-sms\",\"tokenAssignmentId\":\"ta-sms\",\"recipient\":\"+4712345678\",\"tokenStatus\":\"ACTIVE\",\"tokenAssignmentStatus\":\"ACTIVE\",\"token\":{\"id\":\"tok-sms\"}}]}]");
                case "sendOTP":
                    // Next excludes its upper bound, so the code is a six-digit number from 100000
                    // to 999998.
                    _sentCode = new Random().Next(100000, 999999).ToString();
                    return Ok("null");
                case "verify":
                    // Only the first credential of the posted array is checked.
                    var credential = (JObject)JArray.Parse(body)[0];
                    var method = credential.Value<string>("authMethod");
                    // Each method has one right credential; OTP and OTPoD must also name the token
                    // assignment that was offered for them.
                    var right = method switch
                    {
                        "SPASS" => credential.Value<string>("otp") == "secret",
                        "OTP" => credential.Value<string>("cc") == "123456" && credential.Value<string>("tokenAssignmentId") == "ta-1",
                        "OTPoD" => credential.Value<string>("cc") == _sentCode && credential.Value<string>("tokenAssignmentId") == "ta-sms",
                        "QNA" => credential["qnas"].ToString(Newtonsoft.Json.Formatting.None) == "[{\"question\":\"Pet?\",\"answer\":\"Rex\"},{\"question\":\"City?\",\"answer\":\"Oslo\"}]",
                        _ => false
                    };
                    // A wrong credential, a method not offered at this step, or a missing jwt is
                    // refused with 401. _step stays unchanged, so a retry is judged at the same
                    // step.
                    if (!right || !_steps[_step].Contains(method) || string.IsNullOrEmpty(credential.Value<string>("jwt")))
                        return "{\"error\":401,\"message\":\"wrong credential\"}";
                    _step++;
                    // With two steps, the first accepted verify makes _step 1, which is not 2, so
                    // the next procedure is sent; the second makes it 2 and the logon succeeds.
                    return _step == _steps.Length
                        ? Ok("{\"logonSuccess\":true}")
                        : Ok("{\"logonSuccess\":false,\"logonProcedure\":" + Procedure() + "}");
                default:
                    // Every other call, such as startLogon or cancelLogon, gets a bare success
                    // envelope.
                    return "{\"error\":0}";
            }
        }

        private List<(string Name, object[] Args)> PlatformCalls
        {
            // Locks the list the fake records into and copies it, so callers iterate a snapshot
            // while calls keep arriving.
            get { lock (ProxyFake.CallsOf(_platform)) return ProxyFake.CallsOf(_platform).ToList(); }
        }

        private List<(string Name, NameValueCollection Query, string Body)> Seen(string name)
        {
            lock (_seen) return _seen.Where(i => i.Name == name).ToList();
        }

        private static async Task Until(Func<bool> condition)
        {
            // Polls up to 200 times 25 ms, about five seconds, then asserts once more so a timeout
            // fails on the condition's last value.
            for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
            Assert.True(condition());
        }

        /// <summary>
        /// A stored account of this server and a logon request for it, opened as the app opens it.
        /// </summary>
        private async Task<AppAuthenticationViewModel> StartLogon(params string[][] steps)
        {
            // Set before the account and request exist, so Answer already knows the steps when
            // userLogonProcedure arrives.
            _steps = steps;
            var account = new AccountItem
            {
                AccountId = Guid.NewGuid(), AccountName = "Work", BaseUrl = _host, DcsUrl = _host, ServerUserId = _userId,
                LoginId = "alice", DNARegistrationId = "reg-" + Guid.NewGuid().ToString("N")
            };
            // The stored account points both BaseUrl and DcsUrl at the listener, so every server
            // call the view model makes lands in Serve.
            Assert.True(await _container.Resolve<ILocalDatabaseService>().AddAccount(account, "{\"SavePasswords\":false,\"SavePins\":false}"));

            var vm = _container.Resolve<AppAuthenticationViewModel>();
            vm.ElementVisibilityChangeCallback = (level, show) => { };
            // The device info carries fractional coordinates, which
            // StaticPassword_SignsInAndShowsSuccess checks survive.
            vm.SetupWithParam(new LoginRequest { AppName = "Portal", AppIcon = "portal", SsoUrl = _host, Sid = "sid-1", UserId = _userId,
                DeviceInfo = "{\"geoLocation\":{\"cityName\":\"Leeds\",\"latitude\":53.8,\"longitude\":-1.55}}" });
            await vm.InitAsyncUI();

            // Opening the request must start the logon exactly once and ask for the procedure with
            // the stored login id.
            Assert.Single(Seen("startLogon"));
            Assert.Equal("alice", Seen("userLogonProcedure").Single().Query["username"]);
            return vm;
        }

        private async Task Continue(AppAuthenticationViewModel vm)
        {
            // Taps closer together than half a second are dropped as double clicks.
            await Task.Delay(600);
            await vm.ContinueWithLoginCommand.ExecuteAsync();
        }

        /// <summary>
        /// A sign-in is seen as the platform fake being asked to navigate to SuccessViewModel.
        /// </summary>
        private void AssertSignedIn() =>
            Assert.Contains(PlatformCalls, c => c.Name == "NavigateToAsync" && (Type)c.Args[0] == typeof(SuccessViewModel));

        [Fact]
        public async Task StaticPassword_SignsInAndShowsSuccess()
        {
            var vm = await StartLogon(new[] { "SPASS" });
            await Until(() => vm.IsPasswordVisible);

            vm.Credential = "secret";
            await Continue(vm);

            // The verify body is a JSON array whose first item names the method used.
            Assert.Equal("SPASS", JArray.Parse(Seen("verify").Single().Body)[0].Value<string>("authMethod"));
            AssertSignedIn();
            // The logon's location keeps the server's fractional coordinates.
            Assert.Equal(53.8, vm.LogonDeviceInfo.GeoLocation.Latitude);
            Assert.Equal(-1.55, vm.LogonDeviceInfo.GeoLocation.Longitude);
        }

        [Fact]
        public async Task WrongPassword_ShowsTheErrorAndARetrySignsIn()
        {
            var vm = await StartLogon(new[] { "SPASS" });
            await Until(() => vm.IsPasswordVisible);

            vm.Credential = "guess";
            await Continue(vm);

            // The server's 401 shows as the localized invalid_credentials text while the verify
            // button stays enabled for a retry.
            Assert.Equal(TextProvider.GetValue("invalid_credentials"), vm.ErrorMessage);
            Assert.True(vm.IsEnabledVerifyButton);
            Assert.DoesNotContain(PlatformCalls, c => c.Name == "NavigateToAsync");

            vm.Credential = "secret";
            await Continue(vm);

            // Both attempts reached the server; the second passed because the refused one left the
            // step unchanged.
            Assert.Equal(2, Seen("verify").Count);
            AssertSignedIn();
        }

        [Fact]
        public async Task OnDemandOtp_SendsACodeToTheChosenRecipientAndSignsInWithIt()
        {
            var vm = await StartLogon(new[] { "OTPoD" });
            // An on-demand OTP step first shows the channel choice, with the offered SMS recipient
            // selected.
            await Until(() => vm.IsMessageIconsVisible && vm.IsEnabledVerifyButton);
            Assert.True(vm.IsSelectedSMS);
            Assert.Equal("+4712345678", vm.SelectedTokenChannel.Recipient);

            await Continue(vm);

            var send = Seen("sendOTP").Single().Query;
            Assert.Equal(("SMS", "ta-sms", "+4712345678"), (send["messageChannel"], send["tokenAssignmentId"], send["recipient"]));
            Assert.True(vm.IsOTPVisible && vm.IsODOTPPin && !vm.IsMessageIconsVisible);
            // The first Continue only sent the code; nothing has been verified yet.
            Assert.Empty(Seen("verify"));

            // The code the server made up in sendOTP.
            vm.Credential = _sentCode;
            await Continue(vm);

            AssertSignedIn();
        }

        [Fact]
        public async Task QuestionsAndAnswers_SendsEachAnswerWithItsQuestion()
        {
            var vm = await StartLogon(new[] { "QNA" });
            await Until(() => vm.QandAItemList?.Count == 2 && vm.IsEnabledVerifyButton);

            vm.QandAItemList[0].Answer = "Rex";
            await Continue(vm);
            // With one answer missing, the view model refuses before calling verify.
            Assert.Equal(TextProvider.GetValue("all_answers_required"), vm.ErrorMessage);
            Assert.Empty(Seen("verify"));

            vm.QandAItemList[1].Answer = "Oslo";
            await Continue(vm);

            AssertSignedIn();
        }

        [Fact]
        public async Task SecondStep_SwitchFromQuestionsToOtp_SignsInWithTheOtpToken()
        {
            var vm = await StartLogon(new[] { "SPASS" }, new[] { "QNA", "OTP" });
            await Until(() => vm.IsPasswordVisible);
            vm.Credential = "secret";
            await Continue(vm);
            // QNA is listed first for step two, so its two questions load before any switch.
            await Until(() => vm.CurrentStep == 2 && vm.QandAItemList?.Count == 2);
            Assert.Equal(2, vm.TotalSteps);

            vm.SelectedAuthMethod = vm.AuthenticationTypes.Single(i => i.Name == AuthMethodEnum.OTP);
            // Switching to OTP fetches the token assignments; the wait covers ta-1 being selected
            // and the view model no longer busy.
            await Until(() => vm.IsOTPVisible && vm.SelectedTokenAssignment?.Id == "ta-1" && !vm.IsBusy);
            Assert.False(vm.IsQandAVisible || vm.IsPasswordVisible);

            vm.Credential = "123456";
            await Continue(vm);

            // The last verify is the second step's, made with the OTP method.
            Assert.Equal("OTP", JArray.Parse(Seen("verify").Last().Body)[0].Value<string>("authMethod"));
            AssertSignedIn();
        }

        [Fact]
        public async Task Cancel_EndsTheLogonOnTheServerAndGoesHome()
        {
            var vm = await StartLogon(new[] { "SPASS" });
            await Until(() => vm.IsPasswordVisible);

            vm.CancelRequest();

            // Cancelling must tell the server once and navigate home without any verify.
            await Until(() => PlatformCalls.Any(c => c.Name == "NavigateToHomeAsync"));
            Assert.Single(Seen("cancelLogon"));
            Assert.Empty(Seen("verify"));
        }
    }
}
