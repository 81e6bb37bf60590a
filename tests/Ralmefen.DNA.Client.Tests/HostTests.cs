/*
 * Checks first run and the start after it: the app takes the PIN twice on first run and opens on
 * the unlock page next time. The try/finally keeps the cleanup running even when an assertion
 * fails.
 */
using System;
using System.IO;
using Ralmefen.DNA.DesktopHost;
using Ralmefen.DNA.DesktopHost.Services;
using Xunit;

namespace Ralmefen.DNA.Client.Tests
{
    /// <summary>The app started the way stubs/DesktopHost starts it, driven with the host's commands.</summary>
    public class HostTests
    {
        [Fact]
        public void FirstRunTakesPinTwiceAndNextStartOpensUnlockScreen()
        {
            // The app keeps one database connection per process: a new data folder needs a new one.
            HostJobTests.DropDatabaseConnection();
            HostSettings.DataPath = Path.Combine(Path.GetTempPath(), "dna-host-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                var host = Program.Start(TextWriter.Null);
                Assert.Contains("(TutorialsView)", host.Screen());
                // Skipping the tutorials on first run leads to the page that creates the app PIN.
                Assert.Contains("(RegisterAppView)", host.Run("tap Skip"));
                host.Run("type 1 1357");
                host.Run("type 2 1357");
                host.Run("tap Create a PIN");
                Assert.Contains("(RegisterAccountView)", host.Run("wait (RegisterAccountView)"));
                host.Stop();

                // Same DataPath and the same connection, so the stored PIN makes the app open on
                // the login page.
                host = Program.Start(TextWriter.Null);
                Assert.Contains("(LoginAppView)", host.Screen());
                host.Run("wait Unlock");
                host.Run("type 1 1357");
                Assert.Contains("(RegisterAccountView)", host.Run("tap Unlock"));
                host.Stop();
            }
            finally
            {
                // Clears the connection before deleting the folder, so later tests open their own.
                HostJobTests.DropDatabaseConnection();
                Directory.Delete(HostSettings.DataPath, true);
            }
        }
    }
}
