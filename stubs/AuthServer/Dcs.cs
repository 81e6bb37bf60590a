// Stand-in for the Ralmefen authentication server's DNA registration and DCS calls (plain stand-in), on the base URL
// of an enrolment QR code: queryDnaRegistrationInfo, registerDna, refreshDcsToken, `api/channel/send` and the
// `api/channel/connect` websocket (deleting a registration, `sso/v1/authc/dna`, is in Authc).
using System.Text.Json.Nodes;

namespace AuthServer;

public static class Dcs
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapPost("/dsc/api/register/queryDnaRegistrationInfo", async (HttpContext c) =>
        {
            var body = await Body(c);
            lock (store.Lock)
            {
                var (enrol, error) = Enrolment(store, Json.Str(body, "sessionId"));
                if (enrol == null) return error;
                var user = store.FindUser(enrol.UserId);
                return Reply(0, new JsonObject
                {
                    ["ssoServerUrls"] = new JsonArray(BaseUrl(c) + "/sso/v1"),
                    ["user"] = new JsonObject { ["id"] = user.Id, ["loginName"] = user.LoginName, ["domainName"] = user.DomainName, ["domainId"] = user.DomainId, ["description"] = user.Description },
                    ["fcm"] = new JsonObject { ["senderId"] = store.FcmSenderId },
                    ["dcs"] = new JsonObject { ["url"] = BaseUrl(c) + "/", ["accessToken"] = enrol.DcsToken },
                    ["policy"] = store.Policies.GetValueOrDefault("Ralmefen Authenticator")?["options"]?.DeepClone() ?? new JsonObject(),
                });
            }
        });

        app.MapPost("/dsc/api/register/registerDna", async (HttpContext c) =>
        {
            var body = await Body(c);
            lock (store.Lock)
            {
                var (enrol, error) = Enrolment(store, Json.Str(body, "sessionId"));
                if (enrol == null) return error;
                if (Json.Str(Json.Get(body, "user"), "id") is string userId && userId != enrol.UserId) return Reply(130, null, "user does not match the enrolment");
                var bearer = c.Request.Headers.Authorization.ToString();
                if (bearer.Length > 0 && bearer != "Bearer " + enrol.DcsToken) return Reply(561, null, "access token does not belong to this enrolment");
                var dna = Json.Get(body, "dna");
                var reg = store.IssueTokens(new Registration
                {
                    Id = Store.NewId(), RegistrationId = Json.Str(dna, "registrationId") ?? Store.NewId(), UserId = enrol.UserId,
                    Uuid = Json.Str(dna, "uuid"), DeviceName = Json.Str(dna, "deviceName") ?? Json.Str(dna, "description"), Platform = Json.Str(dna, "platform"),
                });
                store.Registrations[reg.RegistrationId] = reg;
                enrol.Used = true;
                Console.WriteLine($"[enrol] {store.FindUser(enrol.UserId).LoginName} registered device {reg.RegistrationId}");
                return Reply(0, new JsonObject
                {
                    ["id"] = reg.Id, ["registrationId"] = reg.RegistrationId,
                    ["dcs"] = new JsonObject { ["url"] = BaseUrl(c) + "/", ["accessToken"] = reg.AccessToken, ["refreshToken"] = reg.RefreshToken },
                });
            }
        });

        app.MapPost("/dsc/api/register/refreshDcsToken", async (HttpContext c) =>
        {
            var body = await Body(c);
            lock (store.Lock)
            {
                var refresh = Json.Str(body, "refreshToken");
                var reg = store.Registrations.Values.FirstOrDefault(r => refresh != null && r.RefreshToken == refresh);
                if (reg == null) return Reply(554, null, "DNA registration not found for this refresh token");
                store.IssueTokens(reg);
                return Reply(0, new JsonObject { ["accessToken"] = reg.AccessToken, ["refreshToken"] = reg.RefreshToken });
            }
        });

        app.MapPost("/api/channel/send", async (HttpContext c) =>
        {
            var body = await Body(c);
            var bearer = c.Request.Headers.Authorization.ToString();
            var token = bearer.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? bearer[7..].Trim() : null;
            var target = Json.Str(body, "target");
            lock (store.Lock)
            {
                var enrol = store.Enrolments.Values.FirstOrDefault(e => token != null && e.DcsToken == token && e.Expires > DateTimeOffset.UtcNow);
                if (store.RegistrationByAccessToken(token) == null && enrol == null) return Results.StatusCode(401);
                if (enrol != null && target != enrol.Id) return Results.Json(new { message = "target is not this enrolment" }, statusCode: 403);
                store.Send("DCS", target, Json.Str(body, "eventType"), Json.Str(body, "message"));
            }
            var delivered = await store.Hub.Push(target, Json.Str(body, "eventType"), Json.Str(body, "message"));
            return Results.Json(new { message = $"event {Json.Str(body, "id")} accepted, delivered to {delivered} connection(s)" });
        });

        app.Map("/api/channel/connect", (HttpContext c) => store.Hub.Accept(c, store));
    }

    static (EnrolSession, IResult) Enrolment(Store store, string sessionId)
    {
        if (sessionId == null || !store.Enrolments.TryGetValue(sessionId, out var enrol)) return (null, Reply(557, null, "registration session not found"));
        if (enrol.Used || enrol.Expires < DateTimeOffset.UtcNow) return (null, Reply(556, null, "registration session expired"));
        return (enrol, null);
    }

    public static string BaseUrl(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}";

    static async Task<JsonNode> Body(HttpContext c)
    {
        try { return await JsonNode.ParseAsync(c.Request.Body); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    static IResult Reply(int error, JsonNode result, string message = null) =>
        Results.Text(new JsonObject { ["error"] = error, ["result"] = result, ["message"] = message }.ToJsonString(), "application/json");
}
