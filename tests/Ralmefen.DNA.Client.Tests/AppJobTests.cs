/*
 * Drives the desktop app end to end through ConsoleHost's text commands (type, tap, wait, menu,
 * answer, yes) and asserts on the screen text each command returns. The constructor clears the
 * process-wide database connection, points the app at a new temporary data folder, starts it and
 * waits for the first-run tutorials. Dispose undoes this: it stops the host, clears the connection
 * again and deletes the folder. Most tests skip the tutorials and call CreatePin first. Restart
 * and the PIN-off test stop the host and start a new one on the same folder to check what was
 * stored. The last test also runs the auth server in process, enrols through its admin endpoint
 * and shows the app the QR code as a PNG file.
 */
extern alias authserver;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using authserver::AuthServer;
using Ralmefen.DNA.DesktopHost;
using Ralmefen.DNA.DesktopHost.Services;
using Xunit;

namespace Ralmefen.DNA.Client.Tests
{
    /// <summary>
    /// Unlock, tutorials, the menu, settings, device log, About and the home test page, run as a user runs them: the
    /// app started by the host (stubs/DesktopHost) on a fresh data folder and driven with the host's commands.
    /// </summary>
    public sealed class AppJobTests : IDisposable
    {
        /// <summary>
        /// Not readonly: Restart and the PIN-off test replace it with a freshly started host on the
        /// same data folder.
        /// </summary>
        private ConsoleHost _host;

        public AppJobTests()
        {
            // DropDatabaseConnection resets static fields, so this must run before the new app
            // starts, or it would reuse the connection opened on an earlier test's folder.
            HostJobTests.DropDatabaseConnection();
            // The "N" format gives 32 hex digits with no hyphens, so every test instance gets its
            // own folder name.
            HostSettings.DataPath = Path.Combine(Path.GetTempPath(), "dna-app-tests-" + Guid.NewGuid().ToString("N"));
            _host = Program.Start(TextWriter.Null);
            // Blocks until the tutorials page is rendered, so every test starts from the first-run
            // screen.
            Assert.Contains("(TutorialsView)", _host.Run("wait (TutorialsView)"));
        }

        public void Dispose()
        {
            // The host is stopped and the connection cleared before the recursive delete, so
            // neither the app nor the next test is left pointing into the removed folder.
            _host.Stop();
            HostJobTests.DropDatabaseConnection();
            Directory.Delete(HostSettings.DataPath, true);
        }

        private void CreatePin(string pin)
        {
            // Entries are addressed by the number the screen prints; the PIN is typed into both
            // the PIN and its confirmation.
            _host.Run("type 1 " + pin);
            _host.Run("type 2 " + pin);
            _host.Run("tap Create a PIN");
            // "[menu]" in the heading marks the shell page with the flyout, which is where the
            // later menu commands start.
            Assert.Contains("(RegisterAccountView) [menu]", _host.Run("wait (RegisterAccountView)"));
        }

        private string Menu(string entry)
        {
            // Opens the flyout first because the entries are only on screen while it is open; the
            // returned text is the screen after the tap.
            _host.Run("menu");
            return _host.Run("tap " + entry);
        }

        /// <summary>Taps the last button of that caption (the PIN card's, below the page's own).</summary>
        private string TapLast(string caption)
        {
            // Each match captures the number in "[n] button "caption"", and Last takes the one
            // printed lowest: with "[3]" for the page's button and "[9]" for the card's, it taps
            // 9.
            var number = Regex.Matches(_host.Screen(), $"\\[(\\d+)\\] button \"{caption}\"").Last().Groups[1].Value;
            return _host.Run("tap " + number);
        }

        /// <summary>The number and state ("on"/"off") of the switch printed under that label.</summary>
        private (string number, string state) Switch(string label)
        {
            // The label is escaped and \s+ lets the switch line follow on the next, indented line;
            // with no match both groups return empty strings.
            var match = Regex.Match(_host.Screen(), Regex.Escape(label) + @"\s+\[(\d+)\] switch (on|off)");
            return (match.Groups[1].Value, match.Groups[2].Value);
        }

        private void Restart(string pin)
        {
            _host.Stop();
            // DataPath is unchanged, so the new host opens the stored data and shows the unlock
            // page.
            _host = Program.Start(TextWriter.Null);
            // Waits for the Unlock button so that entry 1 exists before the PIN is typed.
            _host.Run("wait Unlock");
            _host.Run("type 1 " + pin);
            _host.Run("tap Unlock");
        }

        [Fact]
        public void Tutorials_PageByPageOnFirstRun_AndFromTheMenuBackToTheShell()
        {
            // The first-run carousel has three pages; two Next taps reach the last one.
            Assert.Contains("carousel 1/3", _host.Screen());
            Assert.Contains("carousel 2/3", _host.Run("tap Next"));
            // On the last page the Next button is replaced by Done.
            Assert.Contains("button \"Done\"", _host.Run("tap Next"));
            Assert.Contains("(RegisterAppView)", _host.Run("tap Done"));
            CreatePin("1357");

            var tutorial = Menu("Tutorials");
            Assert.Contains("(TutorialsView) [menu]", tutorial);
            Assert.Contains("carousel 1/3", tutorial);
            // Skip on a tutorial opened from the menu goes back to the shell instead of to PIN
            // setup.
            Assert.Contains("(RegisterAccountView) [menu]", _host.Run("tap Skip"));
        }

        [Fact]
        public void LockedApp_RefusesWrongPins_ThenLocksOutEvenTheRightOne()
        {
            _host.Run("tap Skip");
            CreatePin("1357");

            Assert.Contains("(LoginAppView)", Menu("Lock app"));
            _host.Run("wait Unlock");
            _host.Run("type 1 9999");
            var refused = _host.Run("tap Unlock");
            Assert.Contains("(LoginAppView)", refused);
            // One wrong PIN leaves four tries, so five wrong attempts use them all up.
            Assert.Contains("Invalid PIN. 4 tries left", refused);
            // The entry still holds 9999, so each tap is another wrong attempt: 1 + 4 = 5, which
            // triggers the lock.
            for (var i = 0; i < 4; i++)
                refused = _host.Run("tap Unlock");
            Assert.Contains("The app is locked", refused);
            _host.Run("type 1 1357");
            // Once locked, the correct PIN still leaves the app on the login page.
            Assert.Contains("(LoginAppView)", _host.Run("tap Unlock"));
        }

        [Fact]
        public void MenuEntries_OpenTheirPages_AgainAfterLeavingThemFromWithin()
        {
            _host.Run("tap Skip");
            CreatePin("1357");

            var about = Menu("About DNA");
            Assert.Contains("(AboutDNAView)", about);
            Assert.Contains("1.0.0.0", about);
            Assert.Contains("(HomeView)", Menu("Developer page"));
            // The developer page's Connect Socket button opens the device log.
            var log = _host.Run("tap Connect Socket");
            Assert.Contains("(DeviceLogView)", log);
            Assert.Contains("Logs", _host.Run("wait Logs"));
            // Opening the developer page again after leaving it from within shows that its menu
            // entry still navigates.
            Assert.Contains("(HomeView)", Menu("Developer page"));
            Assert.Contains("(ErrorView)", _host.Run("tap Error View"));
            Assert.Contains("This is sample error message", _host.Screen());
        }

        [Fact]
        public void Settings_StricterLocalPolicyAsksForANewPin_ThenPolicyAndAnalyticsChoiceAreKept()
        {
            _host.Run("tap Skip");
            CreatePin("1357");

            Menu("Settings");
            _host.Run("tap Minimum PIN length");
            // The first tap opens the value editor; Done closes it before the policy is saved.
            _host.Run("type Minimum PIN length 6");
            _host.Run("tap Done");
            // A six-digit minimum is stricter than the four-digit PIN, so Save opens the Change
            // PIN card. Stripping "\r" makes the check independent of line endings, and the
            // trailing "\n" matches the card heading rather than a quoted button caption.
            Assert.Contains("Change PIN\n", _host.Run("tap Save").Replace("\r", ""));
            _host.Run("type Current PIN 1357");
            _host.Run("type Password 1357");
            // The length rule is checked while typing, before any button is tapped.
            Assert.Contains("Must be at least 6 characters long.", _host.Screen());
            _host.Run("type Password 135792");
            _host.Run("type Confirm PIN 135792");
            // The card's Change PIN button is printed below the page's own, so the last one is
            // tapped.
            var saved = TapLast("Change PIN");
            // The card is closed after saving: neither its PIN entry nor the page's Save button is
            // left on screen.
            Assert.DoesNotContain("Current PIN", saved);
            Assert.DoesNotContain("button \"Save\"", saved);
            // Flips Analytics from its current state; after Submit and a restart it must read
            // "on".
            _host.Run("tap " + Switch("Analytics").number);
            _host.Run("tap Submit");

            // Unlocking with the six-digit PIN proves the changed PIN was stored.
            Restart("135792");
            // The settings label shows the stored value in parentheses.
            Assert.Contains("Minimum PIN length (6)", Menu("Settings"));
            Assert.Equal("on", Switch("Analytics").state);
        }

        [Fact]
        public void Settings_TurningThePinOffNeedsTheCurrentPin_ThenTheAppOpensWithoutUnlock()
        {
            _host.Run("tap Skip");
            CreatePin("1357");

            Menu("Settings");
            // Turning the PIN off asks for confirmation first; "yes" accepts it, and then the
            // current PIN is required.
            Assert.Contains("Turn off unlocking with", _host.Run("tap " + Switch("App PIN enabled").number));
            _host.Run("yes");
            // A wrong PIN is refused before the right one is accepted.
            _host.Run("type Current PIN 2468");
            Assert.Contains("Invalid PIN.", TapLast("Verify"));
            _host.Run("type Current PIN 1357");
            TapLast("Verify");
            Assert.Equal("off", Switch("App lock").state);
            // With the PIN off, the menu no longer offers Lock app.
            Assert.DoesNotContain("Lock app", _host.Run("menu"));

            _host.Stop();
            // Started on the same folder, the app skips unlock and opens straight on account
            // registration.
            _host = Program.Start(TextWriter.Null);
            Assert.Contains("(RegisterAccountView)", _host.Run("wait (RegisterAccountView)"));
        }

        [Fact]
        public async Task NewAccountWithAStricterPolicy_AsksForTheNewPinOnce_ThenSaves()
        {
            // The policy asks for six-character passwords, which is stricter than the four-digit
            // PIN created below, so enrolment must demand a PIN change.
            var store = new Store();
            store.LoadSeed("""
                { "users": [ { "id": "u-1", "loginName": "fay", "domainName": "corp", "domainId": "7", "steps": [ [ "SPASS" ] ],
                               "tokens": [ { "id": "t-1", "authMethod": "SPASS", "password": "S3cret!" } ] } ],
                  "policies": { "Ralmefen Authenticator": { "options": { "passwordLength": 6, "enableLockWithPassword": true,
                                                                         "passwordMaxSequence": 3, "passwordCharRepeating": 3 } } } }
                """);
            // Port 0 lets the OS choose a free port; after StartAsync, Urls.First() holds the real
            // base address.
            await using var server = AuthServerApp.Build(new[] { "--port", "0" }, store);
            await server.StartAsync();
            using var admin = new HttpClient();
            var enrol = await admin.PostAsync($"{server.Urls.First()}/admin/enrol?user=fay", null);
            // The enrol response is JSON whose "qr" field holds the text that the QR code encodes.
            var qr = (string)JsonNode.Parse(await enrol.Content.ReadAsStringAsync())["qr"];

            _host.Run("tap Skip");
            CreatePin("1357");
            _host.Run("tap Scan QR code");
            // "answer" gives the camera prompt the path of the PNG holding the QR code.
            _host.Run("answer " + QrImage(qr));
            Assert.Contains("Action required", _host.Run("wait Action required"));
            // Saving with a step still open shows the prompt; "yes" opens the PIN change card.
            Assert.Contains("Please complete the next required step", _host.Run("tap save"));
            _host.Run("yes");
            var card = _host.Run("wait Current PIN");
            // The heading followed by an indented numbered item shows that the card, not just a
            // button, is on screen.
            Assert.Contains("Change PIN\n  [", card.Replace("\r", ""));
            _host.Run("type Current PIN 1357");
            _host.Run("type Password 135792");
            _host.Run("type Confirm PIN 135792");
            TapLast("Change PIN");
            var back = _host.Run("wait (AddOrEditAccountView)");
            // The screen text is passed as the message, so a failure shows where the app ended up.
            Assert.True(back.Contains("(AddOrEditAccountView)"), back);
            Assert.DoesNotContain("Action required", back);
            // After the PIN change the required action is gone, so save succeeds and the account
            // home page is headed with the login name.
            Assert.Contains("fay (AccountHomeView)", _host.Run("tap save"));
        }

        /// <summary>The screen to scan: a PNG image holding the QR code of the text.</summary>
        private static string QrImage(string text) =>
            QrScreen.Write(text, Path.Combine(HostSettings.DataPath, Guid.NewGuid().ToString("N") + ".png"));
    }
}
