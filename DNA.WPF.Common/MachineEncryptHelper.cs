/*
 * Encrypts and decrypts strings with Windows DPAPI in LocalMachine scope. The data is tied to this
 * machine instead of one user account. Strings are UTF-8 encoded, protected with MainKey as extra
 * entropy, and carried as Base64 text. Decrypt reverses each step in the opposite order.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace DNA.WPF.Common
{
	public class MachineEncryptHelper
	{
		public const string MainKey = "<ENTROPY_KEY>";

		public static string GetDeviceDecryptedValue(string value)
		{
			var decryptedData = DecryptData(Ralmefen.DNA.Common.Base64Utils.Base64StringToByteArray(value), DataProtectionScope.LocalMachine);
			return Encoding.UTF8.GetString(decryptedData);
		}

		public static string GetDeviceEncryptedValue(string value)
		{
			var raw = EncryptData(Encoding.UTF8.GetBytes(value), DataProtectionScope.LocalMachine);
			return Ralmefen.DNA.Common.Base64Utils.ByteArrayToBase64String(raw);
		}

		private static byte[] EncryptData(byte[] Buffer, DataProtectionScope scope)
		{
			if (Buffer == null)
			{
				throw new ArgumentNullException("Buffer");
			}
			// Null or empty input throws before DPAPI is called, so an empty string cannot be
			// encrypted.
			if (Buffer.Length == 0)
			{
				throw new ArgumentException("Buffer");
			}

			// These ASCII bytes are the optional entropy; Unprotect only succeeds when it is given
			// the same bytes that were passed to Protect.
			var key = Encoding.ASCII.GetBytes(MainKey);
			return ProtectedData.Protect(Buffer, key, scope);
		}

		private static byte[] DecryptData(byte[] Buffer, DataProtectionScope scope)
		{
			if (Buffer == null)
			{
				throw new ArgumentNullException("Buffer");
			}
			if (Buffer.Length == 0)
			{
				throw new ArgumentException("Buffer");
			}

			var key = Encoding.ASCII.GetBytes(MainKey);
			return ProtectedData.Unprotect(Buffer, key, scope);
		}
	}
}
