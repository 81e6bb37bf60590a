using IO.Swagger.Model;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.DCS;
using Ralmefen.DNA.Common.Models;
using Newtonsoft.Json;
using Xunit;

namespace AuthServer.Tests;

/// <summary>The app's own REST, logon and socket code against the stand-in server.</summary>
public class AuthServerJobTests : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Shared by every test in this class, so the server's store keeps the enrolments and logon
    /// requests made by earlier tests.
    /// </summary>
    readonly ServerFixture _server;

    public AuthServerJobTests(ServerFixture server) => _server = server;

    /// <summary>Enrols a device of the user (carol) as the app does from a scanned QR payload (RegisterAccount, then AddOrEditAccount).</summary>
    internal static async Task<(AccountRegisterData Qr, DNARestResponse<RegisterAPIQueryInfoResponse> Info, DNARestResponse<DNARegisterResponse> Registration)> Enrol(ServerCalls calls, string host, string user = "carol")
    {
        // The admin call returns the QR payload under "qr"; the parsed item gives the server base
        // URL and the one-time session id that both following posts use.
        var qr = QRCodeHelper.GetAccountItemFromString((string)(await calls.Admin(host, "enrol?user=" + user))["qr"]);
        // The info query goes out without a token; its result supplies the user id and the DCS
        // access token that registration needs.
        var info = await calls.Rest.Post<RegisterAPIQueryInfoResponse>(qr.BaseUrl, CommonAppSettings.RegisterAPIQueryInfo,
            new AccountRegisterRequest { SessionId = qr.SessionId }, null, CancellationToken.None);
        // If the info call failed, the null-conditionals send a null user id and a null token
        // instead of throwing, so the caller has to check the returned responses.
        var registration = await calls.Rest.Post<DNARegisterResponse>(qr.BaseUrl, CommonAppSettings.RegisterAPIRegister, new DNARegisterAccountRequest
        {
            SessionId = qr.SessionId,
            User = new DNARegisterAccountUser { Id = info.Data?.Result?.User?.Id },
            Dna = new DNARegisterAccount { Uuid = Guid.NewGuid().ToString(), DeviceName = "test pc", Type = "DNA" },
        }, info.Data?.Result?.Dcs?.AccessToken, CancellationToken.None);
        // All three results are returned, so a test can check the info step as well as read the
        // registration id and DCS tokens.
        return (qr, info, registration);
    }

    [Fact]
    public async Task EnrolmentReturnsWhatTheAppStores()
    {
        using var calls = new ServerCalls();
        var (qr, info, registration) = await Enrol(calls, _server.BaseUrl);

        Assert.NotNull(qr);
        Assert.Equal(200, info.Code);
        Assert.Equal(0, info.Data.Error);
        Assert.True(info.Data.ValidateResult());
        // These are carol's values from the ServerFixture seed, where the domain id "7" is a
        // string.
        Assert.Equal(("u-1", "carol", "corp", "7"), (info.Data.Result.User.Id, info.Data.Result.User.LoginName, info.Data.Result.User.DomainName, info.Data.Result.User.DomainId));
        // The server reports its own base address as the DCS URL; the expected string adds the
        // trailing slash that the printed URL ends with.
        Assert.Equal(qr.BaseUrl + "/", info.Data.Result.Dcs.Url.ToString());
        // 15 is the sessionTime option of the one policy in the seed.
        Assert.Equal(15, info.Data.Result.Policy.SessionTime);
        Assert.Equal(qr.BaseUrl + "/sso/v1", info.Data.Result.SsoServerUrls.Single());

        Assert.Equal(0, registration.Data.Error);
        Assert.False(string.IsNullOrEmpty(registration.Data.Result.RegistrationId));
        var dcs = registration.Data.Result.DcsResponse;
        Assert.False(string.IsNullOrEmpty(dcs.AccessToken) || string.IsNullOrEmpty(dcs.RefreshToken));

        // The socket's token refresh (WssNotificationCollection.GetNewToken) gets a new pair for the stored one.
        var refreshed = await calls.Rest.Post<DCSRefreshTokenResponse>(qr.BaseUrl, CommonAppSettings.UpdateTokenAPI,
            new DCSRefreshToken { AccessToken = dcs.AccessToken, RefreshToken = dcs.RefreshToken }, null, CancellationToken.None);
        Assert.Equal(0, refreshed.Data.Error);
        // A refresh must issue a different access token, not echo back the stored one.
        Assert.NotEqual(dcs.AccessToken, refreshed.Data.Result.AccessToken);

        // The enrolment code is used up.
        var again = await calls.Rest.Post<RegisterAPIQueryInfoResponse>(qr.BaseUrl, CommonAppSettings.RegisterAPIQueryInfo,
            new AccountRegisterRequest { SessionId = qr.SessionId }, null, CancellationToken.None);
        Assert.Equal(556, again.Data.Error);
    }

    [Fact]
    public async Task FullLogonWithStaticPassword()
    {
        using var calls = new ServerCalls();
        var (_, _, registration) = await Enrol(calls, _server.BaseUrl);
        // Raises a pending logon for carol to the Portal app; its sid, sso and passBack are passed
        // to the service exactly as a notification would carry them.
        var request = await calls.Admin(_server.BaseUrl, "logon?user=carol&app=Portal");
        var auth = calls.Authentication;
        auth.Initialize(new AuthcParameter
        {
            SsoUrl = (string)request["sso"], Sid = (string)request["sid"], PassBack = (string)request["passBack"], ApplicationName = "Portal",
            DnaRegistrationId = registration.Data.Result.RegistrationId, LoginName = "carol", DomainId = "7",
        });

        // The calls follow the app's order: Initialize, StartLogonAsync, the user's logon
        // procedure, then VerifyAsync.
        var start = await auth.StartLogonAsync();
        Assert.Equal(0, start.Data.Error);
        var procedure = await auth.UserLogonProcedureAsync("carol", "7");
        Assert.Equal(0, procedure.Data.Error);
        // FirstAuthMethodList is read only after LogonProcedure is set; carol's seed steps
        // [["SPASS"]] give a single first method, SPASS.
        auth.LogonProcedure = procedure.Data.Result.LogonProcedure;
        Assert.Equal(AuthMethodEnum.SPASS, auth.FirstAuthMethodList.Single().Name);

        // A wrong static password gives 401 without ending the request, so the seed password of
        // token t-1 still passes next.
        var wrong = await auth.VerifyAsync(new List<Credential> { new() { AuthMethod = AuthMethodEnum.SPASS, Otp = "guess" } });
        Assert.Equal(401, wrong.Data.Error);
        var verified = await auth.VerifyAsync(new List<Credential> { new() { AuthMethod = AuthMethodEnum.SPASS, Otp = "S3cret!" } });
        Assert.Equal(0, verified.Data.Error);
        Assert.True(verified.Data.Result.LogonSuccess);

        // The finished request is reported as already handled (the app then drops its notification).
        var again = await auth.StartLogonAsync();
        Assert.Equal(166, again.Data.Error);
    }

    [Fact]
    public async Task PushedLogonRequestReachesWebsocketClient()
    {
        using var calls = new ServerCalls();
        var (qr, _, registration) = await Enrol(calls, _server.BaseUrl);
        var dcs = registration.Data.Result.DcsResponse;
        var ids = new List<SimpleSocketConnectionModel> { new() { RegistrationId = registration.Data.Result.RegistrationId, AccountId = Guid.NewGuid() } };
        // Turns the DCS base URL into a socket URL by replacing "http" with "ws" (https becomes
        // wss) and appending the socket path.
        var socketUrl = dcs.Url.Replace("http", "ws") + CommonAppSettings.WebSocketUrl;
        // Both services below add to this one list, so it records their statuses in the order they
        // happen.
        var statuses = new List<DNAWebSocketStatus>();
        // RunContinuationsAsynchronously keeps the test's await from resuming inline on the
        // socket's receive callback; TrySetResult keeps only the first message.
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        var refused = new WebsocketNotificationService(calls, socketUrl, (_, status) => statuses.Add(status));
        // A bogus access token with no refresh token must be refused, which puts Failed first in
        // the status list.
        await refused.ConnectToServerAsync("s-0", ids, "not-a-token", null, qr.BaseUrl, (_, _) => { }, _ => Task.FromResult(false), null);
        Assert.False(refused.IsConnected);

        var socket = new WebsocketNotificationService(calls, socketUrl, (_, status) => statuses.Add(status));
        await socket.ConnectToServerAsync("s-1", ids, dcs.AccessToken, dcs.RefreshToken, qr.BaseUrl, (_, message) => received.TrySetResult(message), _ => Task.FromResult(false), null);
        Assert.True(socket.IsConnected);

        // The server lists the socket just after the handshake, so a request raised at once may find no socket yet.
        var request = await calls.Admin(_server.BaseUrl, "logon?user=carol&app=Portal");
        // Retries every 100 ms up to 20 times (about 2 s). Each retry raises a new request, and
        // the loop stops at the first one reported as pushed, so the message received belongs to
        // that last request.
        for (var i = 0; i < 20 && (int)request["pushed"] == 0; i++)
        {
            await Task.Delay(100);
            request = await calls.Admin(_server.BaseUrl, "logon?user=carol&app=Portal");
        }
        Assert.Equal(1, (int)request["pushed"]);
        // WaitAsync throws TimeoutException after 10 s if nothing has arrived, rather than hanging
        // the test.
        var message = JsonConvert.DeserializeObject<WssLoginNotification>(await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // Disconnecting before the checks produces the Disconnected status that is expected last.
        await socket.DisconnectAsync();

        Assert.Equal(0, message.Error);
        Assert.Equal("DNA_START_LOGON", message.EventType);
        // Data holds the logon notification as its own JSON string, so it is deserialized a second
        // time.
        var logon = JsonConvert.DeserializeObject<LoginNotification>(message.Data);
        Assert.Equal(((string)request["sid"], (string)request["sso"], "u-1", "Portal"), (logon.Sid, logon.Sso, logon.UserId, logon.App));
        Assert.Equal((string)request["passBack"], logon.PassBack);
        // Failed comes from the refused service, then Active and Disconnected from the connected
        // one.
        Assert.Equal(new[] { DNAWebSocketStatus.Failed, DNAWebSocketStatus.Active, DNAWebSocketStatus.Disconnected }, statuses);
    }
}
