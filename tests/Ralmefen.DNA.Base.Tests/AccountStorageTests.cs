/*
 * Builds the app's Autofac container with every public, non-generic Ralmefen interface from the
 * IPlatformService assembly, plus ILoggerService and IEncryptionKeyService, registered as
 * ProxyFake objects whose calls all go to one Handler. The service URLs point at an HttpListener
 * on a free loopback port that logs each request and answers registerDna with a registration id
 * and tokens. Handler prefixes "enc:" when encrypting and strips it when decrypting, so the test
 * can tell plain values from encrypted ones. The test saves an account through
 * AddOrEditAccountViewModel, reads the row back, then logs on and checks the startLogon request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using Ralmefen.DNA.Base.Enums;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Tests.BaseServices;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;
using Xunit;

namespace Ralmefen.DNA.Base.Tests.ViewModels;

/// <summary>A new account's ids and tokens are stored device-encrypted ("enc:" here).</summary>
[Collection("container")]
public class AccountStorageTests : IDisposable
{
    /// <summary>
    /// The registration id the listener returns for registerDna; the test expects it stored as
    /// "enc:" + Reg and sent in clear to startLogon.
    /// </summary>
    private const string Reg = "reg-0123456789abcdef0123456789abcdef";
    private readonly HttpListener _listener = new();
    private readonly List<string> _seen = new();
    private readonly string _host;
    private readonly IContainer _container;

    public AccountStorageTests()
    {
        // Binding port 0 lets the OS choose a free port; the probe then releases it so the
        // HttpListener can take it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _host = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add(_host + "/");
        _listener.Start();
        Task.Run(Serve);

        // Shares the private static DataPath of LocalDatabaseServiceTests, so both test classes
        // use one temporary database folder.
        var data = typeof(LocalDatabaseServiceTests).GetField("DataPath", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Calls match on member name, so a property read arrives as get_LocalDataPath; a name not
        // listed returns null, and a null value passes through decryption as null.
        object Handler(string name, object[] a) => name switch
        {
            "get_LocalDataPath" => data,
            "GetHttpMessageHandler" => new HttpClientHandler(),
            "GetTextFromFile" => Task.FromResult(Res(a[0])),
            "GetEncryptDataForPlatform" => "enc:" + a[0],
            "GetDecryptDataForPlatform" => ((string)a[0])?.Replace("enc:", ""),
            _ => null
        };
        var builder = new ContainerBuilder();
        foreach (var type in typeof(IPlatformService).Assembly.GetTypes().Where(t => t.IsInterface && t.IsPublic && !t.IsGenericType && t.Namespace.StartsWith("Ralmefen"))
            .Concat(new[] { typeof(ILoggerService), typeof(IEncryptionKeyService) }))
        {
            // DispatchProxy.Create<T, TProxy>() is the overload with two type parameters and no
            // arguments, reached through reflection because each interface is known only at run
            // time.
            var fake = typeof(DispatchProxy).GetMethod("Create", 2, Type.EmptyTypes).MakeGenericMethod(type, typeof(ProxyFake)).Invoke(null, null);
            ((ProxyFake)fake).Handler = Handler;
            builder.RegisterInstance(fake).As(type);
        }
        // BaseRegisterServices adds the app's own registrations to the builder for the WPF
        // platform and returns the built container.
        _container = BaseAppNavigation.BaseRegisterServices(builder, PlatformType.WPF);
    }

    public void Dispose() => _listener.Close();

    /// <summary>
    /// CallerFilePath fills in this source file's path at compile time, so resources load from the
    /// WPF client project next to it; it returns null when the file is missing.
    /// </summary>
    private static string Res(object file, [CallerFilePath] string path = null) =>
        File.Exists(path = Path.GetDirectoryName(path) + "/../../Ralmefen.DNA.Client.Wpf/Resources/" + file) ? File.ReadAllText(path) : null;

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            var ctx = await _listener.GetContextAsync();
            // The raw URL and body go into one string, so a check can match on either.
            var call = ctx.Request.RawUrl + new StreamReader(ctx.Request.InputStream).ReadToEnd();
            lock (_seen) _seen.Add(call);
            // Single quotes keep the JSON short inside the C# string and are turned into double
            // quotes before sending.
            var text = call.Contains("registerDna") ? $"{{'error':0,'result':{{'registrationId':'{Reg}','dcs':{{'accessToken':'a1','refreshToken':'r1'}}}}}}" : "{'error':0}";
            ctx.Response.Close(Encoding.UTF8.GetBytes(text.Replace('\'', '"')), false);
        }
    }

    [Fact]
    public async Task NewAccount_IsStoredEncrypted_AndSignsIn()
    {
        var user = "user-" + Guid.NewGuid().ToString("N");
        var create = _container.Resolve<AddOrEditAccountViewModel>(new NamedParameter("accountItem",
            new AccountItem { BaseUrl = _host, DcsUrl = _host, ServerUserId = user, DomainId = "7", LoginId = "al", AccessToken = "a0", DNARemotePolicy = new() }));
        await create.LoadPolicyAsync();
        await create.SaveAccountAsync();

        var stored = await _container.Resolve<ILocalDatabaseService>().GetAccountById(create.AccountItem.AccountId);
        Assert.Equal(("enc:" + user, "enc:7", "enc:" + Reg, "enc:a1", "enc:r1"), (stored.ServerUserId, stored.DomainId, stored.DNARegistrationId, stored.AccessToken, stored.RefreshToken));

        // The in-memory item keeps plain values and now holds the access token a1 from the server,
        // replacing a0.
        Assert.Equal((user, "a1"), (create.AccountItem.ServerUserId, create.AccountItem.AccessToken));

        // Stored as the token refresh (WssNotificationCollection.GetNewToken) stores tokens; the logon decrypts them.
        var logon = _container.Resolve<AppAuthenticationViewModel>();
        logon.SetupWithParam(new LoginRequest { AppName = "App", SsoUrl = _host, Sid = "s", UserId = user });
        await logon.InitAsyncUI();
        // A decrypted Reg followed by "&" shows the logon read the stored id back in clear.
        lock (_seen) Assert.Contains(_seen, i => i.Contains($"startLogon?dnaRegistrationId={Reg}&"));
    }
}
