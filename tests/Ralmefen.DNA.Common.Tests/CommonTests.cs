/*
 * Unit tests for the common helpers. StringCipher's two encryption forms are checked by round trip
 * and with a wrong key. Auth codes built through the CryptoJS form are checked against matching
 * and foreign keys. The tests also cover URL-safe Base64 and the JSON shape of WebSocket messages.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Models;
using Xunit;

namespace Ralmefen.DNA.Common.Tests
{
    public class StringCipherTests
    {
        // The app encrypts with 128-bit keys (AES block size) and 16 salt bytes.
        const int KeySize = 128, SaltLength = 16;

        [Fact]
        public void EncryptThenDecryptGivesTheTextBackAndAWrongKeyDoesNot()
        {
            var text = "main-key:" + new string('x', 100) + "-ünïcode";
            var cipher = StringCipher.Encrypt(text, "pass phrase", KeySize, SaltLength);

            // Two encryptions of the same text must differ, so each call brings in fresh
            // randomness while still decrypting back.
            Assert.NotEqual(cipher, StringCipher.Encrypt(text, "pass phrase", KeySize, SaltLength));
            Assert.Equal(text, StringCipher.Decrypt(cipher, "pass phrase", KeySize, SaltLength));
            string wrong;
            // A wrong key may either throw on decryption or yield other text, and both count as a
            // pass.
            try { wrong = StringCipher.Decrypt(cipher, "other phrase", KeySize, SaltLength); }
            catch (System.Security.Cryptography.CryptographicException) { wrong = null; }
            Assert.NotEqual(text, wrong);
        }

        [Fact]
        public void CryptoJsFormRoundTripsAndAWrongPasswordGivesNull()
        {
            var cipher = StringCipher.EncryptCryptoJS("secret value", "pw");
            Assert.Equal("secret value", StringCipher.DecryptCryptoJS(cipher, "pw"));
            Assert.NotEqual("secret value", StringCipher.DecryptCryptoJS(cipher, "other"));
            // A Base64 input that EncryptCryptoJS did not produce must yield null rather than
            // throw.
            Assert.Null(StringCipher.DecryptCryptoJS("c2hvcnQ=", "pw"));
        }
    }

    public class AuthCodeHelperTests
    {
        static Func<string, string> Encrypt(string key) => s => StringCipher.EncryptCryptoJS(s, key);
        static Func<string, string> Decrypt(string key) => s => StringCipher.DecryptCryptoJS(s, key);

        [Fact]
        public void AGeneratedCodeValidatesOnlyWithItsOwnMachineKey()
        {
            var code = AuthCodeHelper.GenerateAuthCode(Encrypt("machine-a"));

            Assert.True(AuthCodeHelper.ValidateAuthCode(Decrypt("machine-a"), code));
            Assert.False(AuthCodeHelper.ValidateAuthCode(Decrypt("machine-b"), code));
            Assert.False(AuthCodeHelper.ValidateAuthCode(Decrypt("machine-a"), null));
            // Right key, but not the marker and a GUID inside.
            var foreign = Encrypt("machine-a")(Base64Utils.ByteArrayToBase64StringURLSafe(Base64Utils.GetBytes("OTHER" + Guid.NewGuid())));
            Assert.False(AuthCodeHelper.ValidateAuthCode(Decrypt("machine-a"), foreign));
            // The marker is present but what follows is not a GUID, so validation must still fail.
            var noGuid = Encrypt("machine-a")(Base64Utils.ByteArrayToBase64StringURLSafe(Base64Utils.GetBytes("DNA_AUTH_CODEnot-a-guid")));
            Assert.False(AuthCodeHelper.ValidateAuthCode(Decrypt("machine-a"), noGuid));
        }
    }

    public class Base64UtilsTests
    {
        [Fact]
        public void UrlSafeFormHasNoPlusSlashOrPaddingAndDecodesEveryLength()
        {
            // The bits 111110 111111 111110 111111 give indices 62, 63, 62, 63, the two characters
            // that differ between the alphabets.
            var bytes = new byte[] { 0xfb, 0xff, 0xbf };
            Assert.Equal("+/+/", bytes.ByteArrayToBase64String());
            Assert.Equal("-_-_", bytes.ByteArrayToBase64StringURLSafe());
            // Two zero bytes make three characters; the standard "=" padding is dropped.
            Assert.Equal("AAA", new byte[2].ByteArrayToBase64StringURLSafe());

            for (int n = 0; n < 8; n++)
            {
                // Lengths 0 to 7 cover every remainder mod 3; values 256 and 257 wrap to 0 and 1
                // in the byte cast.
                var data = Enumerable.Range(250, n).Select(i => (byte)i).ToArray();
                Assert.Equal(data, data.ByteArrayToBase64StringURLSafe().Base64StringToByteArrayURLSafe());
            }
            // Five characters leave a remainder of 1 mod 4, which no byte count can encode.
            Assert.Throws<FormatException>(() => "abcde".Base64StringToByteArrayURLSafe());
        }
    }

    public class WebSocketMessageTests
    {
        [Fact]
        public void UpdateMessageGoesOutWithTheServerNamesAndAPushIsReadInTwoSteps()
        {
            var update = new WssUpdateMessage { MessageType = WssConstants.UpdateMessageType, Adds = new() { "r1" }, AccessToken = "t" };
            Assert.Equal("{\"adds\":[\"r1\"],\"removals\":null,\"accessToken\":\"t\",\"msgType\":\"UPDATE_CONN_INFO\"}", JsonConvert.SerializeObject(update));

            var logon = new LoginNotification { Sid = "s1", App = "Portal", UserId = "u1", Timestamp = DateTimeOffset.UnixEpoch };
            // The data field is a JSON string holding serialized JSON, so it is deserialized a
            // second time.
            var push = "{\"target\":\"r1\",\"eventType\":\"DNA_START_LOGON\",\"data\":" + JsonConvert.ToString(JsonConvert.SerializeObject(logon)) + "}";
            var received = JsonConvert.DeserializeObject<WssLoginNotification>(push);

            Assert.Equal("DNA_START_LOGON", received.EventType);
            var data = JsonConvert.DeserializeObject<LoginNotification>(received.Data);
            Assert.Equal(("s1", "Portal", "u1"), (data.Sid, data.App, data.UserId));
        }
    }
}
