/*
 * Runs dave's token flows from the ServerFixture seed through the app's AuthenticationService and
 * OTPAuthenticatorService. The keystroke test enrols a device, raises a logon and initializes the
 * service with it. It then trains token t-2 up to its required sample count and verifies typed
 * phrases. The OTP test opens a link from the admin otplink call and submits codes through it.
 * TypePrint builds the timing JSON that both keystroke credential types carry.
 */
using IO.Swagger.Model;
using Newtonsoft.Json;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common.Services;
using Xunit;

namespace AuthServer.Tests;

/// <summary>Keystroke training and logon, and the OTP screen's submit, against the stand-in.</summary>
public class TokenJobTests : IClassFixture<ServerFixture>
{
    const string Phrase = "hello";
    readonly ServerFixture _server;

    public TokenJobTests(ServerFixture server) => _server = server;

    /// <summary>A typing sample as the keystroke pages record it: per key a down (mode 1) and an up (mode 2), in ms.</summary>
    static string TypePrint(int between, int held) => JsonConvert.SerializeObject(Phrase.SelectMany((ch, i) => new[]
    {
        new KeyStorkeItem { Time = i * between, Mode = 1, Key = ch }, new KeyStorkeItem { Time = i * between + held, Mode = 2, Key = ch },
    }));

    [Fact]
    public async Task KeystrokeTrainingToCompletionThenKeystrokeLogon()
    {
        using var calls = new ServerCalls();
        var (_, _, registration) = await AuthServerJobTests.Enrol(calls, _server.BaseUrl, "dave");
        var request = await calls.Admin(_server.BaseUrl, "logon?user=dave&app=Portal");
        var auth = calls.Authentication;
        auth.Initialize(new AuthcParameter
        {
            SsoUrl = (string)request["sso"], Sid = (string)request["sid"], PassBack = (string)request["passBack"], ApplicationName = "Portal",
            DnaRegistrationId = registration.Data.Result.RegistrationId, LoginName = "dave", DomainId = "7",
        });
        Assert.Equal(0, (await auth.StartLogonAsync()).Data.Error);

        // RegisterLogonTokenViewModel asks how many samples are wanted, TrainKeystrokeViewModel sends them until done.
        var state = (await auth.CheckTokenAsync<TypeSense>("t-2")).Data.Result;
        // The seed asks for three training samples for t-2, and none has been taken yet.
        Assert.Equal((3, 0), (state.Training, state.Progress));
        // Training samples name t-2 as both token and assignment id; the logon credentials further
        // down use the seed assignment a-2.
        Credential Sample(int between, int held, string text = Phrase) => new RegisterKeystrokeCredential
        {
            TokenAssignmentId = "t-2", AuthMethod = AuthMethodEnum.KSBIO, TokenId = "t-2", TypeText = text, TypePrint = TypePrint(between, held), LoginName = "dave",
        };
        Assert.Equal(1, (await auth.TrainToken<TypeSense>("t-2", Sample(150, 80))).Data.Result.Progress);
        // A sample with a different phrase is refused with 411 and not counted, so the next good
        // sample brings progress to 2.
        Assert.Equal(411, (await auth.TrainToken<TypeSense>("t-2", Sample(150, 80, "other"))).Data.Error);
        Assert.Equal(2, (await auth.TrainToken<TypeSense>("t-2", Sample(160, 90))).Data.Result.Progress);
        // Verifying while training stands at 2 of 3 gives 171.
        Assert.Equal(171, (await auth.VerifyAsync(new List<Credential> { Sample(150, 80) })).Data.Error);
        state = (await auth.TrainToken<TypeSense>("t-2", Sample(140, 70))).Data.Result;
        // The third accepted sample reaches the required 3.
        Assert.Equal((3, 3), (state.Training, state.Progress));

        // The sign-in page sends the typed phrase with its timings: another typist's rhythm is refused, the trained one passes.
        Credential Typed(int between, int held) => new KeystrokeFreeCredential
        {
            TokenAssignmentId = "a-2", AuthMethod = AuthMethodEnum.KSBIO, TokenId = "t-2", TypeText = Phrase, TypePrint = TypePrint(between, held),
        };
        // Timings of 400/200 lie far from the trained 140–160 and 70–90 ms and give 401; 155/85
        // lies within them.
        Assert.Equal(401, (await auth.VerifyAsync(new List<Credential> { Typed(400, 200) })).Data.Error);
        var verified = await auth.VerifyAsync(new List<Credential> { Typed(155, 85) });
        Assert.Equal(0, verified.Data.Error);
        Assert.True(verified.Data.Result.LogonSuccess);
    }

    [Fact]
    public async Task OtpScreenSubmitsThroughOtpAuthenticatorService()
    {
        using var calls = new ServerCalls();
        // The admin call builds an OTP link for dave's Portal logon; OTPParameter parses it, and
        // Check runs before the service is built on it.
        var parameter = new OTPParameter((string)(await calls.Admin(_server.BaseUrl, "otplink?user=dave&app=Portal&method=OTP"))["url"]);
        parameter.Check();
        var service = new OTPAuthenticatorService(parameter, calls.Rest, calls);
        // Listen runs before any Verify.
        await service.Listen();

        // A code of seven characters ending in a letter is refused.
        Assert.False(await service.Verify(new OTPCredential("000000x")));
        // The current code for token t-3 is fetched from the admin route by GET, not computed
        // here.
        var code = (string)(await calls.Admin(_server.BaseUrl, "otp?token=t-3", get: true))["code"];
        Assert.True(await service.Verify(new OTPCredential(code)));
        // The link is used up.
        Assert.False(await service.Verify(new OTPCredential(code)));
    }
}
