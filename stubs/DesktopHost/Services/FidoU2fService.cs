// Stand-in for the WPF head's FidoU2fService (001 Services/FidoU2fService.cs), which has the DNA service drive a
// USB security key (libfido2 for FIDO2, libu2f-host for U2F). Here the key is a software one, always plugged in and
// touched: it makes ES256 credentials ("packed" self attestation for FIDO2, a self-signed attestation certificate
// for U2F), signs assertions with a counter, and keeps the CTAP PIN rules (set, retries, blocked, required).
// Its state is kept in securitykey.json in the data folder. Results have the shapes the DNA service answers with.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PeterO.Cbor;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Fido2;

namespace Ralmefen.DNA.DesktopHost.Services
{
    public class FidoU2fService : IFidoU2fService
    {
        public const string DevicePath = "software://securitykey";

        private sealed class KeyCredential
        {
            public string Id;
            public string RpId;
            public string Key;
            public uint Count;
        }

        private sealed class KeyState
        {
            public string Pin;
            /// <summary>
            /// CTAP2 also starts an authenticator at 8 PIN retries. A real key, however, blocks PIN
            /// use after 3 wrong tries in a row until it is power-cycled. This counter models only
            /// the total, which is kept across runs in securitykey.json.
            /// </summary>
            public int PinRetries = 8;
            public string AttestationKey;
            public List<KeyCredential> Credentials = new List<KeyCredential>();
        }

        private static string StatePath => HostSettings.File("securitykey.json");

        private static KeyState Load() =>
            File.Exists(StatePath) ? JsonConvert.DeserializeObject<KeyState>(File.ReadAllText(StatePath)) : new KeyState();

        private static void Save(KeyState state)
        {
            Directory.CreateDirectory(HostSettings.DataPath);
            File.WriteAllText(StatePath, JsonConvert.SerializeObject(state));
        }

        private static ECDsa NewKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

        private static ECDsa OpenKey(string pkcs8)
        {
            var key = ECDsa.Create();
            key.ImportPkcs8PrivateKey(Convert.FromBase64String(pkcs8), out _);
            return key;
        }

        private static byte[] Sha256(string text) => SHA256.HashData(Encoding.UTF8.GetBytes(text));

        private static byte[] Sign(ECDsa key, params byte[][] parts) =>
            key.SignData(parts.SelectMany(p => p).ToArray(), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

        private static byte[] BigEndian(uint value) => BitConverter.GetBytes(value).Reverse().ToArray();

        /// <summary>CTAP PIN check: null when the PIN is right, else the DNA service's error code.</summary>
        private static int? CheckPin(KeyState state, string pin)
        {
            // A real CTAP2 authenticator never receives the PIN itself: the platform sends a hash
            // of it through the PIN protocol. Here the PIN arrives as text. Its full SHA-256, in
            // base64, is what gets compared and stored.
            if (string.IsNullOrEmpty(pin))
                return state.Pin == null ? (int?)null : Fido2Constants.PINRequired;
            if (state.Pin == null)
                return Fido2Constants.CtapError;
            if (state.PinRetries <= 0)
                return Fido2Constants.PINBlocked;
            if (Convert.ToBase64String(Sha256(pin)) != state.Pin)
            {
                state.PinRetries--;
                Save(state);
                return state.PinRetries <= 0 ? Fido2Constants.PINBlocked : Fido2Constants.InvalidPin;
            }
            state.PinRetries = 8;
            return null;
        }

        public Task<DeviceListServiceResult> Fido2GetDeviceList(CancellationToken cancellationToken)
        {
            var state = Load();
            return Task.FromResult(new DeviceListServiceResult
            {
                DeviceList = new List<FidoDevice>
                {
                    new FidoDevice { Path = DevicePath, Manufacturer = "Ralmefen DesktopHost", ProductString = "Software Security Key", SupportPIN = true, HasPIN = state.Pin != null }
                }
            });
        }

        /// <summary>
        /// No touch is awaited: a real key blocks until the user touches it, or until the timeout
        /// or cancellation. Here timeOut, messageCallback and cancellationToken are not used, and
        /// the credential is made at once.
        /// </summary>
        public Task<DeviceRegisterServiceResult> Fido2Register(RegistrationData regData, string pin, string selectedPath, int timeOut, Action<string> messageCallback, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(selectedPath))
                return Task.FromResult(new DeviceRegisterServiceResult { ErrorCode = Fido2Constants.PathCannotBeEmpty });
            var state = Load();
            var pinError = CheckPin(state, pin);
            if (pinError != null)
                return Task.FromResult(new DeviceRegisterServiceResult { ErrorCode = pinError.Value, SelectedDevicePath = selectedPath, ErrorMessage = pinError == Fido2Constants.CtapError ? "ctap_PinNotSet" : null });

            var clientData = JsonConvert.SerializeObject(new ClientData { Challenge = regData.Challenge, Origin = $"https://{regData.Origin}", Type = "webauthn.create" });
            var id = RandomNumberGenerator.GetBytes(32);
            using (var key = NewKey())
            {
                var p = key.ExportParameters(false);
                var cose = CBORObject.NewOrderedMap().Add(1, 2).Add(3, -7).Add(-1, 1).Add(-2, p.Q.X).Add(-3, p.Q.Y).EncodeToBytes();
                var authData = Sha256(regData.Rp.Id).Concat(new byte[] { (byte)(string.IsNullOrEmpty(pin) ? 0x41 : 0x45) }).Concat(BigEndian(0))
                    .Concat(new byte[16]).Concat(new byte[] { 0, (byte)id.Length }).Concat(id).Concat(cose).ToArray();
                var attStmt = CBORObject.NewOrderedMap().Add("alg", -7).Add("sig", Sign(key, authData, Sha256(clientData)));
                var attObj = CBORObject.NewOrderedMap().Add("fmt", "packed").Add("attStmt", attStmt).Add("authData", authData)
                    .EncodeToBytes(new CBOREncodeOptions("ctap2canonical=true"));
                state.Credentials.Add(new KeyCredential { Id = id.ByteArrayToBase64StringURLSafe(), RpId = regData.Rp.Id, Key = Convert.ToBase64String(key.ExportPkcs8PrivateKey()) });
                Save(state);
                return Task.FromResult(new DeviceRegisterServiceResult
                {
                    CredentialId = id.ByteArrayToBase64StringURLSafe(),
                    Fido2DeviceRegisterResponse = new DeviceRegisterResponse
                    {
                        AttestationObject = attObj.ByteArrayToBase64StringURLSafe(),
                        ClientDataJSON = Encoding.UTF8.GetBytes(clientData).ByteArrayToBase64StringURLSafe()
                    }
                });
            }
        }

        public Task<DeviceAssertionServiceResult> Fido2Authenticate(AuthenticationData authData, string pin, int timeOut, bool noUv, Action<string> messageCallback, CancellationToken cancellationToken)
        {
            var options = authData.PublicKeyCredentialRequestOptions;
            var state = Load();
            var allowed = options.AllowCredentials?.Select(c => c.Id).ToList() ?? new List<string>();
            var credential = state.Credentials.FirstOrDefault(c => c.RpId == options.RpId && allowed.Contains(c.Id));
            var pinError = string.IsNullOrEmpty(pin) ? null : CheckPin(state, pin);
            if (credential == null || pinError != null)
                return Task.FromResult(new DeviceAssertionServiceResult
                {
                    ErrorCode = Fido2Constants.AllDevicesFailedToAssert,
                    TotalDeviceCount = 1,
                    NewKeyCount = credential == null ? 1 : 0,
                    UVInvalidCount = pinError == Fido2Constants.InvalidPin ? 1 : 0,
                    UVBlockCount = pinError == Fido2Constants.PINBlocked ? 1 : 0
                });

            var clientData = JsonConvert.SerializeObject(new ClientData { Challenge = options.Challenge, Origin = $"https://{authData.Origin}", Type = "webauthn.get" });
            credential.Count++;
            Save(state);
            var data = Sha256(options.RpId).Concat(new byte[] { (byte)(string.IsNullOrEmpty(pin) ? 0x01 : 0x05) }).Concat(BigEndian(credential.Count)).ToArray();
            using (var key = OpenKey(credential.Key))
                return Task.FromResult(new DeviceAssertionServiceResult
                {
                    CredentialId = credential.Id,
                    Fido2DeviceAssertionResponse = new DeviceAssertionResponse
                    {
                        AuthenticatorData = data.ByteArrayToBase64StringURLSafe(),
                        Signature = Sign(key, data, Sha256(clientData)).ByteArrayToBase64StringURLSafe(),
                        ClientDataJSON = Encoding.UTF8.GetBytes(clientData).ByteArrayToBase64StringURLSafe()
                    }
                });
        }

        public Task<SetPinServiceResult> Fido2SetPIN(string pin, string selectedPath, int timeOut, Action<string> messageCallback, CancellationToken cancellationToken) =>
            Task.FromResult(SetPin(Load(), pin));

        public Task<SetPinServiceResult> Fido2ResetDevice(string pin, string selectedPath, int timeOut, Action<string> messageCallback, CancellationToken cancellationToken) =>
            Task.FromResult(SetPin(new KeyState { AttestationKey = Load().AttestationKey }, pin));

        private static SetPinServiceResult SetPin(KeyState state, string pin)
        {
            if (state.Pin != null)
                return new SetPinServiceResult { ErrorCode = Fido2Constants.NotAllowed, ErrorMessage = "ctap_NotAllowed" };
            if (string.IsNullOrEmpty(pin) || pin.Length < 4 || Encoding.UTF8.GetByteCount(pin) > 63)
                return new SetPinServiceResult { ErrorCode = 0x37, ErrorMessage = "ctap_PinPolicyViolation" };
            state.Pin = Convert.ToBase64String(Sha256(pin));
            state.PinRetries = 8;
            Save(state);
            return new SetPinServiceResult();
        }

        public Task<FidoDeviceResult> RegisterWithChallenge(string challengeObjectString, string challenge, string appId, string username, Action<string> messageCallback, CancellationToken cancellationToken)
        {
            messageCallback?.Invoke("touch_for_register");
            var request = JsonConvert.DeserializeObject<RegisterRequest>(challengeObjectString);
            var clientData = JsonConvert.SerializeObject(new { typ = "navigator.id.finishEnrollment", challenge = request.Challenge, origin = appId });
            var state = Load();
            using (var key = NewKey())
            using (var attestation = AttestationKey(state))
            {
                var p = key.ExportParameters(false);
                var publicKey = new byte[] { 4 }.Concat(p.Q.X).Concat(p.Q.Y).ToArray();
                var keyHandle = RandomNumberGenerator.GetBytes(64);
                var certificate = new CertificateRequest("CN=Ralmefen DesktopHost U2F", attestation, HashAlgorithmName.SHA256)
                    .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10)).RawData;
                var signature = Sign(attestation, new byte[] { 0 }, Sha256(appId), Sha256(clientData), keyHandle, publicKey);
                var registrationData = new byte[] { 5 }.Concat(publicKey).Concat(new[] { (byte)keyHandle.Length }).Concat(keyHandle)
                    .Concat(certificate).Concat(signature).ToArray();
                state.Credentials.Add(new KeyCredential { Id = keyHandle.ByteArrayToBase64StringURLSafe(), RpId = appId, Key = Convert.ToBase64String(key.ExportPkcs8PrivateKey()) });
                Save(state);
                messageCallback?.Invoke("registered");
                return Task.FromResult(new FidoDeviceResult
                {
                    Status = FidoResultStatus.Success,
                    DeviceResult = JsonConvert.SerializeObject(new FidoRegistrationResult
                    {
                        RegistrationData = registrationData.ByteArrayToBase64StringURLSafe(),
                        ClientData = Encoding.UTF8.GetBytes(clientData).ByteArrayToBase64StringURLSafe()
                    })
                });
            }
        }

        public Task<FidoDeviceResult> AuthenticateListWithChallenge(IList<AuthenticateRequest> requests, int timeOut, Action<string> messageCallback, CancellationToken cancellationToken)
        {
            messageCallback?.Invoke("touch_for_authenticate");
            var state = Load();
            var result = new FidoDeviceResult { Status = FidoResultStatus.Fail };
            foreach (var request in requests)
            {
                var credential = state.Credentials.FirstOrDefault(c => c.Id == request.KeyHandle?.TrimEnd('=') && c.RpId == request.AppId);
                if (credential == null)
                {
                    result.Status = FidoResultStatus.NotMatch;
                    continue;
                }
                credential.Count++;
                Save(state);
                var clientData = JsonConvert.SerializeObject(new { typ = "navigator.id.getAssertion", challenge = request.Challenge, origin = request.AppId });
                using (var key = OpenKey(credential.Key))
                {
                    var signature = Sign(key, Sha256(request.AppId), new byte[] { 1 }, BigEndian(credential.Count), Sha256(clientData));
                    result.Status = FidoResultStatus.Success;
                    result.DeviceResult = JsonConvert.SerializeObject(new
                    {
                        signatureData = new byte[] { 1 }.Concat(BigEndian(credential.Count)).Concat(signature).ToArray().ByteArrayToBase64StringURLSafe(),
                        clientData = Encoding.UTF8.GetBytes(clientData).ByteArrayToBase64StringURLSafe(),
                        keyHandle = request.KeyHandle
                    });
                }
                messageCallback?.Invoke("authenticated");
                return Task.FromResult(result);
            }
            return Task.FromResult(result);
        }

        /// <summary>The key's attestation key pair, made once.</summary>
        private static ECDsa AttestationKey(KeyState state)
        {
            if (state.AttestationKey == null)
                using (var key = NewKey())
                    state.AttestationKey = Convert.ToBase64String(key.ExportPkcs8PrivateKey());
            return OpenKey(state.AttestationKey);
        }
    }
}
