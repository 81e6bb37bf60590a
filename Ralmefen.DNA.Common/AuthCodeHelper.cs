/*
 * Builds and checks opaque auth codes. A code is a fixed prefix plus a new GUID, encoded as
 * URL-safe base64 through Base64Utils, then passed through an encrypt function the caller
 * supplies. Validation runs the matching decrypt function and undoes each step.
 */
using System;

namespace Ralmefen.DNA.Common
{
    public class AuthCodeHelper
    {
        private const string AuthCodePrefix = "DNA_AUTH_CODE";

        public static string GenerateAuthCode(Func<string, string> machineEncryptFunc)
        {
            var plainCode = string.Format("{0}{1}", AuthCodePrefix, Guid.NewGuid());
            var bytes = Base64Utils.GetBytes(plainCode);
            // Example: the 13-character prefix plus a 36-character GUID gives 49 bytes, which
            // encode to 66 characters once the two '=' pads are trimmed.
            var encodedBytes = Base64Utils.ByteArrayToBase64StringURLSafe(bytes);
            return machineEncryptFunc(encodedBytes);
        }

        public static bool ValidateAuthCode(Func<string, string> machineDecryptFunc, string authCode)
        {
            // An exception from the decrypt function, the base64 decode or the UTF-8 step lands in
            // the catch and returns false.
            try
            {
                if (string.IsNullOrEmpty(authCode))
                {
                    return false;
                }
                var decryptedCode = machineDecryptFunc(authCode);
                var generatedGuidBytes = Base64Utils.Base64StringToByteArrayURLSafe(decryptedCode);
                var generatedStringified = Base64Utils.GetString(generatedGuidBytes);
                if (!generatedStringified.StartsWith(AuthCodePrefix)) return false;

                var guidString = generatedStringified.Substring(AuthCodePrefix.Length);
                if (!Guid.TryParse(guidString, out _))
                    return false;

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
