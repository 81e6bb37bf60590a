// Stand-in for the Fido2Net package (the .NET wrapper of libfido2), which the package registry here does not serve, and
// for the FIDO2 security key behind it. Each folder under the FIDO2NET_DEVICE_DIR environment variable is one software
// authenticator; its PIN and credentials are kept in <folder>/state.json. It makes RS256 credentials ("packed" self
// attestation), signs assertions with them and keeps the CTAP PIN rules (retries, blocked, required, policy).
// Only the members DNAService calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using PeterO.Cbor;

namespace Fido2Net
{
	public static class Fido2Settings
	{
		public static FidoFlags Flags { get; set; }
	}

	[Flags]
	public enum FidoFlags
	{
		ReportNoUserId = 1
	}

	[Flags]
	public enum FidoExtensions
	{
	}

	public enum FidoCose
	{
		RS256 = -257
	}

	/// <summary>CTAP2 status codes as the authenticator reports them.</summary>
	public enum CtapStatus
	{
		InvalidCredential = 0x22,
		OperationDenied = 0x27,
		NoCredentials = 0x2E,
		NotAllowed = 0x30,
		PinInvalid = 0x31,
		PinBlocked = 0x32,
		PinAuthInvalid = 0x33,
		PinAuthBlocked = 0x34,
		PinNotSet = 0x35,
		PinRequired = 0x36,
		PinPolicyViolation = 0x37,
		UvBlocked = 0x3C,
		UvInvalid = 0x3F
	}

	public enum FidoStatus
	{
		InvalidArgument = -7
	}

	public class CtapException : Exception
	{
		public CtapException(CtapStatus code) : base($"CTAP error {code}") { Code = code; }
		public CtapStatus Code { get; }
	}

	public class FidoException : Exception
	{
		public FidoException(FidoStatus code) : base($"FIDO error {code}") { Code = code; }
		public FidoStatus Code { get; }
	}

	public class FidoCredentialRp
	{
		public string Id { get; set; }
		public string Name { get; set; }
	}

	public class FidoCredentialUser
	{
		public byte[] Id { get; set; }
		public string DisplayName { get; set; }
		public string Name { get; set; }
	}

	public class FidoCborInfo
	{
		public FidoCose[] Algos { get; set; }
	}

	public class FidoDeviceInfo
	{
		public string Path { get; set; }
		public string Manufacturer { get; set; }
		public string ProductString { get; set; }
	}

	/// <summary>The authenticators found: the folders under FIDO2NET_DEVICE_DIR, at most capacity of them.</summary>
	public sealed class FidoDeviceInfoList : IEnumerable<FidoDeviceInfo>
	{
		private readonly List<FidoDeviceInfo> _devices = new List<FidoDeviceInfo>();

		/// <summary>
		/// Lists the folders under FIDO2NET_DEVICE_DIR, sorted by name and cut to capacity, instead
		/// of the attached security keys that libfido2 enumerates; with the variable unset or the
		/// folder missing, the list is empty.
		/// </summary>
		public FidoDeviceInfoList(int capacity)
		{
			var root = Environment.GetEnvironmentVariable("FIDO2NET_DEVICE_DIR");
			if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
			{
				return;
			}
			foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d).Take(capacity))
			{
				_devices.Add(new FidoDeviceInfo { Path = dir, Manufacturer = "Software", ProductString = System.IO.Path.GetFileName(dir) });
			}
		}

		public IEnumerator<FidoDeviceInfo> GetEnumerator() => _devices.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}

	public sealed class FidoCredential : IDisposable
	{
		internal FidoCose Type;
		internal byte[] ClientData;
		internal FidoCredentialUser User;
		internal bool UvRequired;

		public FidoCredentialRp Rp { get; set; }
		public byte[] AuthData { get; internal set; }
		public byte[] Signature { get; internal set; }
		public byte[] X5C { get; internal set; }
		public byte[] Id { get; internal set; }
		public string Format { get; internal set; }

		public void SetType(FidoCose type) => Type = type;
		public void SetClientData(byte[] clientData) => ClientData = clientData;
		public void SetUser(FidoCredentialUser user) => User = user;
		/// <summary>
		/// Ignores the extensions argument.
		/// </summary>
		public void SetExtensions(FidoExtensions extensions) { }
		public void SetUserVerificationRequried(bool required) => UvRequired = required;
		public void Dispose() { }
	}

	public class FidoAssertionStatement
	{
		public byte[] AuthData { get; internal set; }
		public byte[] Id { get; internal set; }
		public byte[] Signature { get; internal set; }
	}

	public sealed class FidoAssertion : IDisposable
	{
		internal byte[] ClientData;
		internal readonly List<byte[]> Allowed = new List<byte[]>();
		internal bool UvRequired;
		internal readonly List<FidoAssertionStatement> Statements = new List<FidoAssertionStatement>();

		public string Rp { get; set; }
		public FidoAssertionStatement this[int index] => Statements[index];

		public void SetClientData(byte[] clientData) => ClientData = clientData;
		public void AllowCredential(byte[] id) => Allowed.Add(id);
		public void SetUserVerificationRequired(bool required) => UvRequired = required;
		public void Dispose() { }
	}

	internal class StoredCredential
	{
		public string RpId { get; set; }
		public byte[] Id { get; set; }
		public byte[] UserId { get; set; }
		public string Key { get; set; }
		public uint SignCount { get; set; }
	}

	internal class DeviceState
	{
		public string PinHash { get; set; }
		public int PinRetries { get; set; } = 8;
		public List<StoredCredential> Credentials { get; set; } = new List<StoredCredential>();
	}

	/// <summary>One software authenticator; its state is read on Open and written after every change.</summary>
	public sealed class FidoDevice : IDisposable
	{
		private const int MaxPinRetries = 8;
		private static readonly object FileLock = new object();
		private string _path;
		private DeviceState _state;

		public bool IsFido2 => _path != null;

		/// <summary>
		/// Reads &lt;path&gt;/state.json, or starts a fresh state with 8 PIN retries, rather than
		/// opening a device; a missing folder gives FidoException InvalidArgument.
		/// </summary>
		public void Open(string path)
		{
			if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
			{
				throw new FidoException(FidoStatus.InvalidArgument);
			}
			lock (FileLock)
			{
				var file = System.IO.Path.Combine(path, "state.json");
				_state = File.Exists(file) ? JsonConvert.DeserializeObject<DeviceState>(File.ReadAllText(file)) : new DeviceState();
			}
			_path = path;
		}

		public void Close() => _path = null;
		public void Dispose() => Close();

		/// <summary>
		/// Ignores the timeout; every call here returns at once instead of waiting on a key.
		/// </summary>
		public void SetTimeout(TimeSpan timeout) { }
		/// <summary>
		/// Fixed list holding RS256 only, not read from a device.
		/// </summary>
		public FidoCborInfo GetCborInfo() => new FidoCborInfo { Algos = new[] { FidoCose.RS256 } };
		/// <summary>
		/// Fixed false: there is no built-in user verification, so only a checked PIN sets the UV
		/// flag.
		/// </summary>
		public bool HasUV() => false;
		public bool DoesSupportUV() => false;
		public bool DoesSupportPIN() => true;
		public bool HasPIN() => Opened().PinHash != null;

		/// <summary>Wipes every credential and the PIN.</summary>
		public void Reset()
		{
			Opened();
			_state = new DeviceState();
			Save();
		}

		/// <summary>Sets a first PIN (oldPin null) or changes it (oldPin must then be right).</summary>
		public void SetPin(string oldPin, string pin)
		{
			var state = Opened();
			var length = pin == null ? 0 : Encoding.UTF8.GetByteCount(pin);
			if (length < 4 || length > 63)
			{
				throw new CtapException(CtapStatus.PinPolicyViolation);
			}
			if (state.PinHash != null)
			{
				if (oldPin == null)
				{
					throw new CtapException(CtapStatus.PinAuthInvalid);
				}
				CheckPin(oldPin);
			}
			else if (oldPin != null)
			{
				throw new CtapException(CtapStatus.PinNotSet);
			}
			state.PinHash = HashPin(pin);
			state.PinRetries = MaxPinRetries;
			Save();
		}

		public void MakeCredential(FidoCredential credential, string pin)
		{
			var state = Opened();
			var uv = Verify(pin);
			if (!uv && state.PinHash != null)
			{
				throw new CtapException(CtapStatus.PinRequired);
			}
			if (string.IsNullOrEmpty(credential.Rp?.Id) || credential.ClientData == null || credential.Type != FidoCose.RS256)
			{
				throw new FidoException(FidoStatus.InvalidArgument);
			}

			using (var rsa = new RSACryptoServiceProvider(2048))
			{
				var id = new byte[32];
				using (var rng = RandomNumberGenerator.Create())
				{
					rng.GetBytes(id);
				}
				var pub = rsa.ExportParameters(false);
				var coseKey = CBORObject.NewOrderedMap().Add(1, 3).Add(3, (int)FidoCose.RS256).Add(-1, pub.Modulus).Add(-2, pub.Exponent).EncodeToBytes();
				var authData = Concat(AuthDataHeader(credential.Rp.Id, (byte)(0x41 | (uv ? 0x04 : 0)), 0), new byte[16],
					new[] { (byte)(id.Length >> 8), (byte)id.Length }, id, coseKey);

				credential.AuthData = CBORObject.FromObject(authData).EncodeToBytes();
				credential.Signature = Sign(rsa, authData, credential.ClientData);
				credential.X5C = new byte[0];
				credential.Id = id;
				credential.Format = "packed";

				state.Credentials.Add(new StoredCredential { RpId = credential.Rp.Id, Id = id, UserId = credential.User?.Id, Key = rsa.ToXmlString(true) });
				Save();
			}
		}

		public void GetAssert(FidoAssertion assertion, string pin)
		{
			var state = Opened();
			var uv = Verify(pin);
			// Takes the first stored credential for the relying party that is in the allow list
			// (any, if the list is empty) and signs with it alone, so exactly one statement is
			// added even when several match, where a real key can return one per matching resident
			// credential.
			var stored = state.Credentials.FirstOrDefault(c => c.RpId == assertion.Rp
				&& (assertion.Allowed.Count == 0 || assertion.Allowed.Any(a => a.SequenceEqual(c.Id))));
			if (stored == null)
			{
				throw new CtapException(CtapStatus.NoCredentials);
			}

			stored.SignCount++;
			var authData = AuthDataHeader(stored.RpId, (byte)(0x01 | (uv ? 0x04 : 0)), stored.SignCount);
			using (var rsa = new RSACryptoServiceProvider())
			{
				rsa.FromXmlString(stored.Key);
				assertion.Statements.Add(new FidoAssertionStatement
				{
					AuthData = CBORObject.FromObject(authData).EncodeToBytes(),
					Id = stored.Id,
					Signature = Sign(rsa, authData, assertion.ClientData)
				});
			}
			Save();
		}

		private DeviceState Opened()
		{
			if (_path == null)
			{
				throw new FidoException(FidoStatus.InvalidArgument);
			}
			return _state;
		}

		/// <summary>True when a PIN was given and is right; a wrong one uses up a retry.</summary>
		private bool Verify(string pin)
		{
			if (pin == null)
			{
				return false;
			}
			CheckPin(pin);
			return true;
		}

		private void CheckPin(string pin)
		{
			if (_state.PinHash == null)
			{
				throw new CtapException(CtapStatus.PinNotSet);
			}
			if (_state.PinRetries <= 0)
			{
				throw new CtapException(CtapStatus.PinBlocked);
			}
			if (HashPin(pin) != _state.PinHash)
			{
				_state.PinRetries--;
				Save();
				throw new CtapException(_state.PinRetries <= 0 ? CtapStatus.PinBlocked : CtapStatus.PinInvalid);
			}
			_state.PinRetries = MaxPinRetries;
		}

		private void Save()
		{
			lock (FileLock)
			{
				File.WriteAllText(System.IO.Path.Combine(_path, "state.json"), JsonConvert.SerializeObject(_state));
			}
		}

		private static string HashPin(string pin)
		{
			using (var sha = SHA256.Create())
			{
				return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(pin)));
			}
		}

		/// <summary>rpIdHash | flags | signCount, the start of every authenticator data.</summary>
		private static byte[] AuthDataHeader(string rpId, byte flags, uint counter)
		{
			using (var sha = SHA256.Create())
			{
				return Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(rpId)), new[] { flags },
					new[] { (byte)(counter >> 24), (byte)(counter >> 16), (byte)(counter >> 8), (byte)counter });
			}
		}

		/// <summary>Signs authenticatorData followed by the SHA-256 of the client data, as WebAuthn asks.</summary>
		private static byte[] Sign(RSA rsa, byte[] authData, byte[] clientData)
		{
			using (var sha = SHA256.Create())
			{
				return rsa.SignData(Concat(authData, sha.ComputeHash(clientData ?? new byte[0])), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
			}
		}

		private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
	}
}
