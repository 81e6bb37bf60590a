/*
 * Drives the desktop host through the sign-in page for three seeded users, each with one auth
 * step: hal (FIDO2, token known to the server), jo (U2F, no tokens) and ida (fingerprint token,
 * not yet trained). Each test enrols the user, raises a logon through the admin API and keeps its
 * sid. It then answers the host's prompts with scripted commands, checking the output text.
 * SignedInAsync finishes by checking both the host's SuccessView and the server's session state.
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
    /// Registering a logon token as a user reaches it: a logon request on the sign-in page, whose token is not registered or not trained yet,
    /// leads to RegisterLogonTokenView; the host's software FIDO2 and U2F keys and fingerprint reader, the stand-in server in-process.
    /// </summary>
    public sealed class LogonTokenJobTests : HostJobTests
    {
        /// <summary>
        /// The U2F policy's pinLength of 4 matches the "at least 4 characters" message the U2F test
        /// expects for a two-digit PIN.
        /// </summary>
        const string Seed = """
            { "users": [
                { "id": "u-hal", "loginName": "hal", "domainName": "corp", "domainId": "7", "steps": [ [ "FIDO2" ] ],
                  "tokens": [ { "id": "hal-fido2", "authMethod": "FIDO2" } ] },
                { "id": "u-ida", "loginName": "ida", "domainName": "corp", "domainId": "7", "steps": [ [ "FGP" ] ],
                  "tokens": [ { "id": "ida-fgp", "authMethod": "FGP", "product": { "name": "FGP", "policyCategoryName": "Fingerprint" } } ] },
                { "id": "u-jo", "loginName": "jo", "domainName": "corp", "domainId": "7", "steps": [ [ "U2F" ] ], "tokens": [] } ],
              "policies": { "Ralmefen Authenticator": { "options": { "sessionTime": 15 } },
                            "FIDO2": { "options": { "registerDataTimeout": 30, "requestActivationCode": false } },
                            "FIDO U2F": { "options": { "registerDataTimeout": 30, "enablePin": true, "pinLength": 4, "requestActivationCode": false } },
                            "Fingerprint": { "options": { "training": 2, "minFingersAllowed": 1, "requestActivationCode": false } } } }
            """;

        public override async Task InitializeAsync()
        {
            // The new data folder must exist before StartAsync so the host starts on it with this
            // seed.
            NewDataFolder();
            await StartAsync(Seed);
        }

        public override async Task DisposeAsync()
        {
            await base.DisposeAsync();
            // Environment variables are process-wide, so the fingerprint image path is cleared
            // after disposal to keep it out of later tests.
            Environment.SetEnvironmentVariable("DNA_FINGERPRINT_IMAGE", null);
        }

        /// <summary>Enrols the user from the QR code "on screen" (a PNG file), then raises a logon request for them.</summary>
        private async Task<string> EnrolAndRaiseLogonAsync(string user)
        {
            await EnrolAsync(user);
            // The sid returned here is the session that SignedInAsync later looks up.
            return (string)(await Admin($"logon?user={user}&app=Portal"))["sid"];
        }

        private async Task SignedInAsync(string sid)
        {
            Assert.Contains("Authentication successful", _host.Run("wait (SuccessView)"));
            // Success on the host alone is not enough; the server must also report the session
            // done.
            Assert.True((bool)(await Admin("sessions/" + sid, true))["done"]);
        }

        [Fact]
        public async Task NewFido2Key_GetsAPinAndIsRegistered_ThenSignsTheLogonIn()
        {
            var sid = await EnrolAndRaiseLogonAsync("hal");
            Assert.Contains("register a new one?", _host.Run("wait Token not found"));
            // Agreeing to register shows that the key has no PIN yet, and Select opens the reset
            // view to set one.
            Assert.Contains("PIN not set", _host.Run("yes"));
            Assert.Contains("(Fido2ResetDeviceView)", _host.Run("tap Select"));
            _host.Run("type New PIN 4826");
            _host.Run("type Confirm PIN 4826");
            Assert.Contains("PIN has been set", _host.Run("tap Set PIN"));
            Assert.Contains("Ready to use", _host.Run("ok"));

            // With the PIN set, selecting the key again completes registration, and no PIN is
            // asked at logon.
            Assert.Contains("The token is registered", _host.Run("tap Select"));
            _host.Run("ok");
            await SignedInAsync(sid);
        }

        [Fact]
        public async Task NewU2fKey_IsRegistered_ThenSignsTheLogonIn()
        {
            var sid = await EnrolAndRaiseLogonAsync("jo");
            Assert.Contains("register a new one?", _host.Run("wait Token not found"));
            Assert.Contains("(RegisterLogonTokenView)", _host.Run("yes"));
            _host.Run("type PIN 12");
            _host.Run("type Confirm PIN 12");
            // PIN 12 is two characters, under the four required, so the form stays open and the
            // next PIN replaces it.
            Assert.Contains("Must be at least 4 characters long.", _host.Run("tap Submit"));
            _host.Run("type PIN 1357");
            _host.Run("type Confirm PIN 1357");
            _host.Run("tap Submit");
            Assert.Contains("(RegisterLogonTokenView)", _host.Run("wait The token is registered"));
            _host.Run("ok");
            // The logon itself then asks for the PIN just registered, 1357.
            _host.Run("wait Enter PIN");
            _host.Run("type Enter PIN 1357");
            _host.Run("tap Continue");
            await SignedInAsync(sid);
        }

        [Fact]
        public async Task UntrainedFingerprint_IsTrainedFirst_ThenSignsTheLogonIn()
        {
            var finger = Path.Combine(HostSettings.DataPath, "finger.png");
            // The host is given this file's path through the environment before the logon is
            // raised.
            File.WriteAllBytes(finger, new byte[] { 1, 2, 3, 4 });
            Environment.SetEnvironmentVariable("DNA_FINGERPRINT_IMAGE", finger);
            var sid = await EnrolAndRaiseLogonAsync("ida");
            Assert.Contains("Train your token", _host.Run("wait not trained yet"));
            _host.Run("yes");
            Assert.Contains("(TrainFingerprintView)", _host.Run("wait (TrainFingerprintView)"));
            _host.Run("tap 2");
            _host.Run("tap Next");
            await SignedInAsync(sid);
        }
    }
}
