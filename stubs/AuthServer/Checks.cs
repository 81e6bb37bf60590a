// Stand-in for the Ralmefen authentication server (plain stand-in): the checks it makes on what the app sends -
// OTP by value (HOTP RFC 4226 / TOTP RFC 6238, challenge-response as HOTP over the issued challenge), grid card
// and grid-on-screen answers, FIDO U2F and FIDO2 assertion signatures against the registered P-256 key, FIDO2 key
// and U2F key registration, and the app's HS256 logon JWT.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;

namespace AuthServer;

public static class Checks
{
    public static string Hotp(string base32Secret, long counter, int digits)
    {
        var msg = BitConverter.GetBytes(counter);
        if (BitConverter.IsLittleEndian) Array.Reverse(msg);
        var hash = HMACSHA1.HashData(Base32(base32Secret), msg);
        var offset = hash[^1] & 0x0f;
        var value = ((hash[offset] & 0x7f) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        return (value % (int)Math.Pow(10, digits)).ToString().PadLeft(digits, '0');
    }

    public static long TimeStep(Token token, DateTimeOffset at) => at.ToUnixTimeSeconds() / Math.Max(1, token.Period);

    /// <summary>The code the token shows now (TOTP) or for its next counter value (HOTP).</summary>
    public static string CurrentOtp(Token token) => token.OtpType.Equals("HOTP", StringComparison.OrdinalIgnoreCase)
        ? Hotp(token.Secret, token.Counter, token.Digits)
        : Hotp(token.Secret, TimeStep(token, DateTimeOffset.UtcNow), token.Digits);

    /// <summary>TOTP within one step either side; HOTP within a look-ahead of 10, moving the counter past the match.</summary>
    public static bool CheckOtp(Token token, string otp)
    {
        if (string.IsNullOrEmpty(token.Secret) || string.IsNullOrEmpty(otp)) return false;
        if (token.OtpType.Equals("HOTP", StringComparison.OrdinalIgnoreCase))
        {
            for (var c = token.Counter; c < token.Counter + 10; c++)
            {
                if (Hotp(token.Secret, c, token.Digits) == otp) { token.Counter = c + 1; return true; }
            }
            return false;
        }
        var step = TimeStep(token, DateTimeOffset.UtcNow);
        return new[] { step - 1, step, step + 1 }.Any(s => Hotp(token.Secret, s, token.Digits) == otp);
    }

    /// <summary>A new challenge for a challenge-response token: a grid on screen, cells of a grid card, or a number.</summary>
    public static string NewChallenge(Token token)
    {
        if (token.Path != null)
        {
            var codes = Enumerable.Range(0, 25).Select(_ => RandomNumberGenerator.GetInt32(10).ToString()).ToArray();
            return new JsonObject { ["codes"] = new JsonArray(codes.Select(c => (JsonNode)c).ToArray()), ["rows"] = 5, ["cols"] = 5, ["cellSize"] = 1, ["indices"] = "", ["wrap"] = false }.ToJsonString();
        }
        if (token.Grid == null) return Store.NewCode(8);
        var cells = new List<string>();
        while (cells.Count < 3)
        {
            var row = RandomNumberGenerator.GetInt32(token.Grid.Count);
            var cell = $"{(char)('A' + RandomNumberGenerator.GetInt32(token.Grid[row].Length))}{row + 1}";
            if (!cells.Contains(cell)) cells.Add(cell);
        }
        return string.Join(' ', cells);
    }

    /// <summary>
    /// The expected answer: on a grid on screen the codes along the user's secret path; on a grid card the characters
    /// of the named cells ("A1 C3 E2") in order; otherwise HOTP over the numeric challenge.
    /// </summary>
    public static string Answer(Token token, string challenge)
    {
        if (token.Path != null)
        {
            var codes = JsonNode.Parse(challenge)["codes"].AsArray();
            return string.Concat(token.Path.Select(i => codes[i].GetValue<string>()));
        }
        return token.Grid == null
            ? Hotp(token.Secret, long.Parse(challenge), token.Digits)
            : string.Concat(challenge.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(cell => token.Grid[int.Parse(cell[1..]) - 1][cell[0] - 'A']));
    }

    static byte[] Base32(string text)
    {
        const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        var bits = 0; var value = 0; var output = new List<byte>();
        foreach (var ch in text.ToUpperInvariant().TrimEnd('=').Replace(" ", ""))
        {
            value = (value << 5) | alphabet.IndexOf(ch);
            bits += 5;
            if (bits >= 8) { output.Add((byte)(value >> (bits - 8))); bits -= 8; }
        }
        return output.ToArray();
    }

    static ECDsa Key(string publicKey)
    {
        var bytes = Store.FromBase64Url(publicKey);
        var ec = ECDsa.Create();
        if (bytes.Length == 65 && bytes[0] == 4)
        {
            ec.ImportParameters(new ECParameters { Curve = ECCurve.NamedCurves.nistP256, Q = new ECPoint { X = bytes[1..33], Y = bytes[33..] } });
        }
        else
        {
            ec.ImportSubjectPublicKeyInfo(bytes, out _);
        }
        return ec;
    }

    static bool VerifyDer(string publicKey, byte[] data, byte[] signature)
    {
        using var ec = Key(publicKey);
        return ec.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    /// <summary>
    /// U2F sign response {keyHandle, clientData, signatureData}: the client data must carry the issued challenge, and
    /// signatureData (user presence, counter, DER signature) must verify over SHA-256(appId) | presence | counter |
    /// SHA-256(clientData) with the key registered for that key handle.
    /// </summary>
    public static bool CheckU2f(Token token, JsonNode response, string challenge)
    {
        var clientDataBytes = Store.FromBase64Url(Json.Str(response, "clientData"));
        var clientData = JsonNode.Parse(clientDataBytes);
        if (Json.Str(clientData, "challenge") != challenge || Json.Str(response, "keyHandle") != token.KeyHandle) return false;
        var signatureData = Store.FromBase64Url(Json.Str(response, "signatureData"));
        if (signatureData.Length < 6 || (signatureData[0] & 1) == 0) return false;
        var counter = (signatureData[1] << 24) | (signatureData[2] << 16) | (signatureData[3] << 8) | signatureData[4];
        var signed = SHA256.HashData(Encoding.UTF8.GetBytes(token.AppId)).Concat(signatureData[..5]).Concat(SHA256.HashData(clientDataBytes)).ToArray();
        if (!VerifyDer(token.PublicKey, signed, signatureData[5..]) || counter <= token.Counter && counter != 0) return false;
        token.Counter = counter;
        return true;
    }

    /// <summary>
    /// U2F registration response {registrationData, clientData}: a "navigator.id.finishEnrollment" client data with the
    /// issued challenge, and registration data 05 | public key (65) | key handle length | key handle | attestation
    /// certificate | signature, signed by the certificate's key over 00 | SHA-256(appId) | SHA-256(clientData) | key
    /// handle | public key. Gives the key handle and public key (base64url), or null.
    /// </summary>
    public static (string KeyHandle, string PublicKey)? CheckU2fRegistration(JsonNode response, string challenge, string appId)
    {
        var clientDataBytes = Store.FromBase64Url(Json.Str(response, "clientData") ?? "");
        var clientData = JsonNode.Parse(clientDataBytes);
        var data = Store.FromBase64Url(Json.Str(response, "registrationData") ?? "");
        if (Json.Str(clientData, "typ") != "navigator.id.finishEnrollment" || Json.Str(clientData, "challenge") != challenge || data.Length < 70 || data[0] != 5)
        {
            return null;
        }
        var publicKey = data[1..66];
        var keyHandle = data[67..(67 + data[66])];
        var certStart = 67 + data[66];
        var lengthBytes = data[certStart + 1] < 0x80 ? 0 : data[certStart + 1] & 0x7f;
        var certLength = 2 + lengthBytes + (lengthBytes == 0 ? data[certStart + 1] : data[(certStart + 2)..(certStart + 2 + lengthBytes)].Aggregate(0, (n, b) => (n << 8) | b));
        using var cert = X509CertificateLoader.LoadCertificate(data[certStart..(certStart + certLength)]);
        using var key = cert.GetECDsaPublicKey();
        var signed = new byte[] { 0 }.Concat(SHA256.HashData(Encoding.UTF8.GetBytes(appId))).Concat(SHA256.HashData(clientDataBytes)).Concat(keyHandle).Concat(publicKey).ToArray();
        if (key == null || !key.VerifyData(signed, data[(certStart + certLength)..], HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence)) return null;
        return (Store.Base64Url(keyHandle), Store.Base64Url(publicKey));
    }

    public static string Sha256(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// FIDO2 assertion {id, response{authenticatorData, clientDataJSON, signature}}: a "webauthn.get" client data with
    /// the issued challenge, authenticator data for SHA-256(rpId) with user presence, and a signature over
    /// authenticatorData | SHA-256(clientDataJSON) by the key registered for that credential id.
    /// </summary>
    public static bool CheckFido2(Token token, JsonNode assertion, string challenge)
    {
        var response = Json.Get(assertion, "response");
        var clientDataBytes = Store.FromBase64Url(Json.Str(response, "clientDataJSON"));
        var clientData = JsonNode.Parse(clientDataBytes);
        var authData = Store.FromBase64Url(Json.Str(response, "authenticatorData"));
        if (Json.Str(assertion, "id") != token.KeyHandle || Json.Str(clientData, "type") != "webauthn.get"
            || Json.Str(clientData, "challenge") != challenge || authData.Length < 37 || (authData[32] & 1) == 0
            || !authData[..32].SequenceEqual(SHA256.HashData(Encoding.UTF8.GetBytes(token.AppId))))
        {
            return false;
        }
        var signed = authData.Concat(SHA256.HashData(clientDataBytes)).ToArray();
        return VerifyDer(token.PublicKey, signed, Store.FromBase64Url(Json.Str(response, "signature")));
    }

    /// <summary>
    /// A FIDO2 registration {id, response{attestationObject, clientDataJSON}}: a "webauthn.create" client data with the
    /// issued challenge, authenticator data for SHA-256(rpId) with user presence and attested credential data whose
    /// credential id is the one sent. Gives the credential id and its P-256 key as an uncompressed point, or null.
    /// The attestation statement itself is not checked.
    /// </summary>
    public static (string KeyHandle, string PublicKey)? CheckFido2Registration(JsonNode credential, string challenge, string rpId)
    {
        var response = Json.Get(credential, "response");
        var clientData = JsonNode.Parse(Store.FromBase64Url(Json.Str(response, "clientDataJSON")));
        var pos = 0;
        var attestation = (Dictionary<object, object>)Cbor(Store.FromBase64Url(Json.Str(response, "attestationObject")), ref pos);
        var authData = (byte[])attestation["authData"];
        if (Json.Str(clientData, "type") != "webauthn.create" || Json.Str(clientData, "challenge") != challenge || authData.Length < 55
            || (authData[32] & 0x41) != 0x41 || !authData[..32].SequenceEqual(SHA256.HashData(Encoding.UTF8.GetBytes(rpId))))
        {
            return null;
        }
        var length = (authData[53] << 8) | authData[54];
        var keyHandle = Store.Base64Url(authData[55..(55 + length)]);
        pos = 55 + length;
        var key = (Dictionary<object, object>)Cbor(authData, ref pos);
        if (keyHandle != Json.Str(credential, "id") || !Equals(key[3L], -7L)) return null;
        return (keyHandle, Store.Base64Url(new byte[] { 4 }.Concat((byte[])key[-2L]).Concat((byte[])key[-3L]).ToArray()));
    }

    /// <summary>Reads one CBOR item (RFC 8949): integers as long, byte and text strings, arrays, maps; other simple values as null.</summary>
    static object Cbor(byte[] data, ref int pos)
    {
        int major = data[pos] >> 5, info = data[pos++] & 31;
        long n = info;
        if (info >= 24)
        {
            n = 0;
            for (var k = 0; k < 1 << (info - 24); k++) n = (n << 8) | data[pos++];
        }
        switch (major)
        {
            case 0: return n;
            case 1: return -1 - n;
            case 2: pos += (int)n; return data[(pos - (int)n)..pos];
            case 3: pos += (int)n; return Encoding.UTF8.GetString(data, pos - (int)n, (int)n);
            case 4:
                var list = new List<object>();
                for (var k = 0; k < n; k++) list.Add(Cbor(data, ref pos));
                return list;
            case 5:
                var map = new Dictionary<object, object>();
                for (var k = 0; k < n; k++) { var name = Cbor(data, ref pos); map[name] = Cbor(data, ref pos); }
                return map;
            default: return info == 21 ? true : info == 20 ? false : null;
        }
    }

    /// <summary>
    /// The app signs its logon JWT (sub = server user id, sid = logon session) with HS256 under the UTF-8 key
    /// registration id + device id. The claims are always checked; the signature when the device sent its uuid at
    /// registration.
    /// </summary>
    public static bool CheckJwt(string jwt, User user, AuthSession session, Registration reg)
    {
        var parts = jwt.Split('.');
        if (parts.Length != 3) return false;
        var payload = JsonNode.Parse(Store.FromBase64Url(parts[1]));
        if (Json.Str(payload, "sub") != user.Id || Json.Str(payload, "sid") is string sid && sid != session.Sid) return false;
        if (string.IsNullOrEmpty(reg?.Uuid)) return true;
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(reg.RegistrationId + reg.Uuid), Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
        return CryptographicOperations.FixedTimeEquals(mac, Store.FromBase64Url(parts[2]));
    }
}

/// <summary>Case-insensitive reads of the JSON the app sends (its serializer's names vary between camel and Pascal case).</summary>
public static class Json
{
    public static JsonNode Get(JsonNode node, string name) =>
        node is JsonObject o ? o.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value : null;

    public static string Str(JsonNode node, string name) => Get(node, name) switch
    {
        null => null,
        JsonValue v when v.TryGetValue(out string s) => s,
        var other => other.ToJsonString(),
    };
}
