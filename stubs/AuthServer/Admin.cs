// Stand-in for the Ralmefen authentication server (plain stand-in): its own small admin surface for a run, in place
// of the real server's administration - seed a user, make an enrolment QR payload, raise a logon request that is
// pushed to the user's enrolled devices, make an OTP link for the OTP screen, read the outbox, and read an OTP token's
// current code or a challenge's answer (what the user's token or card shows).
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AuthServer;

public static class Admin
{
    public static void Map(WebApplication app, Store store)
    {
        app.MapPost("/admin/users", async (HttpContext c) =>
        {
            var user = await JsonSerializer.DeserializeAsync<User>(c.Request.Body, Store.ReadOptions);
            return Results.Json(new { id = store.AddUser(user).Id });
        });

        app.MapPost("/admin/enrol", (HttpContext c, string user) =>
        {
            lock (store.Lock)
            {
                var found = store.FindUser(user);
                if (found == null) return Results.NotFound(new { message = $"user {user} not found" });
                var enrol = new EnrolSession { Id = Store.NewId(), UserId = found.Id, DcsToken = Store.NewSecret(), Expires = DateTimeOffset.UtcNow + store.SessionLifetime };
                store.Enrolments[enrol.Id] = enrol;
                var qr = new JsonObject { ["sessionId"] = enrol.Id, ["baseUrl"] = Dcs.BaseUrl(c) }.ToJsonString();
                return Results.Json(new { sessionId = enrol.Id, qr });
            }
        });

        app.MapPost("/admin/logon", async (HttpContext c, string user, string app, string message) =>
        {
            AuthSession session;
            User found;
            List<string> targets;
            lock (store.Lock)
            {
                found = store.FindUser(user);
                if (found == null) return Results.NotFound(new { message = $"user {user} not found" });
                session = new AuthSession { Sid = Store.NewId(), UserId = found.Id, App = app ?? "Portal", PassBack = Store.NewId(), Expires = DateTimeOffset.UtcNow + store.SessionLifetime };
                store.Sessions[session.Sid] = session;
                targets = store.Registrations.Values.Where(r => r.UserId == found.Id).Select(r => r.RegistrationId).ToList();
            }
            var sso = Dcs.BaseUrl(c) + "/sso/v1";
            var pushed = 0;
            foreach (var target in targets)
            {
                var data = new JsonObject
                {
                    ["sid"] = session.Sid, ["app"] = session.App, ["sso"] = sso, ["userId"] = found.Id, ["passBack"] = session.PassBack,
                    ["notificationMessage"] = message ?? $"Sign-in request for {session.App}", ["tokenAssignmentId"] = target, ["timestamp"] = DateTimeOffset.UtcNow,
                };
                pushed += await store.Hub.Push(target, "DNA_START_LOGON", data.ToJsonString());
            }
            var qr = new JsonObject { ["app"] = session.App, ["sid"] = session.Sid, ["sso"] = sso, ["userId"] = found.Id }.ToJsonString();
            return Results.Json(new { sid = session.Sid, sso, passBack = session.PassBack, pushed, qr });
        });

        // An OTP link for the app's OTP screen: its user types the current code of their token of that method.
        app.MapPost("/admin/otplink", (HttpContext c, string user, string app, string method) =>
        {
            lock (store.Lock)
            {
                var found = store.FindUser(user);
                if (found == null) return Results.NotFound(new { message = $"user {user} not found" });
                var context = new OtpContext { Id = Store.NewId(), UserId = found.Id, App = app ?? "Portal", Method = method ?? "OTP", Expires = DateTimeOffset.UtcNow + store.SessionLifetime };
                context.Path = $"dna/otp/{context.Id}.json";
                store.OtpContexts[context.Id] = context;
                var query = new Dictionary<string, string>
                {
                    ["loginName"] = found.LoginName, ["applicationName"] = context.App, ["authMethod"] = context.Method, ["firebasePath"] = context.Path,
                    ["dnaContextObjId"] = context.Id, ["ssoApiServerUri"] = Dcs.BaseUrl(c) + "/sso/v1", ["ssoCredentialSubmitUri"] = "dna/otp/verify",
                };
                var url = "ralmefendna://otp?" + string.Join("&", query.Select(i => i.Key + "=" + Uri.EscapeDataString(i.Value)));
                return Results.Json(new { contextId = context.Id, url });
            }
        });

        app.MapGet("/admin/sessions/{sid}", (string sid) =>
        {
            lock (store.Lock)
            {
                return store.Sessions.TryGetValue(sid, out var s)
                    ? Results.Json(new { s.Sid, s.App, step = s.Step + 1, started = s.Started, done = s.Done, cancelled = s.Cancelled, pendingChange = s.PendingChange })
                    : Results.NotFound();
            }
        });

        app.MapGet("/admin/outbox", () => { lock (store.Lock) return Results.Text(new JsonArray(store.Outbox.Select(m => m.DeepClone()).ToArray()).ToJsonString(), "application/json"); });

        app.MapGet("/admin/otp", (string token, string challenge) =>
        {
            lock (store.Lock)
            {
                var (_, found) = store.FindToken(token);
                if (found == null || challenge == null && found.Secret == null) return Results.NotFound(new { message = $"OTP token {token} not found" });
                return Results.Json(new { code = challenge == null ? Checks.CurrentOtp(found) : Checks.Answer(found, challenge) });
            }
        });
    }

    /// <summary>Tells the user's other devices that a logon request is finished, so they drop the pending notification.</summary>
    public static async Task NotifyCompleted(Store store, AuthSession session)
    {
        List<string> targets;
        lock (store.Lock) targets = store.Registrations.Values.Where(r => r.UserId == session.UserId).Select(r => r.RegistrationId).ToList();
        var data = new JsonObject { ["verificationCompleted"] = "true", ["passBacks"] = session.PassBack, ["sid"] = session.Sid }.ToJsonString();
        foreach (var target in targets) await store.Hub.Push(target, "DNA_START_LOGON", data);
    }
}
