extern alias authserver;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using authserver::AuthServer;
using Microsoft.AspNetCore.Builder;
using Ralmefen.DNA.Base.Database;
using Ralmefen.DNA.DesktopHost;
using Ralmefen.DNA.DesktopHost.Services;
using Xunit;

namespace Ralmefen.DNA.Client.Tests
{
    /// <summary>
    /// Job tests run as a user: the stand-in server in-process with the test's seed, and the app through the host's own
    /// start (Program.Start) on a new data folder, past the first run (tutorials skipped, app PIN 1357).
    /// </summary>
    public abstract class HostJobTests : IAsyncLifetime
    {
        private readonly HttpClient _admin = new HttpClient();
        private WebApplication _server;
        private string _baseUrl;
        protected ConsoleHost _host;

        public abstract Task InitializeAsync();

        /// <summary>The SQLite connection of LocalDatabaseService is process-wide; dropping it lets the next app open its own folder.</summary>
        internal static void DropDatabaseConnection()
        {
            typeof(LocalDatabaseService).GetField("_isConnectionReady", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            typeof(LocalDatabaseService).GetField("_sqLiteConnection", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>A new, empty data folder for the app.</summary>
        protected static void NewDataFolder()
        {
            DropDatabaseConnection();
            HostSettings.DataPath = Path.Combine(Path.GetTempPath(), "dna-job-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(HostSettings.DataPath);
        }

        /// <summary>Starts the server with the seed, then the app, which is set up as on a first run.</summary>
        protected async Task StartAsync(string seed)
        {
            var store = new Store();
            store.LoadSeed(seed);
            _server = AuthServerApp.Build(new[] { "--port", "0" }, store);
            await _server.StartAsync();
            _baseUrl = _server.Urls.First();

            _host = Program.Start(TextWriter.Null);
            Assert.Contains("(TutorialsView)", _host.Screen());
            _host.Run("tap Skip");
            _host.Run("type 1 1357");
            _host.Run("type 2 1357");
            _host.Run("tap Create a PIN");
            var start = _host.Run("wait (RegisterAccountView)");
            Assert.True(start.Contains("(RegisterAccountView) [menu]"), start);
        }

        public virtual async Task DisposeAsync()
        {
            _host.Stop();
            DropDatabaseConnection();
            Directory.Delete(HostSettings.DataPath, true);
            await _server.DisposeAsync();
            _admin.Dispose();
        }

        protected async Task<JsonNode> Admin(string call, bool get = false)
        {
            var response = get ? await _admin.GetAsync($"{_baseUrl}/admin/{call}") : await _admin.PostAsync($"{_baseUrl}/admin/{call}", null);
            return JsonNode.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>Adds the user's account from the enrolment QR code "on screen" (a PNG file).</summary>
        protected async Task EnrolAsync(string user)
        {
            var file = QrScreen.Write((string)(await Admin("enrol?user=" + user))["qr"], Path.Combine(HostSettings.DataPath, "enrol.png"));
            _host.Run("tap Scan QR code");
            _host.Run("answer " + file);
            var screen = _host.Run("wait (AddOrEditAccountView)");
            Assert.True(screen.Contains("(AddOrEditAccountView)"), screen);
            _host.Run("tap save");
            Assert.Contains("(AccountHomeView)", _host.Run("wait (AccountHomeView)"));
        }
    }
}
