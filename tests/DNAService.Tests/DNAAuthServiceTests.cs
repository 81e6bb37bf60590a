/*
 * Runs the DNAService process started by ServiceFixture and calls it over a duplex net.tcp Client.
 * Each call sends a fresh code from Code(), and successful replies hand back a code that IsValid
 * accepts. The U2F, fingerprint and FIDO2 tests plug a device in by creating its folder under the
 * fixture's root, and the U2F test deletes its folder again. Within one test the steps run in
 * order, because the service keeps state between calls: a PIN set once is still set, and a
 * registered key can later sign. Callback messages collect in Client.Messages, which the tests
 * read after the calls.
 */
using DNA.WPF.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PeterO.Cbor;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Fido2;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using static DNAService.Tests.ServiceFixture;

namespace DNAService.Tests
{
	public class DNAAuthServiceTests : IClassFixture<ServiceFixture>
	{
		/// <summary>
		/// Put into the U2F challenge and the one request whose appId must match the registered
		/// key; other.example is the appId that must not match.
		/// </summary>
		private const string AppId = "https://portal.example";
		private readonly ServiceFixture _fx;

		public DNAAuthServiceTests(ServiceFixture fx)
		{
			_fx = fx;
		}

		[Fact]
		public void ReverseString_ReversesAndHandsBackANewCode()
		{
			using (var c = new Client(_fx.Address))
			{
				// A code from Code() is accepted, and the reply carries a new code, which IsValid
				// checks.
				var r = c.Service.ReverseString(Code(), "abc");
				Assert.Equal("cba", r.Result);
				Assert.True(IsValid(r.AuthCode));
			}
		}

		[Fact]
		public void CodeNotProtectedOnThisMachine_IsAnswered401WithoutANewCode()
		{
			// The identity transform leaves the code unencrypted with this machine's key, so the
			// service must reject it; the array holds all twelve contract operations, each called
			// with that code.
			var bad = AuthCodeHelper.GenerateAuthCode(s => s);
			var calls = new Func<IDNAAuthServiceContract, ServiceResult>[]
			{
				s => s.ReverseString(bad, "abc"), s => s.GetDevicePrint(bad, "h", "s", 0, 0),
				s => s.AuthenticateListWithChallenge(bad, "[]", 1), s => s.RegisterWithChallenge(bad, "{}", AppId, 1),
				s => s.CancelOperation(bad), s => s.ScanFingerprint(bad), s => s.CancelScanFingerprint(bad),
				s => s.Fido2Register(bad, new RegistrationData { Origin = "o" }, "p", null, 1),
				s => s.Fido2Authenticate(bad, new AuthenticationData(), null, 1, false),
				s => s.Fido2SetPIN(bad, "p", "1234"), s => s.Fido2ResetDevice(bad, "p", "1234"), s => s.Fido2GetDeviceList(bad)
			};
			using (var c = new Client(_fx.Address))
			{
				// Every rejected call must give ErrorCode 401 and no AuthCode, so a client holding
				// a bad code never gets a valid one back.
				Assert.All(calls.Select(call => call(c.Service)), r => Assert.True(r.ErrorCode == 401 && r.AuthCode == null));
			}
		}

		[Fact]
		public void GetDevicePrint_BindsTheCredentialToTheSessionAndAddsDeviceInfoOnRequest()
		{
			using (var c = new Client(_fx.Address))
			{
				// Both calls use the same host but different session ids; the last argument is 0
				// here and 1 in the next call, and only the call with 1 gets deviceInfo in its
				// JSON.
				var first = c.Service.GetDevicePrint(Code(), "portal.example", "S1", 1, 0);
				var second = c.Service.GetDevicePrint(Code(), "portal.example", "S2", 1, 1);
				Assert.True(IsValid(first.AuthCode));
				var a = JObject.Parse(first.Result);
				var b = JObject.Parse(second.Result);
				Assert.Equal("S1", (string)a["sessionId"]);
				// token.deviceId stays the same across the two sessions while devicePrint changes,
				// so the print depends on the session and the device id does not.
				Assert.Equal((string)a["token"]["deviceId"], (string)b["token"]["deviceId"]);
				Assert.NotEqual((string)a["devicePrint"], (string)b["devicePrint"]);
				Assert.Null(a["deviceInfo"]);
				Assert.NotNull(b["deviceInfo"]);
			}
		}

		[Fact]
		public void U2f_RegistersAKeyThenSignsOnlyForItsAppId()
		{
			// Creating U2fDir, which the fixture passes to the service as U2FH_DEVICE_DIR, plugs
			// in a key; the finally block removes it so later tests see no key.
			Directory.CreateDirectory(_fx.U2fDir);
			try
			{
				using (var c = new Client(_fx.Address))
				{
					var challenge = JsonConvert.SerializeObject(new { challenge = "cmVnaXN0ZXI", version = "U2F_V2", appId = AppId });
					var reg = JsonConvert.DeserializeObject<FidoDeviceResult>(c.Service.RegisterWithChallenge(Code(), challenge, AppId, 10).Result);
					Assert.Equal(FidoResultStatus.Success, reg.Status);
					// The U2F raw registration message starts with byte 0x05, then the 65-byte
					// public key in bytes 1–65, then the key-handle length in byte 66 and the key
					// handle from byte 67; with data[66] = 64 the handle is bytes 67–130.
					var data = ((string)JObject.Parse(reg.DeviceResult)["registrationData"]).Base64StringToByteArrayURLSafe();
					Assert.Equal(5, data[0]);
					var keyHandle = data.Skip(67).Take(data[66]).ToArray().ByteArrayToBase64StringURLSafe();

					AuthenticateRequest Request(string appId) => new AuthenticateRequest { Challenge = "c2lnbg", AppId = appId, KeyHandle = keyHandle, Version = "U2F_V2" };
					FidoDeviceResult Sign(params AuthenticateRequest[] requests) =>
						JsonConvert.DeserializeObject<FidoDeviceResult>(c.Service.AuthenticateListWithChallenge(Code(), JsonConvert.SerializeObject(requests), 10).Result);

					// Two requests go in one list, and the first names another appId; the service
					// must skip it and sign the second, returning our key handle.
					var signed = Sign(Request("https://other.example"), Request(AppId));
					Assert.Equal(FidoResultStatus.Success, signed.Status);
					Assert.Equal(keyHandle, (string)JObject.Parse(signed.DeviceResult)["keyHandle"]);
					Assert.Equal(FidoResultStatus.NotMatch, Sign(Request("https://other.example")).Status);
					// Callbacks arrive on WCF threads independently of the call's reply, so the
					// test gives them time before checking Messages.
					Thread.Sleep(300);
					Assert.Contains("registered", c.Messages);
					Assert.Contains("authenticated", c.Messages);
				}
			}
			finally
			{
				Directory.Delete(_fx.U2fDir, true);
			}
		}

		[Fact]
		public void U2f_WaitForAKeyEndsOnCancelFromAnotherChannelOrOnTimeout()
		{
			using (var waiting = new Client(_fx.Address))
			using (var other = new Client(_fx.Address))
			{
				var challenge = JsonConvert.SerializeObject(new { challenge = "cmVnaXN0ZXI", version = "U2F_V2", appId = AppId });
				// The register call blocks while it waits for a key (timeout 60 s), so it runs on
				// a task while the other channel cancels it.
				var register = Task.Run(() => waiting.Service.RegisterWithChallenge(Code(), challenge, AppId, 60));
				// The cancel must come once the service waits for a key: it clears an earlier cancel just after this message.
				Assert.True(SpinWait.SpinUntil(() => { lock (waiting.Messages) return waiting.Messages.Contains("waiting_for_device"); }, 30000));
				// Once the message arrives, the half second lets the service get past the point
				// where it resets the cancel flag.
				Thread.Sleep(500);
				Assert.Equal("Canceled", other.Service.CancelOperation(Code()).Result);
				// Ten seconds is far below the 60 s timeout, so finishing here shows the cancel
				// ended the wait.
				Assert.True(register.Wait(10000));
				Assert.Equal("Cancelled by user", JsonConvert.DeserializeObject<FidoDeviceResult>(register.Result.Result).ErrorMessage);
				Assert.Contains("waiting_for_device", waiting.Messages);

				var request = new[] { new AuthenticateRequest { Challenge = "c2lnbg", AppId = AppId, KeyHandle = "a2V5", Version = "U2F_V2" } };
				// No U2F folder exists at this point, so the one-second wait ends in "FIDO
				// timeout" rather than a device error.
				var timedOut = waiting.Service.AuthenticateListWithChallenge(Code(), JsonConvert.SerializeObject(request), 1);
				Assert.Equal("FIDO timeout", JsonConvert.DeserializeObject<FidoDeviceResult>(timedOut.Result).ErrorMessage);
			}
		}

		[Fact]
		public void ScanFingerprint_ReturnsTheSampleAndIsCancelledFromAnotherChannel()
		{
			using (var c = new Client(_fx.Address))
			using (var other = new Client(_fx.Address))
			{
				// SensorDir does not exist yet, so no sensor is plugged in.
				Assert.Equal("res_no_fingerprint_device", c.Service.ScanFingerprint(Code()).ErrorMessage);

				Directory.CreateDirectory(_fx.SensorDir);
				var finger = Path.Combine(_fx.Root, "finger.bmp");
				// The 4×3 bitmap is written outside the sensor folder and then moved in, so the
				// folder never holds a half-written file.
				using (var bitmap = new Bitmap(4, 3))
				{
					bitmap.Save(finger, ImageFormat.Bmp);
				}
				File.Move(finger, Path.Combine(_fx.SensorDir, "finger.bmp"));
				var scanned = c.Service.ScanFingerprint(Code());
				Assert.True(IsValid(scanned.AuthCode));
				// The result is the sample as Base64 image bytes; a width of 4 shows it is the
				// bitmap just placed there.
				using (var image = Image.FromStream(new MemoryStream(scanned.Result.Base64StringToByteArray())))
				{
					Assert.Equal(4, image.Width);
				}

				// This scan is still running after 1.5 s when the second channel cancels it; it
				// must then return no image and the WINBIO_E_CANCELED message.
				var scan = Task.Run(() => c.Service.ScanFingerprint(Code()));
				Thread.Sleep(1500);
				Assert.Equal("Cancelled", other.Service.CancelScanFingerprint(Code()).Result);
				Assert.True(scan.Wait(10000));
				Assert.Null(scan.Result.Result);
				Assert.Equal("WINBIO_E_CANCELED", scan.Result.ErrorMessage);
			}
		}

		[Fact]
		public void Fido2_PinRegisterAssertAndReset()
		{
			using (var c = new Client(_fx.Address))
			{
				// AllowCredentials starts empty and gets the new credential later, so the same
				// object serves the assertions before and after registration.
				var auth = new AuthenticationData
				{
					Origin = "portal.example",
					PublicKeyCredentialRequestOptions = new PublicKeyCredentialRequestOptions { Challenge = "c2lnbg", RpId = "portal.example", AllowCredentials = new List<AllowCredential>() }
				};
				T Call<T>(ServiceResult r) => JsonConvert.DeserializeObject<T>(r.Result);
				DeviceAssertionServiceResult Assert2(string pin) => Call<DeviceAssertionServiceResult>(c.Service.Fido2Authenticate(Code(), auth, pin, 5, false));
				Assert.Empty(Call<DeviceListServiceResult>(c.Service.Fido2GetDeviceList(Code())).DeviceList);
				// With no FIDO2 folder there is no device, and asserting without one gives this
				// error code.
				Assert.Equal(1102, Assert2(null).ErrorCode);

				// The folder's full path serves as the device path for SetPIN, Register and Reset.
				var key = Directory.CreateDirectory(Path.Combine(_fx.Fido2Dir, "key1")).FullName;
				Assert.False(Assert.Single(Call<DeviceListServiceResult>(c.Service.Fido2GetDeviceList(Code())).DeviceList).HasPIN);
				Assert.Equal(0, Call<SetPinServiceResult>(c.Service.Fido2SetPIN(Code(), key, "1234")).ErrorCode);
				Assert.True(Assert.Single(Call<DeviceListServiceResult>(c.Service.Fido2GetDeviceList(Code())).DeviceList).HasPIN);
				// After the PIN is set, a second SetPIN with another PIN must fail, because the
				// PIN from the previous step is kept.
				Assert.NotEqual(0, Call<SetPinServiceResult>(c.Service.Fido2SetPIN(Code(), key, "5678")).ErrorCode);

				var reg = new RegistrationData
				{
					Origin = "portal.example", Challenge = "cmVnaXN0ZXI",
					Rp = new Rp { Id = "portal.example", Name = "Portal" },
					User = new User { Id = "u1", Name = "ann", DisplayName = "Ann" }
				};
				DeviceRegisterServiceResult Register(string path, string pin) => Call<DeviceRegisterServiceResult>(c.Service.Fido2Register(Code(), reg, path, pin, 5));
				// The first three calls leave out the path, leave out the PIN or give a wrong PIN,
				// and each expects its own error code; only the last call, with the right PIN,
				// registers.
				Assert.Equal(1008, Register(null, "1234").ErrorCode);
				Assert.Equal(40102, Register(key, null).ErrorCode);
				Assert.Equal(401, Register(key, "0000").ErrorCode);
				var made = Register(key, "1234");
				Assert.Equal(0, made.ErrorCode);

				// The attestation object carries the credential's public key (COSE RSA): the assertion must verify with it.
				var att = CBORObject.DecodeFromBytes(made.Fido2DeviceRegisterResponse.AttestationObject.Base64StringToByteArrayURLSafe());
				Assert.Equal("packed", att["fmt"].AsString());
				var authData = att["authData"].GetByteString();
				// In WebAuthn authData, 32 bytes of rpIdHash, 1 flag byte, a 4-byte counter and a
				// 16-byte AAGUID fill bytes 0–52; bytes 53–54 hold the credential-id length
				// big-endian (0x00 0x40 gives 64), the id starts at 55, and the COSE key follows
				// at 55 + length.
				var idLength = authData[53] << 8 | authData[54];
				Assert.Equal(made.CredentialId, authData.Skip(55).Take(idLength).ToArray().ByteArrayToBase64StringURLSafe());
				var cose = CBORObject.DecodeFromBytes(authData.Skip(55 + idLength).ToArray());
				var rsa = RSA.Create();
				// In a COSE RSA key, label -1 holds the modulus n and label -2 the exponent e.
				rsa.ImportParameters(new RSAParameters { Modulus = cose[CBORObject.FromObject(-1)].GetByteString(), Exponent = cose[CBORObject.FromObject(-2)].GetByteString() });

				// Naming the new credential lets the assertion succeed without a PIN and return
				// that credential's id.
				auth.PublicKeyCredentialRequestOptions.AllowCredentials.Add(new AllowCredential { Type = "public-key", Id = made.CredentialId });
				var asserted = Assert2(null);
				Assert.Equal(made.CredentialId, asserted.CredentialId);
				var response = asserted.Fido2DeviceAssertionResponse;
				// A WebAuthn assertion signs authenticatorData followed by the SHA-256 of
				// clientDataJSON; this key is checked as RS256, PKCS#1 v1.5 with SHA-256.
				var signed = response.AuthenticatorData.Base64StringToByteArrayURLSafe()
					.Concat(SHA256.Create().ComputeHash(response.ClientDataJSON.Base64StringToByteArrayURLSafe())).ToArray();
				Assert.True(rsa.VerifyData(signed, response.Signature.Base64StringToByteArrayURLSafe(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

				// Reset takes the device path and a new PIN; asserting afterwards with that PIN
				// returns this error code and a NewKeyCount of 1.
				Assert.Equal(0, Call<SetPinServiceResult>(c.Service.Fido2ResetDevice(Code(), key, "4321")).ErrorCode);
				var after = Assert2("4321");
				Assert.Equal(1010, after.ErrorCode);
				Assert.Equal(1, after.NewKeyCount);
			}
		}
	}
}
