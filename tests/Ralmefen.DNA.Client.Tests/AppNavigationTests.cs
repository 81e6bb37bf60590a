/*
 * Checks that the shell's menu and AppNavigation open the right pages with the right view models,
 * by driving the app through ConsoleHost and inspecting the Xamarin.Forms page tree on the host's
 * UI loop. OpenShell prepares a fresh data folder and goes past first run, and Close stops the
 * host and deletes that folder. CurrentPage is the common read-back: it returns the page shown
 * inside the flyout's navigation detail. The second test navigates directly for each case, then
 * compares the page type, its binding context and a property value against the rendered screen.
 */
using System;
using System.IO;
using System.Linq;
using IO.Swagger.Model;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Client.Services;
using Ralmefen.DNA.Client.Views;
using Ralmefen.DNA.Common.Models;
using Ralmefen.DNA.DesktopHost;
using Ralmefen.DNA.DesktopHost.Services;
using Xamarin.Forms;
using Xunit;

namespace Ralmefen.DNA.Client.Tests
{
    /// <summary>
    /// The desktop app's shell and pages, started as the head starts it (stubs/DesktopHost), driven through its text renderer.
    /// </summary>
    public class AppNavigationTests
    {
        /// <summary>
        /// A fresh data folder, then first run: tutorials skipped, a PIN set, and the shell's
        /// first page (adding an account). The database connection is process-wide, so it is
        /// dropped before and after each test to keep the folders apart.
        /// </summary>
        private static ConsoleHost OpenShell()
        {
            // Clearing the static connection before changing DataPath makes the new app open its
            // database in the new folder.
            HostJobTests.DropDatabaseConnection();
            HostSettings.DataPath = Path.Combine(Path.GetTempPath(), "dna-client-tests-" + Guid.NewGuid().ToString("N"));
            var host = Program.Start(TextWriter.Null);
            Assert.Contains("(TutorialsView)", host.Screen());
            // Items are addressed by number here, so these taps depend on the order in which the
            // first-run pages print their items.
            host.Run("tap 2");
            host.Run("type 1 1234");
            host.Run("type 2 1234");
            host.Run("tap 4");
            // Waits, because the shell appears only after the PIN has been created.
            Assert.Contains("(RegisterAccountView) [menu]", host.Run("wait RegisterAccountView"));
            return host;
        }

        private static void Close(ConsoleHost host)
        {
            host.Stop();
            HostJobTests.DropDatabaseConnection();
            // Stops the host and clears the connection before the folder is deleted.
            Directory.Delete(HostSettings.DataPath, true);
        }

        /// <summary>
        /// Page objects are read on the host's loop. Inside the shell this returns the top page of
        /// the NavigationPage detail; otherwise, such as on tutorials or unlock, it returns
        /// MainPage itself.
        /// </summary>
        private static Page CurrentPage(ConsoleHost host) => host.Loop.Invoke(() =>
            ((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage ?? Application.Current.MainPage);

        [Fact]
        public void MenuTapNavigates()
        {
            var host = OpenShell();

            Assert.Contains("(MasterView)", host.Run("menu"));
            host.Run("tap settings");
            Assert.Contains("(SettingsView)", host.Run("wait SettingsView"));
            Assert.IsType<SettingsViewModel>(CurrentPage(host).BindingContext);
            Close(host);
        }

        [Fact]
        public void EachNewPageOpensFromItsNavigationWithItsViewModelAndShowsItsData()
        {
            var host = OpenShell();
            // One request object serves every page that takes a LoginRequest; its AppName
            // "Payroll" is the text those pages must show.
            var request = new LoginRequest { AppName = "Payroll", SsoUrl = "http://127.0.0.1:9", IpAddress = "10.1.2.3", DeviceInfo = "{}" };
            // A null shownProperty skips the text check, as for the device log, which has no
            // property listed.
            var cases = new (Type viewModel, object parameter, Type view, string shownProperty)[]
            {
                (typeof(AboutDNAViewModel), null, typeof(AboutDNAView), "AppVersionString"),
                (typeof(DeviceLogViewModel), null, typeof(DeviceLogView), null),
                (typeof(InAppTutorialsViewModel), null, typeof(TutorialsView), "NextButtonText"),
                (typeof(RegisterAccountViewModel), null, typeof(RegisterAccountView), "GuideText"),
                (typeof(VerificationViewModel), request, typeof(VerificationView), "LoginRequest.AppName"),
                (typeof(NotificationDetailViewModel), request, typeof(NotificationDetailView), "AppName"),
                (typeof(ChangeSecurityCodeViewModel), new ChangeSecurityCodesRequest(), typeof(ChangeSecurityCodeView), "Message"),
                (typeof(AddOrEditAccountViewModel), new AccountItem { AccountName = "acme" }, typeof(AddOrEditAccountView), "AccountName"),
                (typeof(TrainFingerprintViewModel), new TrainFingerprintRequest(), typeof(TrainFingerprintView), "SelecteFingerTitle"),
                (typeof(RegisterLogonTokenViewModel), new TokenRegisterRequest { AuthMethod = AuthMethodEnum.FIDO2, IsRegister = true }, typeof(RegisterLogonTokenView), "GuideMessage"),
                (typeof(AppAuthenticationViewModel), request, typeof(AppAuthenticationView), "LoginRequest.AppName"),
            };

            foreach (var (viewModel, parameter, view, shownProperty) in cases)
            {
                // Invoke hands back the navigation Task itself; the screen is captured straight
                // after it.
                var navigation = host.Loop.Invoke(() => AppNavigation.NavigateToAsync(viewModel, parameter));
                var screen = host.Screen();
                // The Task must already have completed successfully when Invoke returns; a pending
                // or faulted navigation fails here, and the exception goes into the message.
                Assert.True(navigation.IsCompletedSuccessfully, $"{viewModel.Name}: {navigation.Exception}");
                var page = CurrentPage(host);
                Assert.IsType(view, page);
                // IsAssignableFrom passes when the expected view model is the binding context's
                // type or derives from it.
                Assert.True(page.BindingContext.GetType().IsAssignableFrom(viewModel), viewModel.Name);
                if (shownProperty != null)
                {
                    // Walks dotted paths one property at a time: "LoginRequest.AppName" reads
                    // BindingContext.LoginRequest and then its AppName, giving "Payroll". A null
                    // in the middle throws.
                    var value = shownProperty.Split('.').Aggregate(page.BindingContext, (o, name) => o.GetType().GetProperty(name).GetValue(o)) as string;
                    Assert.False(string.IsNullOrEmpty(value), $"{viewModel.Name}.{shownProperty}");
                    // The value must be non-empty and appear in the rendered text, so it is
                    // checked as shown, not just set.
                    Assert.Contains(value, screen);
                }
            }
            Close(host);
        }
    }
}
