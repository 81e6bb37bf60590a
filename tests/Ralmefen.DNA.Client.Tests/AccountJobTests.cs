/*
 * End-to-end tests driving the desktop host through text commands. Each test starts from a new
 * data folder and a server seeded with two users. It then sends commands such as menu, tap, type,
 * answer and wait through _host.Run and checks the screen text each one returns. Admin asks the
 * server side for enrolment codes, OTP links, logon pushes and current OTP codes. Helpers chain
 * the steps a user takes: opening the developer home page, and enrolling an account by answering
 * the scan prompt with a PNG file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Ralmefen.DNA.DesktopHost;
using Ralmefen.DNA.DesktopHost.Services;
using Xunit;

namespace Ralmefen.DNA.Client.Tests
{
    /// <summary>
    /// Adding an account, verifying a request and the OTP screen, run as a user runs them: the app started by the host, signed in to the stand-in server
    /// (in-process on a free loopback port), QR codes "on screen" as PNG files.
    /// </summary>
    public sealed class AccountJobTests : HostJobTests
    {
        /// <summary>
        /// Two users in domain corp, each with a single SPASS step. Only the first has tokens: a
        /// password and an OTP token whose codes the last test reads.
        /// </summary>
        const string Seed = """
            { "users": [ { "id": "u-1", "loginName": "erin", "domainName": "corp", "domainId": "7", "steps": [ [ "SPASS" ] ],
                           "tokens": [ { "id": "t-1", "authMethod": "SPASS", "password": "S3cret!" },
                                       { "id": "erin-otp", "authMethod": "OTP", "secret": "JBFHX9CSUMMI2IFV" } ] },
                         { "id": "u-2", "loginName": "frank", "domainName": "corp", "domainId": "7", "steps": [ [ "SPASS" ] ] } ],
              "policies": { "Ralmefen Authenticator": { "options": { "sessionTime": 15 } } } }
            """;

        /// <summary>
        /// A fresh folder keeps accounts from earlier tests out of this one.
        /// </summary>
        public override async Task InitializeAsync()
        {
            NewDataFolder();
            await StartAsync(Seed);
        }

        /// <summary>The screen to scan: a PNG image holding the QR code of the text.</summary>
        private static string QrImage(string text) =>
            QrScreen.Write(text, Path.Combine(HostSettings.DataPath, Guid.NewGuid().ToString("N") + ".png"));

        private void OpenHomeTestPage()
        {
            // The developer entry on the menu leads to the home test page, whose heading has an
            // empty title.
            _host.Run("menu");
            _host.Run("tap developer");
            Assert.StartsWith("==  (HomeView)", _host.Run("wait (HomeView)"));
        }

        private async Task EnrolWithNameAsync(string user = "erin", string name = "Erin at work")
        {
            // The server hands out the enrolment QR text; the test writes it to a PNG and gives
            // that path as the scan answer.
            var qr = (string)(await Admin("enrol?user=" + user))["qr"];
            _host.Run("wait (RegisterAccountView)");
            Assert.Contains("QR code scan", _host.Run("tap Scan QR code"));
            _host.Run("answer " + QrImage(qr));
            var screen = _host.Run("wait (AddOrEditAccountView)");
            // The screen text is the failure message, so a wrong page shows what was on screen
            // instead.
            Assert.True(screen.StartsWith("== Add account (AddOrEditAccountView)"), screen);
            _host.Run("type Name " + name);
            _host.Run("tap save");
            // Saving lands on the new account's home page.
            Assert.Contains(" (AccountHomeView) [menu]", _host.Run("wait (AccountHomeView)"));
        }

        [Fact]
        public async Task EnrolmentQrCode_RegistersStoresAndConnectsTheChannel()
        {
            await EnrolWithNameAsync();

            // The menu item shows the name's initial, the account name and the domain.
            Assert.Contains("item \"E Erin at work corp\"", _host.Run("menu"));
            var logon = await Admin("logon?user=erin&app=Portal");
            // One pushed logon shows that the notification channel is connected for the new
            // account.
            Assert.Equal(1, (int)logon["pushed"]);
            Assert.Contains("Portal (AppAuthenticationView)", _host.Run("wait (AppAuthenticationView)"));
        }

        [Fact]
        public async Task RenamedAccount_ShowsItsNewNameOnItsHomePage()
        {
            await EnrolWithNameAsync();
            _host.Run("tap Edit account");
            _host.Run("type Name Erin");
            _host.Run("tap save");
            Assert.StartsWith("== Erin (AccountHomeView)", _host.Run("wait == Erin (AccountHomeView)"));
        }

        [Fact]
        public async Task VerificationPage_OffersTheAccountsWithTheDefaultChosen_DenyCloses()
        {
            await EnrolWithNameAsync();
            _host.Run("menu");
            _host.Run("tap Add account");
            await EnrolWithNameAsync("frank", "Frank");
            _host.Run("menu");
            _host.Run("tap Frank");
            _host.Run("wait == Frank (AccountHomeView)");
            // Once the account is the default, the button is gone from the screen.
            Assert.DoesNotContain("Set as default", _host.Run("tap Set as default"));
            OpenHomeTestPage();

            _host.Run("tap Verification Page");
            // The picker lists both accounts and preselects the default, the second one.
            Assert.Contains("picker \"Select account\": \"Frank\" (1: Erin at work | 2: Frank)", _host.Run("wait (1: Erin"));
            _host.Run("tap Deny");
            Assert.StartsWith("==  (HomeView)", _host.Run("wait (HomeView)"));
        }

        [Fact]
        public async Task OtpLink_WrongCodeFailsThenTheTokensCodeVerifies()
        {
            var link = (string)(await Admin("otplink?user=erin&app=Portal&method=OTP"))["url"];
            OpenHomeTestPage();
            _host.Run("tap OTP Page");
            // The OTP page asks for a scan, answered with the link as a QR image.
            _host.Run("answer " + QrImage(link));
            Assert.StartsWith("==  (OtpView)", _host.Run("wait (OtpView)"));

            _host.Run("type 1 000000");
            _host.Run("tap Verify");
            // wait reports a timeout if the text never appears, so no timeout means the failure
            // message was shown.
            Assert.DoesNotContain("timed out", _host.Run("wait Verification failed"));

            // This call passes true as the second Admin argument and returns the token's current
            // code.
            var code = (string)(await Admin("otp?token=erin-otp", true))["code"];
            _host.Run("type 1 " + code);
            _host.Run("tap Verify");
            var screen = _host.Run("wait Close");
            Assert.Contains("Verification successful", screen);
            Assert.Contains("button \"Close\"", screen);
        }
    }
}
