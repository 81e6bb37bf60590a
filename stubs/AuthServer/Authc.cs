// Stand-in for the Ralmefen authentication server's SSO logon API (plain stand-in): the `/authc/*` calls the app's
// AuthenticationService makes on the SSO URL of a logon request (`{base}/sso/v1`). Each call after startLogon must
// carry the logon session's `sid` (query parameter or `sid` header) and the session cookie startLogon set.
// Answers use the server envelope {error, result, message}; error 0 is success.
using System.Text.Json.Nodes;

namespace AuthServer;

public static partial class Authc
{
    public const string CookieName = "DNA_AUTHC";

    static readonly Dictionary<string, string> DisplayNames = new()
    {
        ["SPASS"] = "Password", ["OTP"] = "One-time password", ["OTPoD"] = "One-time password on demand", ["QNA"] = "Questions and answers",
        ["U2F"] = "FIDO U2F key", ["FIDO2"] = "FIDO2 key", ["GRID"] = "Grid card", ["SSTP"] = "Site stamp", ["CONFIRM"] = "Confirm", ["CNR"] = "Challenge and response",
    };

    class Fail : Exception
    {
        public readonly int Code;
        public readonly JsonNode Result;
        public Fail(int code, string message, JsonNode result = null) : base(message) { Code = code; Result = result; }
    }

    public static void Map(WebApplication app, Store store)
    {
        app.Map("/sso/v1/authc/{op}", async (HttpContext context, string op) =>
        {
            JsonNode body = null;
            if (context.Request.ContentLength > 0 || context.Request.Headers.TransferEncoding.Count > 0)
            {
                try { body = await JsonNode.ParseAsync(context.Request.Body); } catch (System.Text.Json.JsonException) { }
            }
            JsonObject reply;
            var completed = new List<AuthSession>();
            lock (store.Lock)
            {
                try
                {
                    reply = new JsonObject { ["error"] = 0, ["result"] = Dispatch(store, context, op, body, completed) };
                }
                catch (Fail f)
                {
                    reply = new JsonObject { ["error"] = f.Code, ["message"] = f.Message, ["result"] = f.Result };
                }
            }
            foreach (var session in completed) await Admin.NotifyCompleted(store, session);
            return Results.Text(reply.ToJsonString(), "application/json");
        });
    }

    static JsonNode Dispatch(Store s, HttpContext c, string op, JsonNode body, List<AuthSession> completed)
    {
        var q = c.Request.Query;
        switch (op)
        {
            case "hasIceLogonSteps":
                return App(s, q["appName"])?["iceLogon"]?.GetValue<bool>() ?? false;
            case "tokenAssignment":
                return DeviceInfo(s, q["id"]);
            case "startLogon":
                return StartLogon(s, c);
            case "dna":
                return DeleteRegistration(s, c, body);
        }
        var session = Session(s, c);
        var user = s.FindUser(session.UserId);
        switch (op)
        {
            case "userLogonProcedure":
                if (!string.IsNullOrEmpty(q["username"]) && !string.Equals(q["username"], user.LoginName, StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrEmpty(q["domainId"]) && q["domainId"] != user.DomainId)
                {
                    throw new Fail(130, "user not found");
                }
                return VerifyResult(session, user, false);
            case "verify":
            case "simple-verify":
                return Verify(s, session, user, q["userName"], body as JsonArray, op == "verify", completed);
            case "tokenAssignmentList":
                return new JsonArray(user.Tokens.Where(t => (string.IsNullOrEmpty(q["authMethod"]) || t.AuthMethod == q["authMethod"])
                    && (q["authFunction"] != "C&R" || t.AuthMethod == "CNR")).Select(t => Assignment(t, null)).ToArray());
            case "challengeCode":
                {
                    var token = UserToken(user, q["tokenAssignmentId"]);
                    var code = Checks.NewChallenge(token);
                    session.Challenges[token.Id] = code;
                    return new JsonObject { ["code"] = code };
                }
            case "getSiteStamps":
                session.SiteStampShown = true;
                var rows = user.Tokens.Where(t => t.AuthMethod == "SSTP").Select(t => new JsonObject
                {
                    ["id"] = t.Id, ["description"] = t.Description, ["signature"] = t.Signature,
                    ["image"] = new JsonObject { ["id"] = t.Id, ["description"] = t.Description, ["data"] = t.Image, ["format"] = "png" },
                }).ToArray();
                return new JsonObject { ["total"] = rows.Length, ["rows"] = new JsonArray(rows), ["safeMode"] = false };
            case "challengeQuestions":
                {
                    var answers = user.Tokens.FirstOrDefault(t => t.AuthMethod == "QNA")?.Answers ?? throw new Fail(310, "no questions set up");
                    return new JsonArray(answers.Keys.Select(k => (JsonNode)new JsonObject { ["question"] = k }).ToArray());
                }
            case "getODPAvailableChannels":
                return Channels(user, user.Tokens.Where(t => t.AuthMethod == "OTPoD" || t.AuthMethod == "SPASS_OTPod"));
            case "getAvailableChannels":
                return Channels(user, new[] { UserToken(user, q["tokenAssignmentId"]) });
            case "sendOTP":
                {
                    var token = UserToken(user, q["tokenAssignmentId"]);
                    if (!string.IsNullOrEmpty(q["password"]) && user.Tokens.FirstOrDefault(t => t.AuthMethod == "SPASS")?.Password != q["password"])
                    {
                        throw new Fail(401, "incorrect credentials");
                    }
                    session.SentCodes[token.Id] = SendCode(s, user, q["messageChannel"], q["recipient"], "otp", token.Digits);
                    return "sent";
                }
            case "policy":
                return Policy(s, q["policyType"]);
            case "getPolicyByToken":
                return Policy(s, UserToken(user, q["tokenId"]).Product?["policyCategoryName"]?.GetValue<string>());
            case "changeEvents":
                return ChangeEvent(session, user, q["oldValue"], q["newValue"], q["eventFlag"], UserToken(user, q["tokenId"]), completed);
            case "sendAuthorizationCode":
                session.AuthzCodes[UserToken(user, q["tokenId"]).Id] = SendCode(s, user, q["messageChannel"], q["recipient"], "authorization code", 6);
                return "sent";
            case "verifyAuthorizationCode":
                {
                    var token = UserToken(user, q["tokenId"]);
                    if (!session.AuthzCodes.TryGetValue(token.Id, out var code)) throw new Fail(180, "authorization code not found");
                    if (code != q["authzCode"]) throw new Fail(181, "authorization code not valid");
                    session.AuthzCodes.Remove(token.Id);
                    session.AuthzVerified.Add(token.Id);
                    return VerifyResult(session, user, false);
                }
            case "setPin":
                {
                    var token = UserToken(user, q["tokenId"]);
                    if (!session.AuthzVerified.Remove(token.Id)) throw new Fail(400, "authorization code not verified");
                    token.Pin = q["pin"];
                    return VerifyResult(session, user, false);
                }
            case "sendActivationCode":
                {
                    var token = UserToken(user, q["tokenAssignmentId"]);
                    if (token.Status == "ACTIVE") throw new Fail(613, "token already activated");
                    s.ActivationCodes[token.AssignmentId] = (SendCode(s, user, q["messageChannel"], q["recipient"], "activation code", 8), DateTimeOffset.UtcNow.AddMinutes(10));
                    return "sent";
                }
            case "activateTokenAssignment":
                {
                    var token = UserToken(user, q["tokenAssignmentId"]);
                    if (!s.ActivationCodes.TryGetValue(token.AssignmentId, out var sent)) throw new Fail(180, "activation code not found");
                    if (sent.Expires < DateTimeOffset.UtcNow) throw new Fail(182, "activation code expired");
                    if (sent.Code != q["code"]) throw new Fail(181, "activation code not valid");
                    s.ActivationCodes.Remove(token.AssignmentId);
                    token.Status = "ACTIVE";
                    return Assignment(token, null);
                }
            case "preAuthenticateFido":
                return PreAuthenticate(session, user, Json.Str(body, "method"));
            case "getApplications":
                {
                    var apps = s.Applications.Where(a => string.IsNullOrEmpty(q["appName"]) || a["name"]?.GetValue<string>() == q["appName"]);
                    return new JsonObject { ["safeMode"] = false, ["applications"] = new JsonArray(apps.Select(a => a.DeepClone()).ToArray()) };
                }
            case "cancelLogon":
                session.Cancelled = true;
                completed.Add(session);
                return null;
            case "resetLogon":
                session.Step = 0;
                session.PendingChange = null;
                session.Challenges.Clear();
                session.KeyRequests.Clear();
                return VerifyResult(session, user, false);
            case "preRegisterFidoDevice":
                return PreRegister(s, session, user, Json.Str(body, "method"));
            case "registerDevice":
                return RegisterDevice(s, session, user, body);
            case "checkToken":
                return TokenState(UserToken(user, q["tokenId"]));
            case "trainToken":
                return Train(user, UserToken(user, q["tokenId"]), body);
            case "resetToken":
                {
                    var token = UserToken(user, q["tokenId"]);
                    token.Phrase = null;
                    token.Rhythms.Clear();
                    token.Samples.Clear();
                    return TokenState(token);
                }
            case "updateDevice":
                return UpdateDevice(user, body);
        }
        throw new Fail(404, "unknown call " + op);
    }

    static JsonNode StartLogon(Store s, HttpContext c)
    {
        var q = c.Request.Query;
        if (!s.Sessions.TryGetValue(q["sid"].FirstOrDefault() ?? c.Request.Headers["sid"].FirstOrDefault() ?? "", out var session)) throw new Fail(558, "logon session not found");
        if (session.Done || session.Cancelled) throw new Fail(166, "logon request already handled");
        if (session.Expires < DateTimeOffset.UtcNow) throw new Fail(559, "logon session expired");
        if (!s.Registrations.TryGetValue(q["dnaRegistrationId"].FirstOrDefault() ?? "", out var reg)) throw new Fail(554, "DNA registration not found");
        if (reg.UserId != session.UserId) throw new Fail(560, "DNA registration belongs to another user");
        if (q["appName"] != session.App || !string.IsNullOrEmpty(session.PassBack) && !string.IsNullOrEmpty(q["passBack"]) && q["passBack"] != session.PassBack)
        {
            throw new Fail(561, "logon request does not match the session");
        }
        session.Started = true;
        session.RegistrationId = reg.RegistrationId;
        session.Cookie = Store.NewSecret();
        c.Response.Cookies.Append(CookieName, session.Cookie, new CookieOptions { HttpOnly = true, Path = "/" });
        return VerifyResult(session, s.FindUser(session.UserId), false);
    }

    /// <summary>DELETE dna?registrationId=: removes a device registration; a bearer token, when sent, must be that registration's.</summary>
    static JsonNode DeleteRegistration(Store s, HttpContext c, JsonNode body)
    {
        var id = c.Request.Query["registrationId"].FirstOrDefault() ?? Json.Str(body, "id");
        if (!HttpMethods.IsDelete(c.Request.Method) || id == null || !s.Registrations.TryGetValue(id, out var reg)) throw new Fail(554, "DNA registration not found");
        var bearer = c.Request.Headers.Authorization.ToString();
        if (bearer.Length > 0 && bearer != "Bearer " + reg.AccessToken) throw new Fail(561, "access token does not belong to this registration");
        s.Registrations.Remove(id);
        Console.WriteLine($"[enrol] device registration {id} deleted");
        return null;
    }

    static AuthSession Session(Store s, HttpContext c)
    {
        var sid = c.Request.Query["sid"].FirstOrDefault() ?? c.Request.Headers["sid"].FirstOrDefault();
        if (sid == null || !s.Sessions.TryGetValue(sid, out var session)) throw new Fail(558, "logon session not found");
        if (!session.Started || c.Request.Cookies[CookieName] != session.Cookie) throw new Fail(400, "not logged in: session cookie missing");
        if (session.Done || session.Cancelled) throw new Fail(166, "logon request already handled");
        if (session.Expires < DateTimeOffset.UtcNow) throw new Fail(559, "logon session expired");
        return session;
    }

    static Token UserToken(User user, string id) =>
        user.Tokens.FirstOrDefault(t => t.AssignmentId == id || t.Id == id) ?? throw new Fail(166, "token assignment not found");

    static JsonNode App(Store s, string name) => s.Applications.FirstOrDefault(a => a["name"]?.GetValue<string>() == name);

    static JsonNode Policy(Store s, string name) =>
        name != null && s.Policies.TryGetValue(name, out var policy) ? policy.DeepClone() : throw new Fail(252, $"policy '{name}' not found");

    public static JsonObject Assignment(Token t, string recipient) => new()
    {
        ["id"] = t.AssignmentId, ["tokenAssignmentId"] = t.AssignmentId, ["status"] = t.Status, ["tokenStatus"] = t.Status,
        ["tokenAssignmentStatus"] = t.Status, ["recipient"] = recipient, ["description"] = t.Description, ["needActivation"] = t.Status == "INACTIVE",
        ["token"] = new JsonObject { ["id"] = t.Id, ["uid"] = t.Uid ?? t.Serial, ["description"] = t.Description, ["product"] = t.Product?.DeepClone() },
    };

    static JsonArray Channels(User user, IEnumerable<Token> tokens) => new(user.Channels.Select(ch => (JsonNode)new JsonObject
    {
        ["messageChannel"] = ch.Key,
        ["tokenAssignmentList"] = new JsonArray(tokens.Select(t => (JsonNode)Assignment(t, ch.Value)).ToArray()),
    }).ToArray());

    static string SendCode(Store s, User user, string channel, string recipient, string purpose, int digits)
    {
        if (channel == null || !user.Channels.TryGetValue(channel, out var known) || !string.IsNullOrEmpty(recipient) && recipient != known)
        {
            throw new Fail(362, "message channel not found");
        }
        var code = Store.NewCode(digits);
        s.Send(channel, known, purpose, code);
        return code;
    }

    public static JsonObject Procedure(AuthSession session, User user)
    {
        var steps = user.Steps.Skip(session.Step).Select(step => (JsonNode)new JsonObject
        {
            ["authMethodList"] = new JsonArray(step.Select(m => (JsonNode)new JsonObject { ["name"] = m, ["displayName"] = DisplayNames.GetValueOrDefault(m, m) }).ToArray()),
            ["challengeResponse"] = step.Contains("CNR"),
        });
        return new JsonObject { ["currentStep"] = Math.Min(session.Step + 1, user.Steps.Count), ["totalSteps"] = user.Steps.Count, ["logonStepList"] = new JsonArray(steps.ToArray()) };
    }

    static JsonObject VerifyResult(AuthSession session, User user, bool success, Token token = null) => new()
    {
        ["logonSuccess"] = success, ["logonProcedure"] = Procedure(session, user), ["tokenAssignmentId"] = token?.AssignmentId, ["tokenSerial"] = token?.Serial,
    };

    static JsonObject Advance(AuthSession session, User user, Token token, List<AuthSession> completed)
    {
        session.Step++;
        session.Done = session.Step >= user.Steps.Count;
        if (session.Done) completed.Add(session);
        return VerifyResult(session, user, session.Done, token);
    }

    static JsonNode Verify(Store s, AuthSession session, User user, string userName, JsonArray credentials, bool advance, List<AuthSession> completed)
    {
        if (!string.IsNullOrEmpty(userName) && !string.Equals(userName, user.LoginName, StringComparison.OrdinalIgnoreCase)) throw new Fail(130, "user not found");
        if (credentials == null || credentials.Count == 0) throw new Fail(402, "no credentials");
        if (session.Step >= user.Steps.Count) throw new Fail(250, "no logon step left");
        Token token = null;
        foreach (var credential in credentials)
        {
            var method = Json.Str(credential, "authMethod");
            var id = Json.Str(credential, "tokenAssignmentId");
            token = string.IsNullOrEmpty(id) ? user.Tokens.FirstOrDefault(t => t.AuthMethod == method) : user.Tokens.FirstOrDefault(t => t.AssignmentId == id || t.Id == id);
            if (token == null) throw new Fail(160, $"no {method} token assigned");
            // A challenge-response token is sent under its product's method (OTP, GRIDoS), so its own method counts too.
            if (!user.Steps[session.Step].Contains(method) && !user.Steps[session.Step].Contains(token.AuthMethod))
            {
                throw new Fail(251, $"{method} is not a method of step {session.Step + 1}");
            }
            if (token.Status != "ACTIVE") throw new Fail(170, "token assignment inactive", VerifyResult(session, user, false, token));
            var jwt = Json.Str(credential, "jwt");
            if (!string.IsNullOrEmpty(jwt) && !Checks.CheckJwt(jwt, user, session, s.Registrations.GetValueOrDefault(session.RegistrationId ?? "")))
            {
                throw new Fail(562, "DNA logon signature not valid");
            }
            if (!string.IsNullOrEmpty(token.Pin) && token.AuthMethod != "SPASS" && Json.Str(credential, "pin") is string pin && pin != token.Pin)
            {
                throw new Fail(138, "incorrect PIN", VerifyResult(session, user, false, token));
            }
            if (!CheckCredential(session, user, token, token.AuthMethod == "CNR" ? "CNR" : method, credential))
            {
                throw new Fail(401, "incorrect credentials", VerifyResult(session, user, false, token));
            }
        }
        if (!advance) return VerifyResult(session, user, false, token);
        if (token.Expired)
        {
            session.PendingChange = token.Id;
            var result = VerifyResult(session, user, false, token);
            var (code, secret) = token.AuthMethod == "SPASS" ? (406, "password") : token.Path != null ? (463, "path") : (143, "PIN");
            result["externalError"] = new JsonObject { ["extError"] = code, ["extMessage"] = secret + " expired", ["tokenId"] = token.Id, ["tokenSerial"] = token.Serial };
            return result;
        }
        return Advance(session, user, token, completed);
    }

    static bool CheckCredential(AuthSession session, User user, Token token, string method, JsonNode credential)
    {
        var otp = Json.Str(credential, "otp") ?? Json.Str(credential, "cc");
        switch (method)
        {
            case "SPASS":
                return otp == token.Password || Json.Str(credential, "staticPass") is string p && p == token.Password;
            case "OTP":
            case "ECODE":
                return Checks.CheckOtp(token, otp);
            case "OTPoD":
            case "SPASS_OTPod":
                return session.SentCodes.Remove(token.Id, out var sent) && sent == otp;
            case "CNR":
            case "GRID":
            case "GRIDoS":
                if (!session.Challenges.TryGetValue(token.Id, out var challenge)) throw new Fail(194, "no challenge issued");
                return otp == Checks.Answer(token, challenge) && session.Challenges.Remove(token.Id);
            case "QNA":
                var answers = (Json.Get(credential, "qnas") as JsonArray)?.ToDictionary(i => Json.Str(i, "question") ?? "", i => Json.Str(i, "answer")?.Trim());
                return answers != null && token.Answers.All(a => answers.TryGetValue(a.Key, out var given) && string.Equals(given, a.Value, StringComparison.OrdinalIgnoreCase));
            case "SSTP":
                return session.SiteStampShown;
            case "CONFIRM":
                return Json.Str(credential, "action") == "APPROVE";
            case "U2F":
            case "FIDO2":
                {
                    var requestId = Json.Str(credential, "authRequestId") ?? session.KeyRequests.LastOrDefault(r => r.Value.Method == method).Key;
                    if (requestId == null || !session.KeyRequests.Remove(requestId, out var request) || request.Method != method) throw new Fail(194, "no key challenge issued");
                    var response = JsonNode.Parse(Json.Str(credential, "authenticateResponse") ?? "null");
                    var keyId = Json.Str(response, method == "U2F" ? "keyHandle" : "id");
                    var key = user.Tokens.FirstOrDefault(t => t.AuthMethod == method && t.KeyHandle == keyId && t.Status == "ACTIVE");
                    return key != null && (method == "U2F" ? Checks.CheckU2f(key, response, request.Challenge) : Checks.CheckFido2(key, response, request.Challenge));
                }
            case "KSBIO":
                return CheckKeystroke(user, token, credential);
            case "FGP":
            case "FPR":
                return Json.Str(credential, "data") is string data && token.Samples.Values.Any(i => i.Contains(Checks.Sha256(data)));
            case "PCDNA":
                return token.DeviceId != null && Json.Str(credential, "deviceId") == token.DeviceId && Json.Str(credential, "session") == session.Sid
                    && !string.IsNullOrEmpty(Json.Str(credential, "devicePrint"));
            case "ACCESS_CARD":
                return token.Uid != null && Json.Str(credential, "uid") == token.Uid;
            case "LOCAL_AUTH":
                return bool.TryParse(Json.Str(credential, "result"), out var passed) && passed;
        }
        throw new Fail(402, $"{method} is not checked by this stand-in");
    }

    static JsonObject ChangeEvent(AuthSession session, User user, string oldValue, string newValue, string flag, Token token, List<AuthSession> completed)
    {
        if (flag == "changePath")
        {
            // A path is typed as its grid cell numbers (0-24) in order, e.g. "0,6,12,18".
            (oldValue, newValue) = (PathText(ParsePath(oldValue)), PathText(ParsePath(newValue)));
        }
        var current = flag == "changePassword" ? token.Password : flag == "changePin" ? token.Pin : flag == "changePath" && token.Path != null ? PathText(token.Path)
            : throw new Fail(402, $"{flag} is not served by this stand-in");
        if (current != oldValue) throw new Fail(flag == "changePin" ? 138 : 407, "current code not valid");
        if (string.IsNullOrEmpty(newValue) || newValue == oldValue) throw new Fail(144, "new code must differ from the current one");
        if (flag == "changePin") token.Pin = newValue;
        else if (flag == "changePath") token.Path = ParsePath(newValue);
        else token.Password = newValue;
        token.Expired = false;
        if (session.PendingChange != token.Id) return VerifyResult(session, user, false, token);
        session.PendingChange = null;
        return Advance(session, user, token, completed);
    }

    static List<int> ParsePath(string text)
    {
        var cells = (text ?? "").Split(new[] { ',', ' ', '-' }, StringSplitOptions.RemoveEmptyEntries).Select(i => int.TryParse(i, out var n) ? n : -1).ToList();
        return cells.Count > 0 && cells.All(i => i >= 0 && i < 25) ? cells : null;
    }

    static string PathText(List<int> path) => path == null ? null : string.Join(",", path);

    static JsonObject PreAuthenticate(AuthSession session, User user, string method)
    {
        var keys = user.Tokens.Where(t => t.AuthMethod == method && t.Status == "ACTIVE" && t.KeyHandle != null).ToList();
        if (keys.Count == 0) throw new Fail(160, $"no {method} key registered");
        var challenge = Store.NewSecret();
        var requestId = Store.NewId();
        session.KeyRequests[requestId] = (method, challenge);
        JsonObject data = method == "U2F"
            ? new JsonObject
            {
                ["authenticateRequests"] = new JsonArray(keys.Select(k => (JsonNode)new JsonObject
                {
                    ["challenge"] = challenge, ["appId"] = k.AppId, ["keyHandle"] = k.KeyHandle, ["version"] = "U2F_V2",
                }).ToArray()),
            }
            : new JsonObject
            {
                ["origin"] = keys[0].AppId, ["username"] = user.LoginName, ["authRequestId"] = requestId,
                ["publicKeyCredentialRequestOptions"] = new JsonObject
                {
                    ["challenge"] = challenge, ["rpId"] = keys[0].AppId, ["userVerification"] = "discouraged",
                    ["allowCredentials"] = new JsonArray(keys.Select(k => (JsonNode)new JsonObject { ["type"] = "public-key", ["id"] = k.KeyHandle }).ToArray()),
                },
            };
        return new JsonObject
        {
            ["authRequestId"] = requestId, ["authenticateRequestData"] = data.ToJsonString(),
            ["keyPinInfo"] = new JsonArray(keys.Select(k => (JsonNode)new JsonObject { ["tokenId"] = k.Id, ["keyHandle"] = k.KeyHandle, ["pinRequired"] = !string.IsNullOrEmpty(k.Pin) }).ToArray()),
        };
    }

    static JsonObject PreRegister(Store s, AuthSession session, User user, string method)
    {
        var challenge = Store.NewSecret();
        var requestId = Store.NewId();
        if (method == "U2F")
        {
            session.KeyRequests[requestId] = ("U2F registration", challenge);
            var u2f = new JsonObject { ["challenge"] = challenge, ["appId"] = s.U2fAppId, ["version"] = "U2F_V2" };
            return new JsonObject { ["registerRequestId"] = requestId, ["registerRequestData"] = u2f.ToJsonString() };
        }
        if (method != "FIDO2") throw new Fail(402, $"registering {method} keys is not served by this stand-in");
        session.KeyRequests[requestId] = ("FIDO2 registration", challenge);
        var data = new JsonObject
        {
            ["origin"] = s.RelyingPartyId, ["rp"] = new JsonObject { ["name"] = "Ralmefen", ["id"] = s.RelyingPartyId },
            ["user"] = new JsonObject { ["name"] = user.LoginName, ["displayName"] = user.Description ?? user.LoginName, ["id"] = user.Id },
            ["challenge"] = challenge, ["pubKeyCredParams"] = new JsonArray(new JsonObject { ["alg"] = -7, ["type"] = "public-key" }),
            ["excludeCredentials"] = new JsonArray(), ["attestation"] = "direct", ["authenticatorSelection"] = new JsonObject { ["userVerification"] = "discouraged" },
        };
        return new JsonObject { ["registerRequestId"] = requestId, ["registerRequestData"] = data.ToJsonString() };
    }

    /// <summary>Registers the FIDO2 key the app made for the challenge issued by preRegisterFidoDevice as a new token of the user.</summary>
    static JsonObject RegisterFido2(Store s, AuthSession session, User user, JsonNode body)
    {
        var requestId = Json.Str(body, "registerRequestId");
        if (requestId == null || !session.KeyRequests.Remove(requestId, out var request) || request.Method != "FIDO2 registration") throw new Fail(194, "no registration challenge issued");
        var key = Checks.CheckFido2Registration(JsonNode.Parse(Json.Str(body, "publicKeyCredentialJson") ?? "null"), request.Challenge, s.RelyingPartyId)
            ?? throw new Fail(401, "key registration not valid");
        return AddToken(s, user, body, new Token { AuthMethod = "FIDO2", KeyHandle = key.KeyHandle, PublicKey = key.PublicKey, AppId = s.RelyingPartyId, Description = "FIDO2 key" }, "FIDO2");
    }

    /// <summary>Details of a device registration (or token assignment) shown with a logon notification.</summary>
    static JsonObject DeviceInfo(Store s, string id)
    {
        var reg = s.Registrations.Values.FirstOrDefault(r => r.Id == id || r.RegistrationId == id);
        if (reg != null)
        {
            return new JsonObject
            {
                ["status"] = "ACTIVE", ["starts"] = reg.Created.ToString("o"),
                ["token"] = new JsonObject
                {
                    ["description"] = reg.DeviceName, ["status"] = "ACTIVE", ["deviceId"] = reg.Uuid, ["friendlyName"] = reg.DeviceName, ["os"] = reg.Platform,
                    ["dateCreated"] = reg.Created, ["lastUpdated"] = reg.Created, ["appName"] = "Ralmefen DNA",
                },
            };
        }
        var (_, token) = s.FindToken(id);
        if (token == null) throw new Fail(166, "token assignment not found");
        return new JsonObject { ["status"] = token.Status, ["token"] = new JsonObject { ["description"] = token.Description, ["status"] = token.Status } };
    }
}
