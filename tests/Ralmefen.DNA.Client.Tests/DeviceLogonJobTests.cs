using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Ralmefen.DNA.DesktopHost;
using Ralmefen.DNA.DesktopHost.Services;
using Xunit;

namespace Ralmefen.DNA.Client.Tests
{
    /// <summary>
    /// The sign-in with the device-bound and biometric methods, and the expired password change, run as a user runs
    /// them: the app started by the host (software reader, camera, card reader and security key), enrolled with the
    /// stand-in server in-process.
    /// </summary>
    public sealed class DeviceLogonJobTests : HostJobTests
    {
        private string _finger, _face, _keys;

        private static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        private static string Sample(string file) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Convert.ToBase64String(File.ReadAllBytes(file)))));

        /// <summary>A key the software security key holds and the server knows: (its seed token, its entry in securitykey.json).</summary>
        private static (string Token, string Credential) SecurityKey(string method, string appId, int handleLength)
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var point = key.ExportParameters(false).Q;
            var handle = B64Url(RandomNumberGenerator.GetBytes(handleLength));
            return ($$"""{ "id": "kim-{{method}}", "authMethod": "{{method}}", "keyHandle": "{{handle}}", "appId": "{{appId}}", "publicKey": "{{B64Url(new byte[] { 4 }.Concat(point.X).Concat(point.Y).ToArray())}}" }""",
                $$"""{ "Id": "{{handle}}", "RpId": "{{appId}}", "Key": "{{Convert.ToBase64String(key.ExportPkcs8PrivateKey())}}", "Count": 0 }""");
        }

        public override async Task InitializeAsync()
        {
            NewDataFolder();
            _finger = Path.Combine(HostSettings.DataPath, "finger.png");
            _face = Path.Combine(HostSettings.DataPath, "face.png");
            File.WriteAllBytes(_finger, Encoding.UTF8.GetBytes("left index finger"));
            File.WriteAllBytes(_face, Encoding.UTF8.GetBytes("kim's face"));
            var u2f = SecurityKey("U2F", "https://127.0.0.1", 64);
            var fido2 = SecurityKey("FIDO2", "127.0.0.1", 32);
            _keys = $$"""{ "PinRetries": 8, "Credentials": [ {{u2f.Credential}}, {{fido2.Credential}} ] }""";
            File.WriteAllText(HostSettings.File("securitykey.json"), $$"""{ "PinRetries": 8, "Credentials": [ {{fido2.Credential}} ] }""");
            File.WriteAllText(HostSettings.File("accesscard.txt"), "04a1b2c3");

            await StartAsync($$"""
                { "users": [
                    { "id": "u-kim", "loginName": "kim", "domainName": "corp", "domainId": "7",
                      "steps": [ [ "KSBIO" ], [ "FGP" ], [ "FPR" ], [ "ACCESS_CARD" ], [ "LOCAL_AUTH" ], [ "U2F" ], [ "FIDO2" ] ],
                      "tokens": [
                        { "id": "kim-ksbio", "authMethod": "KSBIO", "training": 1, "tolerance": 100000, "phrase": "ralmefen keeps me safe",
                          "rhythms": [ [ {{string.Join(",", Enumerable.Repeat("0", 43))}} ] ] },
                        { "id": "kim-fgp", "authMethod": "FGP", "samples": { "Left index": [ "{{Sample(_finger)}}" ] },
                          "product": { "name": "FGP", "policyCategoryName": "Fingerprint" } },
                        { "id": "kim-fpr", "authMethod": "FPR", "training": 1, "samples": { "": [ "{{Sample(_face)}}" ] },
                          "product": { "name": "FPR", "policyCategoryName": "FaceSense" } },
                        { "id": "kim-card", "authMethod": "ACCESS_CARD", "uid": "04A1B2C3" },
                        { "id": "kim-local", "authMethod": "LOCAL_AUTH" }, {{u2f.Token}}, {{fido2.Token}} ] },
                    { "id": "u-lou", "loginName": "lou", "domainName": "corp", "domainId": "7", "steps": [ [ "SPASS" ] ],
                      "tokens": [ { "id": "lou-spass", "authMethod": "SPASS", "password": "Old-pass1", "expired": true,
                                    "product": { "name": "SPASS", "policyCategoryName": "Static Password" } } ] } ],
                  "policies": { "Ralmefen Authenticator": { "options": { "sessionTime": 15 } },
                                "Fingerprint": { "options": { "training": 1, "minFingersAllowed": 1 } },
                                "FaceSense": { "options": { "pinUsage": "I" } }, "ACCESS CARD": { "options": { "enablePin": false } },
                                "FIDO U2F": { "options": { "registerDataTimeout": 30 } }, "FIDO2": { "options": { "registerDataTimeout": 30 } },
                                "Static Password": { "options": { "pinLength": 8, "pinCharacters": "N,U,L" } } } }
                """);
        }

        /// <summary>Enrols the user from the enrolment QR code (a PNG "screen"), then raises a logon request for them.</summary>
        private async Task<string> EnrolAndRaiseLogonAsync(string user)
        {
            await EnrolAsync(user);
            var sid = (string)(await Admin($"logon?user={user}&app=Portal"))["sid"];
            Assert.Contains("Portal (AppAuthenticationView)", _host.Run("wait (AppAuthenticationView)"));
            return sid;
        }

        /// <summary>The number the page gives the entry whose caption holds the text.</summary>
        private static string Entry(string screen, string caption) =>
            Regex.Match(screen, @"\[(\d+)\] entry ""[^""]*" + Regex.Escape(caption)).Groups[1].Value;

        private async Task SignedInAsync(string sid, string screen)
        {
            // The verify call may still be on its way when the tap returns.
            if (!screen.Contains("Authentication successful"))
                screen = _host.Run("wait Authentication successful");
            Assert.Contains("Authentication successful", screen);
            Assert.True((bool)(await Admin("sessions/" + sid, true))["done"]);
        }

        [Fact]
        public async Task EachDeviceAndBiometricMethod_SignsItsStepIn_ARefusedOneIsTriedAgain()
        {
            var sid = await EnrolAndRaiseLogonAsync("kim");
            // Keystroke: the typed text and its rhythm are one sample; a wrong text is refused, the retyped one passes.
            var screen = _host.Run("wait Type this text");
            _host.Run($"type {Entry(screen, "Type this text")} Type frelly");
            Assert.Contains("Invalid credentials.", _host.Run("tap Continue"));
            _host.Run($"type {Entry(screen, "Type this text")} ralmefen keeps me safe");
            Assert.Contains("fingerprint reader", _host.Run("tap Continue"));
            // Fingerprint, then face: the trained finger and face pass.
            Assert.Contains("\"FPR\"", _host.Run("answer " + _finger));
            _host.Run("tap start");
            _host.Run("answer " + _face);
            // Access card (read from the reader), then the app PIN in place of Windows Hello, which this PC lacks.
            // (A card read straight after the face step comes within the app's half-second guard against double taps.)
            if (_host.Run("answer " + _face).Contains("The access card was read."))
                _host.Run("tap Continue");
            screen = _host.Run("wait entry \"Enter PIN");
            Assert.Contains("\"LOCAL_AUTH\"", screen);
            _host.Run($"type {Entry(screen, "Enter PIN")} 1357");
            // U2F: the key does not hold the credential yet, so the read fails; once it does, "Try again" signs it in.
            Assert.Contains("button \"Try again\"", _host.Run("tap Verify"));
            File.WriteAllText(HostSettings.File("securitykey.json"), _keys);
            // FIDO2 follows by itself (or with Continue, within that guard), and the logon is done.
            screen = _host.Run("tap Try again");
            await SignedInAsync(sid, screen.Contains("Authentication successful") ? screen : _host.Run("tap Continue"));
        }

        [Fact]
        public async Task ExpiredPassword_IsChangedUnderTheTokenPolicy_AndTheLogonGoesOn()
        {
            var sid = await EnrolAndRaiseLogonAsync("lou");
            _host.Run("type Enter password Old-pass1");
            var screen = _host.Run("tap Continue");
            Assert.Contains("(ChangeSecurityCodeView)", screen);
            Assert.Contains("Your password has expired.", screen);
            _host.Run("type 1 Old-pass1");
            _host.Run("type 2 newpass1");
            _host.Run("type 3 newpass1");
            Assert.Contains("Must contain an uppercase letter.", _host.Run("tap Change"));
            _host.Run("type 1 wrong-Pass1");
            _host.Run("type 2 NewPass12");
            _host.Run("type 3 NewPass12");
            Assert.Contains("Server error 407", _host.Run("tap Change"));
            _host.Run("type 1 Old-pass1");
            await SignedInAsync(sid, _host.Run("tap Change"));
        }
    }
}
