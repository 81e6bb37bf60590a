using System.Net;
using System.Text.Json.Nodes;
using AuthServer;
using Microsoft.AspNetCore.Builder;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common.Interfaces;
using Xunit;

namespace AuthServer.Tests;

/// <summary>
/// The one place the tests reach the server: the app's own RestService / CookieRestService / AuthenticationService (on a
/// cookie-keeping handler, as the platform's IClientHandlerFactory gives), plus the stand-in's admin calls.
/// </summary>
public sealed class ServerCalls : IClientHandlerFactory, ILoggerService, IDisposable
{
    /// <summary>
    /// Used only for admin routes, apart from the app services' handlers; it is disposed with this
    /// object.
    /// </summary>
    readonly HttpClient _admin = new();

    public ServerCalls()
    {
        Rest = new RestService(this);
        Authentication = new AuthenticationService(null, this, new CookieRestService(this));
    }

    public RestService Rest { get; }
    public AuthenticationService Authentication { get; }

    /// <summary>
    /// Each call returns a new handler with its own CookieContainer, so handlers from separate
    /// calls share no cookies.
    /// </summary>
    public HttpMessageHandler GetHttpMessageHandler() => new HttpClientHandler { UseCookies = true, CookieContainer = new CookieContainer() };

    public async Task<JsonNode> Admin(string host, string call, bool get = false)
    {
        // Sends a POST with an empty body unless get is true; call may carry its own query string.
        using var response = get ? await _admin.GetAsync($"{host}/admin/{call}") : await _admin.PostAsync($"{host}/admin/{call}", null);
        // A reply other than 200 fails the test here, before the body is parsed.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }

    public void Dispose() => _admin.Dispose();

    /// <summary>
    /// All logging is discarded: every ILoggerService member does nothing and DirectoryPath is
    /// null.
    /// </summary>
    public string DirectoryPath => null;
    public void Debug(string key, string message) { }
    public void Error(string key, string message) { }
    public void Error(string key, Exception exception) { }
    public void Failure(string key, string message) { }
    public void Info(int level, string key, string message) { }
    public void Success(string key, string message) { }
    public void Warn(string key, string message) { }
}

/// <summary>Runs the stand-in in-process on a free loopback port with a small seed.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// carol has one SPASS step with a static password. dave logs on by keystroke with token t-2,
    /// assignment a-2 and three training samples, and also owns OTP token t-3.
    /// </summary>
    const string Seed = """
        { "users": [ { "id": "u-1", "loginName": "carol", "domainName": "corp", "domainId": "7", "steps": [ [ "SPASS" ] ],
                       "tokens": [ { "id": "t-1", "authMethod": "SPASS", "password": "S3cret!" } ] },
                     { "id": "u-2", "loginName": "dave", "domainId": "7", "steps": [ [ "KSBIO" ] ],
                       "tokens": [ { "id": "t-2", "assignmentId": "a-2", "authMethod": "KSBIO", "training": 3, "tolerance": 40 },
                                   { "id": "t-3", "authMethod": "OTP", "secret": "JBFHX9CSUMMI2IFV" } ] } ],
          "policies": { "Ralmefen Authenticator": { "options": { "sessionTime": 15 } } } }
        """;

    WebApplication _app;
    public string BaseUrl { get; private set; }

    public async Task InitializeAsync()
    {
        var store = new Store();
        store.LoadSeed(Seed);
        // Port 0 lets the operating system choose a free port.
        _app = AuthServerApp.Build(new[] { "--port", "0" }, store);
        await _app.StartAsync();
        // Read after StartAsync, once the bound address with the chosen port is known.
        BaseUrl = _app.Urls.First();
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();
}
