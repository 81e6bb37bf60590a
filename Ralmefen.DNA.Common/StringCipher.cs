using System;
using System.Security.Cryptography;
using System.IO;
using System.Linq;

namespace Ralmefen.DNA.Common
{
    public static class StringCipher
    {
        // This constant determines the number of iterations for the password bytes generation function.
        private const int DerivationIterations = 10000;

        /// <summary>
        /// Iteration count for the CryptoJS-compatible format. It must match the other side, or
        /// keys differ and decryption fails.
        /// </summary>
        private static readonly int CryptoJSIterations = 1000;
        /// <summary>
        /// Output is Base64 of [salt of byteLenth bytes][16-byte IV][ciphertext]. Decrypt must get
        /// the same keysize and byteLenth.
        /// </summary>
        public static string Encrypt(string plainText, string passPhrase, int keysize, int byteLenth)
        {
            // Salt and IV is randomly generated each time, but is preprended to encrypted cipher text
            // so that the same Salt and IV values can be used when decrypting.  
            var saltStringBytes = GenerateRandomBytes(byteLenth);
            var ivStringBytes = GenerateRandomBytes(16);
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
            {
                // keysize is in bits, so 256 derives a 32-byte key.
                var keyBytes = password.GetBytes(keysize / 8);
                using (var symmetricKey = new AesCryptoServiceProvider())
                {
                    symmetricKey.KeySize = keysize;
                    // AES accepts only a 128-bit block, whatever the key size.
                    symmetricKey.BlockSize = 128;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes))
                    {
                        using (var memoryStream = new MemoryStream())
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                // The final padded block is flushed before the stream is read.
                                // Without this the ciphertext would be truncated.
                                cryptoStream.FlushFinalBlock();
                                // Create the final bytes as a concatenation of the random salt bytes, the random iv bytes and the cipher bytes.
                                var cipherTextBytes = saltStringBytes.Concat(ivStringBytes).ToArray().Concat(memoryStream.ToArray()).ToArray();
                                memoryStream.Close();
                                cryptoStream.Close();
                                return Convert.ToBase64String(cipherTextBytes);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses Encrypt. Wrong keys or corrupted input throw CryptographicException, since
        /// nothing here catches it.
        /// </summary>
        public static string Decrypt(string cipherText, string passPhrase, int keysize, int byteLenth)
        {
            // Get the complete stream of bytes that represent:
            // [byteLenth bytes of Salt] + [16 bytes of IV] + [n bytes of CipherText]
            var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
            // Get the saltbytes by extracting the first byteLenth bytes from the supplied cipherText bytes.
            var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(byteLenth).ToArray();
            // Get the IV bytes by extracting the next 16 bytes from the supplied cipherText bytes.
            var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(byteLenth).Take(16).ToArray();
            // Get the actual cipher text bytes by removing the salt and IV bytes from the cipherText string.
            var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip(byteLenth + 16).Take(cipherTextBytesWithSaltAndIv.Length - (byteLenth + 16)).ToArray();

            using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
            {
                var keyBytes = password.GetBytes(keysize / 8);
                using (var symmetricKey = new AesCryptoServiceProvider())
                {
                    symmetricKey.KeySize = keysize;
                    symmetricKey.BlockSize = 128;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;
                    using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                    {
                        using (var memoryStream = new MemoryStream(cipherTextBytes))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                // The ciphertext length is an upper bound for the plaintext,
                                // because PKCS7 only adds bytes.
                                var plainTextBytes = new byte[cipherTextBytes.Length];
                                // Read until the stream ends: one Read call may return only part
                                // of the plaintext. The total count trims the padding space.
                                int decryptedByteCount = 0, read;
                                while ((read = cryptoStream.Read(plainTextBytes, decryptedByteCount, plainTextBytes.Length - decryptedByteCount)) > 0)
                                    decryptedByteCount += read;
                                memoryStream.Close();
                                cryptoStream.Close();
                                return System.Text.Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns a 64-character lowercase hex SHA-256 of the UTF-8 input.
        /// </summary>
        public static string GetHash(string value)
        {
            using (var hash = System.Security.Cryptography.SHA256.Create())
            {
                var hashedInputBytes = hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value));

                var hashedInputStringBuilder = new System.Text.StringBuilder(128);
                foreach (var b in hashedInputBytes)
                    hashedInputStringBuilder.Append(b.ToString("x2"));
                return hashedInputStringBuilder.ToString();
            }
        }

        /// <summary>
        /// Expects Base64 of [32-byte salt][16-byte IV][ciphertext]. Any failure, including input
        /// shorter than 48 bytes, returns null.
        /// </summary>
        public static string DecryptCryptoJS(string input, string password)
        {
            string outputString = null;
            try
            {
                // List of bytes to Array of bytes
                byte[] cipherBytes = Convert.FromBase64String(input);
                byte[] key_salt = new byte[32];
                byte[] encrypted_iv = new byte[16];

                byte[] encryptedBytes = new byte[cipherBytes.Length - key_salt.Length - encrypted_iv.Length];

                Array.Copy(cipherBytes, 0, key_salt, 0, key_salt.Length);
                Array.Copy(cipherBytes, key_salt.Length, encrypted_iv, 0, encrypted_iv.Length);
                Array.Copy(cipherBytes, key_salt.Length + encrypted_iv.Length, encryptedBytes, 0, encryptedBytes.Length);

                // use PBKDF2 / Rfc2898
                var key = CreateKey(password, key_salt);

                using (Aes aesAlg = Aes.Create())
                {
                    aesAlg.Key = key;
                    aesAlg.IV = encrypted_iv;
                    aesAlg.Mode = CipherMode.CBC;
                    aesAlg.Padding = PaddingMode.PKCS7;
                    // Create a decrytor to perform the stream transform.
                    ICryptoTransform decryptor = aesAlg.CreateDecryptor(aesAlg.Key, aesAlg.IV);
                    // Create the streams used for decryption.
                    using (MemoryStream msDecrypt = new MemoryStream(encryptedBytes))
                    {
                        using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                        {
                            using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                            {
                               
                                // Read the decrypted bytes from the decrypting stream
                                // and place them in a string.
                                outputString = srDecrypt.ReadToEnd();
                            }
                        }
                    }
                }
                return outputString;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Produces the layout DecryptCryptoJS reads: [32-byte salt][16-byte IV][ciphertext], all
        /// Base64 encoded.
        /// </summary>
        public static string EncryptCryptoJS(string input, string password)
        {
            // generate salt
            byte[] key_salt = GetSalt();

            // use PBKDF2 / Rfc2898
            var key = CreateKey(password, key_salt);

            // encrypt bytes
            byte[] encryptedBytes;
            byte[] encrypted_iv;
            using (Aes aesAlg = Aes.Create())
            {
                aesAlg.Key = key;
                aesAlg.Padding = PaddingMode.PKCS7;
                aesAlg.Mode = CipherMode.CBC;
                aesAlg.GenerateIV();
                encrypted_iv = aesAlg.IV;

                // Create an encryptor to perform the stream transform.
                ICryptoTransform encryptor = aesAlg.CreateEncryptor(aesAlg.Key, aesAlg.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        // Disposing the writer closes the crypto stream and writes the final
                        // padded block. The array is only read after that.
                        using (StreamWriter swEncrypt = new StreamWriter(csEncrypt))
                        {
                            swEncrypt.Write(input);
                        }
                        encryptedBytes = msEncrypt.ToArray();
                    }
                }
            }

            // Combine the byte arrays: first salt, then IV, then the encrypted bytes
            var combined = new byte[key_salt.Length + encrypted_iv.Length + encryptedBytes.Length];
            Array.Copy(key_salt, 0, combined, 0, key_salt.Length);
            Array.Copy(encrypted_iv, 0, combined, key_salt.Length, encrypted_iv.Length);
            Array.Copy(encryptedBytes, 0, combined, key_salt.Length + encrypted_iv.Length, encryptedBytes.Length);

            // Convert to base 64 and return
            return Convert.ToBase64String(combined);
        }

        /// <summary>
        /// PBKDF2 with 1000 iterations. Both sides must use this count and the same 32-byte salt.
        /// </summary>
        public static byte[] CreateKey(string password, byte[] salt)
        {
            using (Rfc2898DeriveBytes rfc2898 = new Rfc2898DeriveBytes(password, salt, CryptoJSIterations))
            {
                // 256bit key
                return rfc2898.GetBytes(32);
            }
        }

        private static byte[] GenerateRandomBytes(int byteLength)
        {
            var randomBytes = new byte[byteLength];
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                // Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }
            return randomBytes;
        }
        private static byte[] GetSalt()
        {
            var bytes = new byte[32];
            using (var keyGenerator = new RNGCryptoServiceProvider())
            {
                // Salt bytes are drawn as non-zero only.
                keyGenerator.GetNonZeroBytes(bytes);
                return bytes;
            }
        }
    }
}
