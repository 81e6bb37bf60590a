/*
 * Tests logon requests that the in-process auth server pushes to an enrolled app, and the sign-in
 * that follows. Each test instance gets a new data folder and a server seeded with Seed, then
 * enrols a user and raises a logon for the app "Portal". The test answers the app's steps and
 * checks the result on the server through its admin endpoints: session flags, OTP codes and the
 * outbox. SignedInAsync is the common end check: the success text on screen, the session marked
 * done, and the app back on the account home page.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Ralmefen.DNA.DesktopHost;
using Ralmefen.DNA.DesktopHost.Services;
using Xunit;

namespace Ralmefen.DNA.Client.Tests
{
    /// <summary>
    /// Pushed logon requests and the step-by-step sign-in, run as a user runs them: the app started by the host and enrolled with the stand-in server
    /// (in-process on a free loopback port), which pushes logon requests over the account's websocket channel.
    /// </summary>
    public sealed class LogonJobTests : HostJobTests
    {
        /// <summary>
        /// The first user must pass two steps in order, password then confirmation. The second has
        /// a single step that offers four methods, any of which signs in; its channels are the
        /// destinations for on-demand codes.
        /// </summary>
        const string Seed = """
            { "users": [
                { "id": "u-fay", "loginName": "fay", "domainName": "corp", "domainId": "7", "steps": [ [ "SPASS" ], [ "CONFIRM" ] ],
                  "tokens": [ { "id": "fay-spass", "authMethod": "SPASS", "password": "Fay-pass1" }, { "id": "fay-confirm", "authMethod": "CONFIRM" } ] },
                { "id": "u-gus", "loginName": "gus", "domainName": "corp", "domainId": "7", "steps": [ [ "SSTP", "GRID", "GRIDoS", "OTPoD" ] ],
                  "channels": { "EMAIL": "gus@example.test", "SMS": "+10000000002" },
                  "tokens": [
                    { "id": "gus-sstp", "authMethod": "SSTP", "signature": "Hello Gus",
                      "image": "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAICAIAAABLbSncAAAAEklEQVR4nGP4z8CAFWEXHbQSACj/P8Fu7N9hAAAAAElFTkSuQmCC" },
                    { "id": "gus-grid", "authMethod": "GRID", "grid": [ "QWERT", "ASDFG", "ZXCVB", "YUIOP", "HJKLM" ],
                      "product": { "name": "GRID", "policyCategoryName": "GRID" } },
                    { "id": "gus-gridos", "authMethod": "GRIDoS", "path": [ 0, 6, 12, 18 ], "product": { "name": "GRIDoS", "policyCategoryName": "GRID" } },
                    { "id": "gus-otpod", "authMethod": "OTPoD" } ] } ],
              "policies": { "Ralmefen Authenticator": { "options": { "sessionTime": 15 } }, "GRID": { "options": { "pinUsage": "I" } } } }
            """;

        public override async Task InitializeAsync()
        {
            NewDataFolder();
            // The folder must exist before StartAsync, which starts both the server and the app.
            await StartAsync(Seed);
        }

        /// <summary>Enrols the user from the QR code "on screen" (a PNG file), then raises a logon request for them.</summary>
        private async Task<string> EnrolAndRaiseLogonAsync(string user)
        {
            await EnrolAsync(user);
            // The admin call returns the session id that the tests later query on the server.
            return await RaiseLogonAsync(user);
        }

        private async Task<string> RaiseLogonAsync(string user)
        {
            var sid = (string)(await Admin($"logon?user={user}&app=Portal"))["sid"];
            // The push opens the authentication page, headed with the requesting app's name.
            Assert.Contains("Portal (AppAuthenticationView)", _host.Run("wait (AppAuthenticationView)"));
            return sid;
        }

        /// <summary>
        /// GET form of the admin call: it reads the session state without changing it.
        /// </summary>
        private async Task<JsonNode> Session(string sid) => await Admin("sessions/" + sid, true);

        private async Task SignedInAsync(string sid, string screen)
        {
            // The verify call may still be on its way when the tap returns.
            if (!screen.Contains("Authentication successful"))
                screen = _host.Run("wait Authentication successful");
            Assert.Contains("Authentication successful", screen);
            // The server must also record the session as done, not just the app report success.
            Assert.True((bool)(await Session(sid))["done"]);
            // Waits for the app to return to the account home page, so the next logon starts from
            // there.
            _host.Run("wait (AccountHomeView)");
        }

        [Fact]
        public async Task PushedRequest_OpensFromTheListAndItsDetail_AndIsSignedInStepByStep()
        {
            var sid = await EnrolAndRaiseLogonAsync("fay");
            _host.Run("menu");
            // The list shows the request by app name with its received time.
            Assert.Contains("item \"Portal Received at:", _host.Run("tap Logon requests"));
            _host.Run("tap ic_launch");
            Assert.Contains("Portal", _host.Run("wait (NotificationDetailView)"));
            _host.Run("tap Continue");
            _host.Run("wait Enter password");
            _host.Run("type Enter password Fay-pass1");
            // After the password step, the picker preselects the second step's method.
            Assert.Contains("picker \"Select authentication method\": \"CONFIRM\"", _host.Run("tap Continue"));
            await SignedInAsync(sid, _host.Run("tap Continue"));
        }

        [Fact]
        public async Task Deny_CancelsTheLogonOnTheServerAndDropsTheRequest()
        {
            var sid = await EnrolAndRaiseLogonAsync("fay");
            // Deny returns to the account home page straight away.
            Assert.Contains("(AccountHomeView)", _host.Run("tap Deny"));
            // The server marks the session cancelled rather than done.
            Assert.True((bool)(await Session(sid))["cancelled"]);
            _host.Run("menu");
            Assert.DoesNotContain("item \"Portal", _host.Run("tap Logon requests"));
        }

        [Fact]
        public async Task GridCardInThePocketAndOnScreen_SignTheLogonIn()
        {
            var sid = await EnrolAndRaiseLogonAsync("gus");
            var screen = _host.Run("pick authentication method GRID");
            // The challenge is the first line after the "Challenge" line, trimmed; First() throws
            // if none is printed.
            var challenge = screen.Split('\n').SkipWhile(l => l.Trim() != "Challenge").Skip(1).First().Trim();
            _host.Run("type grid card ZZZZ");
            // A wrong grid code is refused before the correct one is entered.
            Assert.Contains("Invalid credentials", _host.Run("tap Continue"));
            // The admin otp endpoint gives the expected code for this token and challenge; the
            // challenge is escaped because it is sent in the query string.
            _host.Run("type grid card " + (string)(await Admin("otp?token=gus-grid&challenge=" + Uri.EscapeDataString(challenge), true))["code"]);
            await SignedInAsync(sid, _host.Run("tap Continue"));

            // A second logon on the same enrolment, this time with the on-screen grid.
            sid = await RaiseLogonAsync("gus");
            _host.Run("pick authentication method GRIDoS");
            Assert.Contains("button \"Log in\"", _host.Run("tap Open grid card"));
            // The tapped numbers are the seed's path cells 0, 6, 12 and 18, each plus one.
            foreach (var cell in new[] { 1, 7, 13, 19 })
                _host.Run("tap " + cell);
            await SignedInAsync(sid, _host.Run("tap Log in"));
        }

        [Fact]
        public async Task SiteStamp_ShowsItsSignatureWhenEnlarged()
        {
            var sid = await EnrolAndRaiseLogonAsync("gus");
            Assert.Contains("Check that this is your site stamp.", _host.Run("pick authentication method SSTP"));
            // Enlarging the stamp shows its signature; the second tap closes it before Continue.
            Assert.Contains("Hello Gus", _host.Run("tap (Image)"));
            _host.Run("tap (Image)");
            await SignedInAsync(sid, _host.Run("tap Continue"));
        }

        [Fact]
        public async Task OnDemandOtp_TheChannelIconChoosesWhereTheCodeGoes()
        {
            var sid = await EnrolAndRaiseLogonAsync("gus");
            _host.Run("pick authentication method OTPoD");
            _host.Run("wait ic_sms");
            // The SMS icon selects that channel and fills the picker with the seed's SMS number.
            Assert.Contains("picker \"\": \"+10000000002\"", _host.Run("tap ic_sms"));
            _host.Run("tap Send code");
            // The last entry in the server's outbox is the code just sent; its channel confirms
            // where it went.
            var sent = (await Admin("outbox", true)).AsArray().Last();
            Assert.Equal("SMS", (string)sent["channel"]);
            _host.Run("type one-time password " + (string)sent["code"]);
            await SignedInAsync(sid, _host.Run("tap Continue"));
        }
    }
}
