// Stand-in for the Ralmefen authentication server (plain stand-in): the token calls of a logon session that register
// and train tokens - keystroke, fingerprint and face training (checkToken/trainToken/resetToken), device registration
// (registerDevice for FIDO2, U2F, device print and access card; updateDevice for a device print) - the checks of the
// keystroke profile it trained, and the OTP link's credential submit (`dna/otp/verify`, for the app's OTP screen).
using System.Text.Json.Nodes;

namespace AuthServer;

public static partial class Authc
{
    /// <summary>Keystroke and face tokens: {training, progress}; fingerprint tokens: the trained fingers with their sample counts.</summary>
    static JsonObject TokenState(Token t) => t.AuthMethod == "FGP"
        ? new JsonObject { ["fingers"] = new JsonArray(t.Samples.Select(f => (JsonNode)new JsonObject { ["name"] = f.Key, ["trainingCount"] = f.Value.Count }).ToArray()) }
        : new JsonObject { ["training"] = t.Training, ["progress"] = t.AuthMethod == "KSBIO" ? t.Rhythms.Count : t.Samples.GetValueOrDefault("")?.Count ?? 0 };

    /// <summary>
    /// Adds a sample: a keystroke sample (the typed text with its key timings; the same text every time, and in password
    /// mode the user's password), a fingerprint scan of a finger (action "train", or "clear" to drop that finger), or face images.
    /// </summary>
    static JsonObject Train(User user, Token token, JsonNode body)
    {
        switch (token.AuthMethod)
        {
            case "KSBIO":
                var text = Json.Str(body, "typeText");
                var rhythm = Rhythm(Json.Str(body, "typePrint"));
                if (string.IsNullOrEmpty(text) || rhythm == null) throw new Fail(402, "no typing sample");
                if (!PasswordMatches(user, token, body)) throw new Fail(401, "incorrect credentials");
                if (token.Rhythms.Count > 0 && (text != token.Phrase || rhythm.Length != token.Rhythms[0].Length)) throw new Fail(411, "the sample is not of the text trained so far");
                token.Phrase = text;
                if (token.Rhythms.Count < token.Training) token.Rhythms.Add(rhythm);
                break;
            case "FGP":
                var finger = Json.Str(body, "finger") ?? throw new Fail(402, "no finger named");
                if (Json.Str(body, "action") == "clear") token.Samples.Remove(finger);
                else AddSample(token, finger, Json.Str(body, "data") ?? throw new Fail(402, "no fingerprint sample"));
                break;
            case "FPR":
                var images = (Json.Get(body, "images") as JsonArray)?.Select(i => Json.Str(i, "data")).ToList();
                if (images == null || images.Count == 0 || images.Contains(null)) throw new Fail(402, "no face images");
                images.ForEach(i => AddSample(token, "", i));
                break;
            default:
                throw new Fail(402, $"{token.AuthMethod} tokens are not trained");
        }
        return TokenState(token);
    }

    static void AddSample(Token token, string key, string data)
    {
        if (!token.Samples.TryGetValue(key, out var list)) token.Samples[key] = list = new List<string>();
        list.Add(Checks.Sha256(data));
    }

    /// <summary>A keystroke token whose product method is "password" types the login name and the user's static password.</summary>
    static bool PasswordMatches(User user, Token token, JsonNode credential) =>
        !string.Equals((string)token.Product?["method"]?["name"], "password", StringComparison.OrdinalIgnoreCase)
        || Json.Str(credential, "staticPass") is string pass && pass == user.Tokens.FirstOrDefault(t => t.AuthMethod == "SPASS")?.Password;

    /// <summary>
    /// The typed text must be the trained one, and its timings must stay, on average, within the token's tolerance of the
    /// mean of the trained samples.
    /// </summary>
    static bool CheckKeystroke(User user, Token token, JsonNode credential)
    {
        if (token.Rhythms.Count < token.Training) throw new Fail(171, "keystroke token not trained");
        var rhythm = Rhythm(Json.Str(credential, "typePrint"));
        if (rhythm == null || rhythm.Length != token.Rhythms[0].Length || Json.Str(credential, "typeText") != token.Phrase || !PasswordMatches(user, token, credential)) return false;
        return rhythm.Select((t, i) => Math.Abs(t - token.Rhythms.Average(r => r[i]))).Average() <= token.Tolerance;
    }

    /// <summary>
    /// Timings of a sample [{Time, Mode, Key}] (mode 1 key down, 2 key up; ms): how long each key is held, then the time
    /// from each key press to the next. Null when no key was pressed.
    /// </summary>
    static double[] Rhythm(string typePrint)
    {
        if (JsonNode.Parse(typePrint ?? "null") is not JsonArray items) return null;
        var keys = items.Select(i => (Time: double.Parse(Json.Str(i, "time") ?? "0"), Mode: Json.Str(i, "mode"), Key: Json.Str(i, "key"))).ToList();
        var downs = keys.Select((k, i) => (k, i)).Where(d => d.k.Mode == "1").ToList();
        if (downs.Count == 0) return null;
        var held = downs.Select(d => keys.Skip(d.i + 1).Where(u => u.Mode == "2" && u.Key == d.k.Key).Select(u => u.Time - d.k.Time).FirstOrDefault());
        var between = downs.Skip(1).Zip(downs, (next, previous) => next.k.Time - previous.k.Time);
        return held.Concat(between).ToArray();
    }

    /// <summary>Registers a new token of the user from what the app sends: a FIDO2 or U2F key, a device print, or an access card.</summary>
    static JsonObject RegisterDevice(Store s, AuthSession session, User user, JsonNode body)
    {
        if (Json.Get(body, "publicKeyCredentialJson") != null) return RegisterFido2(s, session, user, body);
        if (Json.Str(body, "registerResponse") is string u2f)
        {
            var requestId = session.KeyRequests.FirstOrDefault(r => r.Value.Method == "U2F registration").Key ?? throw new Fail(194, "no registration challenge issued");
            session.KeyRequests.Remove(requestId, out var request);
            var key = Checks.CheckU2fRegistration(JsonNode.Parse(u2f), request.Challenge, s.U2fAppId) ?? throw new Fail(401, "key registration not valid");
            return AddToken(s, user, body, new Token { AuthMethod = "U2F", KeyHandle = key.KeyHandle, PublicKey = key.PublicKey, AppId = s.U2fAppId, Description = "FIDO U2F key" }, "FIDO U2F");
        }
        if (Json.Str(body, "devicePrint") != null && Json.Str(body, "deviceId") is string deviceId)
        {
            return AddToken(s, user, body, new Token { AuthMethod = "PCDNA", DeviceId = deviceId, Description = "Device print" }, "devicepass");
        }
        if (Json.Str(body, "uid") is string uid) return AddToken(s, user, body, new Token { AuthMethod = "ACCESS_CARD", Uid = uid, Description = "Access card" }, "ACCESS CARD");
        throw new Fail(402, "device registration not understood");
    }

    /// <summary>Adds a registered token; it waits for an activation code when its policy asks for one.</summary>
    static JsonObject AddToken(Store s, User user, JsonNode body, Token token, string policy)
    {
        token.Id = token.Serial = Store.NewId();
        token.AssignmentId = Store.NewId();
        token.Pin = Json.Str(body, "pin");
        token.Status = s.Policies.GetValueOrDefault(policy)?["options"]?["requestActivationCode"]?.GetValue<bool>() == true ? "INACTIVE" : "ACTIVE";
        token.Product = new JsonObject { ["name"] = token.AuthMethod, ["displayName"] = token.Description, ["policyCategoryName"] = policy };
        user.Tokens.Add(token);
        return Assignment(token, null);
    }

    /// <summary>A device print token takes the device id of this device (after its print was refused).</summary>
    static JsonObject UpdateDevice(User user, JsonNode body)
    {
        var id = Json.Str(body, "tokenAssignmentId") ?? Json.Str(body, "tokenId");
        var token = id != null ? UserToken(user, id) : user.Tokens.FirstOrDefault(t => t.AuthMethod == "PCDNA") ?? throw new Fail(160, "no PCDNA token assigned");
        token.DeviceId = Json.Str(body, "deviceId") ?? throw new Fail(402, "no device id");
        return Assignment(token, null);
    }

    /// <summary>
    /// The OTP link's submit: {dnaContextObjId, loginName, authMethod, otp}. Answers the result the real server writes to
    /// the link's Firebase path: {code (0 verified), contextId, dnaVerifyStatus, message, path, timestamp}.
    /// </summary>
    public static void MapOtpSubmit(WebApplication app, Store store)
    {
        app.MapPost("/sso/v1/dna/otp/verify", async (HttpContext c) =>
        {
            JsonNode body = null;
            try { body = await JsonNode.ParseAsync(c.Request.Body); } catch (System.Text.Json.JsonException) { }
            lock (store.Lock)
            {
                var id = Json.Str(body, "dnaContextObjId");
                int code;
                string message;
                try
                {
                    if (id == null || !store.OtpContexts.TryGetValue(id, out var context) || context.Done || context.Expires < DateTimeOffset.UtcNow)
                    {
                        throw new Fail(558, "OTP link not found, used or expired");
                    }
                    var user = store.FindUser(context.UserId);
                    if (!string.Equals(Json.Str(body, "loginName"), user.LoginName, StringComparison.OrdinalIgnoreCase)) throw new Fail(130, "user not found");
                    if (Json.Str(body, "authMethod") is string method && method != context.Method) throw new Fail(251, $"{method} is not the method of this link");
                    var token = user.Tokens.FirstOrDefault(t => t.AuthMethod == context.Method && t.Status == "ACTIVE") ?? throw new Fail(160, $"no {context.Method} token assigned");
                    context.Done = CheckCredential(new AuthSession(), user, token, context.Method, new JsonObject { ["otp"] = Json.Str(body, "otp") });
                    (code, message) = context.Done ? (0, "verified") : (401, "incorrect credentials");
                }
                catch (Fail f)
                {
                    (code, message) = (f.Code, f.Message);
                }
                return Results.Json(new
                {
                    code, contextId = id, dnaVerifyStatus = code == 0 ? "VERIFIED" : "FAILED", message,
                    path = id != null ? store.OtpContexts.GetValueOrDefault(id)?.Path : null, timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                });
            }
        });
    }
}
