/*
 * Static extension helpers for hashing and for converting between text and bytes. GetBytes and
 * GetString are the UTF-8 pair. The URL-safe pair swaps '+' and '/' for '-' and '_' and drops the
 * '=' padding, and the decoder reverses this before calling Convert.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Ralmefen.DNA.Common
{
    public static class Base64Utils
    {
        /// <summary>
        /// Returns 32 uppercase hex characters. The input is read as ASCII, so every non-ASCII
        /// character hashes as '?'.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

        public static string ByteArrayToBase64String(this byte[] input)
        {
            return System.Convert.ToBase64String(input);
        }

        public static byte[] Base64StringToByteArray(this string input)
        {
            return System.Convert.FromBase64String(input);
        }

        public static string ByteArrayToBase64StringURLSafe(this byte[] input)
        {
            return System.Convert.ToBase64String(input).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static byte[] Base64StringToByteArrayURLSafe(this string input)
        {
            input = input.Replace('-', '+');
            input = input.Replace('_', '/');
            // Restores the padding from the length mod 4; for example, a 66-character input has
            // remainder 2 and gets "==". A remainder of 1 cannot come from
            // ByteArrayToBase64StringURLSafe.
            switch (input.Length % 4)
            {
                case 0:
                    break;

                case 1:
                    input += "===";
                    break;

                case 2:
                    input += "==";
                    break;

                case 3:
                    input += "=";
                    break;
            }
            return System.Convert.FromBase64String(input);
        }

        public static byte[] GetBytes(this string stringToConvert)
        {
            return System.Text.Encoding.UTF8.GetBytes(stringToConvert);
        }

        public static string GetString(this byte[] bytes)
        {
            return System.Text.Encoding.UTF8.GetString(bytes);
        }
    }
}
