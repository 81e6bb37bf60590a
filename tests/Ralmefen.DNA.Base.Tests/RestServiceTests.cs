/*
 * Runs RestService and CookieRestService against an HttpListener on a free loopback port. Serve
 * records every request as a Seen and picks its answer by path suffix: startLogon sets a SESSION
 * cookie, fail gives 500 with text, denied gives 401 with no body, garbage sends HTML, slow waits
 * 3 s, and every other path gets a success JSON. The cookie test checks query encoding, the sid
 * header, and that the session cookie is sent back until ClearCookies. The other test checks the
 * Bearer header, the JSON body, and how each failure maps to a code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IO.Swagger.Model;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common.Models;
using Xunit;

namespace Ralmefen.DNA.Base.Tests.BaseServices
{
    /// <summary>
    /// RestService / CookieRestService against an HttpListener on 127.0.0.1 that records each request
    /// and answers by path.
    /// </summary>
    public class RestServiceTests : IDisposable
    {
        /// <summary>
        /// Each call builds a handler with its own CookieContainer, so the cookie test relies on
        /// CookieRestService keeping one handler across requests.
        /// </summary>
        private class HandlerFactory : IClientHandlerFactory
        {
            public HttpMessageHandler GetHttpMessageHandler() =>
                new HttpClientHandler { UseCookies = true, CookieContainer = new CookieContainer() };
        }

        private record Seen(string Method, string PathAndQuery, string Sid, string Cookie, string Authorization, string Body);

        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Seen> _seen = new List<Seen>();
        private readonly string _host;

        public RestServiceTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The base URL includes /sso/v1/ while the listener prefix is the root, so every
            // request path is recorded.
            _host = $"http://127.0.0.1:{port}/sso/v1/";
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once Dispose closes the listener; returning then ends the
                // loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var req = ctx.Request;
                var body = new StreamReader(req.InputStream).ReadToEnd();
                // The lock guards _seen in case requests overlap while Serve records them.
                lock (_seen) _seen.Add(new Seen(req.HttpMethod, req.RawUrl, req.Headers["sid"], req.Headers["Cookie"], req.Headers["Authorization"], body));
                var path = req.Url.AbsolutePath;
                var status = 200;
                var text = "{\"error\":0,\"result\":{\"logonSuccess\":true,\"tokenAssignmentId\":\"ta-1\"}}";
                if (path.EndsWith("/startLogon")) ctx.Response.AppendHeader("Set-Cookie", "SESSION=s-42; Path=/");
                if (path.EndsWith("/fail")) { status = 500; text = "server broke"; }
                if (path.EndsWith("/denied")) { status = 401; text = ""; }
                if (path.EndsWith("/garbage")) text = "<html>";
                // Three seconds is longer than the 300 ms cancel in the REST test, so the client
                // gives up first.
                if (path.EndsWith("/slow")) await Task.Delay(3000);
                ctx.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(text);
                // Writing fails when the client has already cancelled; catching it keeps Serve
                // running for later requests.
                try { await ctx.Response.OutputStream.WriteAsync(bytes); ctx.Response.Close(); } catch { }
            }
        }

        public void Dispose() => _listener.Close();

        [Fact]
        public async Task CookieRestService_SendsQueryBodySidAndKeepsTheSessionCookie()
        {
            var service = new CookieRestService(new HandlerFactory());
            // "Portal & Co" must go out as Portal%20%26%20Co, and the null passBack must be left
            // out of the query.
            var query = new List<KeyValuePair<string, string>> { new("appName", "Portal & Co"), new("passBack", null) };

            var start = await service.Get<ResultVerifyResult>(_host, "/authc/startLogon", query, null, CancellationToken.None, "sid-7");
            var credentials = new List<Credential> { new PasswordCredential { AuthMethod = AuthMethodEnum.SPASS, TokenAssignmentId = "ta-1" } };
            // This base URL has no trailing slash and the path has a leading one, while the
            // resetLogon call has the opposite; both must end up under /sso/v1/authc/.
            var verify = await service.Post<ResultVerifyResult>(_host.TrimEnd('/'), "/authc/verify",
                new List<KeyValuePair<string, string>> { new("userName", "alice") }, credentials, null, CancellationToken.None, "sid-7");
            // After clearing, the resetLogon request must carry no cookie.
            service.ClearCookies();
            await service.Get<ResultVerifyResult>(_host, "authc/resetLogon", null, null, CancellationToken.None, "sid-7");

            Assert.Equal(200, start.Code);
            Assert.True(start.Data.Result.LogonSuccess);
            Assert.Equal("ta-1", verify.Data.Result.TokenAssignmentId);
            Assert.Equal("/sso/v1/authc/startLogon?appName=Portal%20%26%20Co", _seen[0].PathAndQuery);
            Assert.All(_seen, s => Assert.Equal("sid-7", s.Sid));
            Assert.Null(_seen[0].Cookie);
            Assert.Equal("POST", _seen[1].Method);
            Assert.Equal("/sso/v1/authc/verify?userName=alice", _seen[1].PathAndQuery);
            // The cookie set by the startLogon answer is sent back on the next request.
            Assert.Equal("SESSION=s-42", _seen[1].Cookie);
            Assert.Contains("\"authMethod\":\"SPASS\"", _seen[1].Body);
            Assert.Contains("\"tokenAssignmentId\":\"ta-1\"", _seen[1].Body);
            Assert.Null(_seen[2].Cookie);
        }

        [Fact]
        public async Task RestService_SendsBearerTokenAndMapsFailures()
        {
            var service = new RestService(new HandlerFactory());

            // The body must be camel-case JSON that keeps null properties.
            var posted = await service.Post<DCSEventResponse>(_host, "api/channel/send",
                new DCSEventNotification { Target = "s1", DCSEventType = DCSEventType.Message.ToString() }, "tok-1", CancellationToken.None);
            var failed = await service.Get<ResultVerifyResult>(_host, "fail", null, null, CancellationToken.None);
            var denied = await service.Post<ResultVerifyResult>(_host, "denied", null, null, CancellationToken.None);
            var garbage = await service.Get<ResultVerifyResult>(_host, "garbage", null, null, CancellationToken.None);
            // A token cancelled after 300 ms must come back as the Timeout code, not as an
            // exception.
            using var cts = new CancellationTokenSource(300);
            var cancelled = await service.Get<ResultVerifyResult>(_host, "slow", null, null, cts.Token);

            Assert.Equal(200, posted.Code);
            Assert.Equal("Bearer tok-1", _seen[0].Authorization);
            Assert.Equal("{\"id\":null,\"target\":\"s1\",\"eventType\":\"Message\",\"message\":null}", _seen[0].Body);
            // The Get to fail passes no token, so no Authorization header may be sent.
            Assert.Null(_seen[1].Authorization);
            Assert.Equal((500, "server broke"), (failed.Code, failed.ErrorMessage));
            Assert.Null(failed.Data);
            // A 401 maps to AuthenticationError, and HTML that cannot be parsed maps to
            // DeserializeError.
            Assert.Equal(DNARestConstants.AuthenticationError, denied.Code);
            Assert.Equal(DNARestConstants.DeserializeError, garbage.Code);
            Assert.Equal(DNARestConstants.Timeout, cancelled.Code);
        }
    }
}
