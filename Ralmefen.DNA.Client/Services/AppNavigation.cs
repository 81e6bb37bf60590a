/*
 * Routes the app's screens by view-model type on Xamarin.Forms. NavigateToAsync takes a type and
 * an optional argument, checks the argument, records the type in a shared static field, and then
 * does one of three things: replaces Application.Current.MainPage, swaps the flyout shell's Detail
 * for a fresh NavigationPage, or pushes onto the Detail stack. Private Show helpers build the
 * shell, style each NavigationPage and place views, and every view model is resolved through
 * Container. A semaphore lets one NavigateToAsync call run at a time, while the pop, modal and
 * flyout-toggle methods run without it. Leaving the token registration view triggers ClearTasks,
 * either from the recorded type before a navigation or from the Popped handler after a pop.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Ralmefen.DNA.Client.Views;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Base.ViewModels.Common;
using Xamarin.Essentials;
using Xamarin.Forms;
using Task = System.Threading.Tasks.Task;

namespace Ralmefen.DNA.Client.Services
{
    /// <summary>
    /// Every member is static, so navigation state is shared across the whole process and callers
    /// never create an instance.
    /// </summary>
    public class AppNavigation : BaseAppNavigation
    {
        /// <summary>
        /// Holds the view-model type of the last NavigateToAsync call that passed its checks. It is
        /// written only after a branch's shell and argument checks succeed, so a rejected call
        /// keeps the previous value. The branches compare it with RegisterLogonTokenViewModel to
        /// decide whether the token view may need ClearTasks, and pops do not reset it.
        /// </summary>
        private static Type _currentViewType;

        /// <summary>
        /// One-slot semaphore that serialises NavigateToAsync. A second call awaits until the first
        /// releases it in its finally block, so overlapping requests cannot interleave MainPage and
        /// Detail changes.
        /// </summary>
        private static SemaphoreSlim _semaphoreSlim = new SemaphoreSlim(1, 1);

        private static readonly object _authViewLockObj = new object();

        /// <summary>
        /// Registers the client's platform, style and analytics implementations as single
        /// instances, then hands the builder to BaseRegisterServices and passes its returned
        /// container back to the caller. These registrations are added first so they are already in
        /// the builder when BaseRegisterServices runs.
        /// </summary>
        public static IContainer RegisterServices(ContainerBuilder builder, PlatformType platformType)
        {
            builder.RegisterType<PlatformService>().As<IPlatformService>().SingleInstance();
            builder.RegisterType<AppStyles>().As<IAppStyles>().SingleInstance();
            builder.RegisterType<AnalyticsService>().As<IAnalyticsService>().SingleInstance();
            return BaseRegisterServices(builder, platformType);
        }

        /// <summary>
        /// Pushes the page modally on the current MainPage's navigation, whatever kind of page
        /// MainPage is. NavigateFromModalAsync pops it again.
        /// </summary>
        public static async Task NavigateToModalAsync(Page page)
        {
            await Application.Current.MainPage.Navigation.PushModalAsync(page);
        }

        /// <summary>
        /// Makes sure the flyout shell is in place. If MainPage is already a FlyoutPage it returns
        /// true at once; otherwise ShowMasterView rebuilds the shell and the result is whether
        /// MainPage is a FlyoutPage afterwards. Callers return without navigating when it yields
        /// false.
        /// </summary>
        private static bool CheckFlyoutPage()
        {
            if (Application.Current.MainPage is FlyoutPage)
            {
                return true;
            }

            // Rebuilding discards whatever MainPage held, for example the NavigationPage set by
            // the LoginAppViewModel or RegisterAppViewModel branch.
            ShowMasterView();

            return Application.Current.MainPage is FlyoutPage;
        }

        /// <summary>
        /// Read-only access to the recorded type for other code. It can lag behind the screen after
        /// a pop, because pops do not update the field.
        /// </summary>
        public static Type CurrentViewType => _currentViewType;

        /// <summary>
        /// Central navigation entry: the type picks a branch and obj carries that branch's
        /// argument. A wrong or missing argument makes the call return quietly without the
        /// requested view and with the recorded type unchanged. Most in-shell branches first run
        /// ClearTasks when leaving the token view, then call CheckFlyoutPage, then validate obj,
        /// and only then set _currentViewType and act. A type with no branch does nothing. Example:
        /// SettingsViewModel with obj = "abc" returns at the Guid check, while obj = null replaces
        /// Detail.
        /// </summary>
        public static async Task NavigateToAsync(Type type, object obj = null)
        {
            // Taken before the try, so the finally only releases a slot this call actually holds.
            await _semaphoreSlim.WaitAsync();

            try
            {
                // Resolved once up front and used for the timestamped Info lines in the Master,
                // Home, DeviceLog and AccountHome branches.
                ILoggerService idnaLogger = Resolve<ILoggerService>();

                if (type == typeof(TutorialsViewModel))
                {
                    // Leaving the token registration screen stops its running tasks first. This
                    // only acts when that view is on top of Detail's stack.
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    _currentViewType = type;

                    // TutorialsView becomes the whole MainPage without a NavigationPage wrapper,
                    // so the flyout shell is dropped and the next in-shell navigation rebuilds it
                    // through CheckFlyoutPage.
                    Application.Current.MainPage = new TutorialsView(Container.Resolve<TutorialsViewModel>());
                }
                else if (type == typeof(InAppTutorialsViewModel))
                {
                    // Uses the same TutorialsView and view model as the branch above, but shows
                    // them inside the shell's Detail so the flyout menu stays available.
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    _currentViewType = type;

                    ((FlyoutPage)Application.Current.MainPage).Detail = GetNavigationPage(new TutorialsView(Container.Resolve<TutorialsViewModel>()));
                    // The FlyoutPage casts in this branch hold because CheckFlyoutPage returned
                    // true just before.
                    HideMasterView();
                }
                else if (type == typeof(LoginAppViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    _currentViewType = type;

                    LoginAppViewModel loginAppViewModel = Container.Resolve<LoginAppViewModel>();
                    // Login replaces the shell with a plain styled NavigationPage around
                    // LoginAppView, discarding the flyout and its Detail stack.
                    Application.Current.MainPage = GetNavigationPage(new LoginAppView(loginAppViewModel));
                }
                else if (type == typeof(RegisterAppViewModel))
                {
                    // This branch and the RegisterLogonTokenViewModel branch are the only ones
                    // that change the screen without the token view ClearTasks check.
                    _currentViewType = type;

                    // Like login, this replaces the whole MainPage with a styled NavigationPage
                    // and leaves the flyout shell.
                    Application.Current.MainPage = GetNavigationPage(new RegisterAppView(Container.Resolve<RegisterAppViewModel>()));
                }
                else if (type == typeof(MasterViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    _currentViewType = type;

                    idnaLogger.Info(1, "NavigationService", $"{DateTime.Now:hh:mm:ss.fff}: Open Master");

                    // Master always rebuilds the shell through ShowMasterView, even if one is
                    // already showing, so Detail goes back to LoadingDetailView and the old Detail
                    // stack is dropped.
                    ShowMasterView();
                }
                else if (type == typeof(HomeViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    // Home, DeviceLog, LogonNotification, AboutDNA and InAppTutorials share one
                    // pattern: a new NavigationPage replaces Detail, which drops any pages pushed
                    // on the old stack, and then the flyout is closed.
                    _currentViewType = type;
                    idnaLogger.Info(1, "NavigationService", $"{DateTime.Now:hh:mm:ss.fff}: Open Home");
                    ((FlyoutPage)Application.Current.MainPage).Detail = GetNavigationPage(new HomeView(Container.Resolve<HomeViewModel>()));
                    HideMasterView();
                }
                else if (type == typeof(DeviceLogViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }


                    _currentViewType = type;
                    idnaLogger.Info(1, "NavigationService", $"{DateTime.Now:hh:mm:ss.fff}: Open DeviceLogView");
                    ((FlyoutPage)Application.Current.MainPage).Detail = GetNavigationPage(new DeviceLogView(Container.Resolve<DeviceLogViewModel>()));
                    HideMasterView();
                }
                else if (type == typeof(ErrorViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    // Error, Success, OTP and the other pushed screens need Detail to already be a
                    // NavigationPage, because they go onto its stack instead of replacing it.
                    // Otherwise the call returns with no view.
                    if (!((Application.Current.MainPage as FlyoutPage)?.Detail is NavigationPage))
                    {
                        return;
                    }

                    // The ErrorModel reaches the view model through an Autofac NamedParameter
                    // called errorMessage, which Autofac matches to a constructor parameter of
                    // that name. A null obj or one of another type ends the call here.
                    if (!(obj is ErrorModel errorModel))
                    {
                        return;
                    }

                    _currentViewType = type;

                    // Both casts in this chain were just checked, so the null-conditional access
                    // yields a real task to await.
                    await ((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.Navigation.PushAsync(
                        new ErrorView(Container.Resolve<ErrorViewModel>(new NamedParameter("errorMessage", errorModel))));
                }
                else if (type == typeof(SuccessViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    if (!((Application.Current.MainPage as FlyoutPage)?.Detail is NavigationPage))
                    {
                        return;
                    }

                    // The SuccessModel is passed to the view model under the parameter name
                    // successModel.
                    if (!(obj is SuccessModel successModel))
                    {
                        return;
                    }

                    _currentViewType = type;

                    await ((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.Navigation.PushAsync(
                        new SuccessView(Container.Resolve<SuccessViewModel>(new NamedParameter("successModel", successModel))));
                }
                else if (type == typeof(OtpViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    if (!((Application.Current.MainPage as FlyoutPage)?.Detail is NavigationPage))
                    {
                        return;
                    }

                    // The OTP screen takes its argument as a string URL. Any non-string obj,
                    // including null, returns before the type is recorded.
                    if (!(obj is string url))
                    {
                        return;
                    }

                    _currentViewType = type;

                    await ((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.Navigation.PushAsync(
                        new OtpView(Container.Resolve<OtpViewModel>(new NamedParameter("url", url))));
                }
                else if (type == typeof(AccountHomeViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    // The AccountItem is checked here, but ShowAccountHomeView receives the
                    // original obj and casts it there.
                    if (!(obj is AccountItem accountItem))
                    {
                        return;
                    }

                    _currentViewType = type;

                    idnaLogger.Info(1, "NavigationService", $"{DateTime.Now:hh:mm:ss.fff}: Open AccountHome");

                    // The 50 ms pause resumes on the captured context because of
                    // ConfigureAwait(true). It runs while the semaphore is still held, so other
                    // navigations queue behind it.
                    await Task.Delay(50).ConfigureAwait(true);

                    ShowAccountHomeView(obj);
                    HideMasterView();
                }
                else if (type == typeof(LogonNotificationViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    _currentViewType = type;

                    ((FlyoutPage)Application.Current.MainPage).Detail = GetNavigationPage(new LogonNotificationsView(Container.Resolve<LogonNotificationViewModel>()));
                    HideMasterView();
                }
                else if (type == typeof(AboutDNAViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    _currentViewType = type;

                    ((FlyoutPage)Application.Current.MainPage).Detail = GetNavigationPage(new AboutDNAView(Container.Resolve<AboutDNAViewModel>()));
                    HideMasterView();
                }
                else if (type == typeof(SettingsViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    // Settings accepts either nothing or a Guid. With null it opens as a new
                    // Detail root; with a Guid it is pushed on top of the current stack. Example:
                    // obj = 5 returns here without showing Settings.
                    if (obj != null && !(obj is Guid))
                    {
                        return;
                    }

                    _currentViewType = type;

                    // The Guid, or null, is passed under the parameter name policyImpromentStamp;
                    // with null, Autofac receives a named parameter whose value is null.
                    SettingsViewModel settingsViewModel =
                        Container.Resolve<SettingsViewModel>(new NamedParameter("policyImpromentStamp", obj));

                    if (obj == null)
                    {
                        ((FlyoutPage)Application.Current.MainPage).Detail = GetNavigationPage(new SettingsView(settingsViewModel));
                        HideMasterView();
                    }
                    else
                    {
                        if (!(((FlyoutPage)Application.Current.MainPage).Detail is NavigationPage))
                        {
                            return;
                        }

                        await ((NavigationPage)((FlyoutPage)Application.Current.MainPage).Detail).Navigation.PushAsync(new SettingsView(settingsViewModel));

                    }
                }
                else if (type == typeof(RegisterAccountViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    // Registration data is optional. With null the view opens without preloaded
                    // data; with AccountRegisterData, ShowRegisterAccountView loads it after the
                    // view is in place.
                    if (obj != null && !(obj is AccountRegisterData))
                    {
                        return;
                    }

                    _currentViewType = type;

                    // A fixed 100 ms pause before the Detail swap, again taken while the semaphore
                    // is held.
                    await Task.Delay(100).ConfigureAwait(true);

                    await ShowRegisterAccountView(obj);
                }
                else if (type == typeof(VerificationViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    // Verification pushes through Detail.Navigation directly, and the
                    // NavigationPage check below ensures there is a stack to push on.
                    if (!(obj is LoginRequest loginRequest))
                    {
                        return;
                    }

                    if (!((Application.Current.MainPage as FlyoutPage)?.Detail is NavigationPage))
                    {
                        return;
                    }

                    _currentViewType = type;

                    await ((FlyoutPage)Application.Current.MainPage).Detail.Navigation.PushAsync(
                        new VerificationView(Container.Resolve<VerificationViewModel>(new NamedParameter("loginRequest", loginRequest))));
                }
                else if (type == typeof(AppAuthenticationViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    // Only the type is checked here. ShowAppAuthenticationView repeats the
                    // LoginRequest pattern match to get the typed value and may still return
                    // without showing anything.
                    if (!(obj is LoginRequest))
                    {
                        return;
                    }

                    _currentViewType = type;

                    await ShowAppAuthenticationView(obj);
                }
                else if (type == typeof(NotificationDetailViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    // NotificationDetailView reuses LoginRequest as its argument. This check is
                    // what lets the direct cast in ShowNotificationDetailView succeed.
                    if (!(obj is LoginRequest))
                    {
                        return;
                    }

                    _currentViewType = type;

                    await ShowNotificationDetailView(obj);
                }
                else if (type == typeof(AddOrEditAccountViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    // AddOrEditAccount takes an AccountItem. Unlike the other pushed screens it
                    // does not require a NavigationPage Detail, because ShowAddOrEditAccountView
                    // falls back to replacing Detail.
                    if (!(obj is AccountItem))
                    {
                        return;
                    }

                    _currentViewType = type;

                    await ShowAddOrEditAccountView(obj);
                }
                else if (type == typeof(ChangeSecurityCodeViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    if (!(obj is ChangeSecurityCodesRequest changeSecurityCodesRequest))
                    {
                        return;
                    }

                    // The pattern variable detail is reused for the push below, so the FlyoutPage
                    // and Detail casts are not repeated.
                    if (!((Application.Current.MainPage as FlyoutPage)?.Detail is NavigationPage detail))
                    {
                        return;
                    }

                    _currentViewType = type;

                    await detail.Navigation.PushAsync(
                        new ChangeSecurityCodeView(Container.Resolve<ChangeSecurityCodeViewModel>(new NamedParameter("changeSecurityCodesRequest", changeSecurityCodesRequest))));
                }
                else if (type == typeof(RegisterLogonTokenViewModel))
                {
                    // Entering the token view does not consult the recorded type, so no ClearTasks
                    // runs on the way in.
                    if (!CheckFlyoutPage())
                    {
                        return;
                    }


                    if (!(obj is TokenRegisterRequest tokenRegisterRequest))
                    {
                        return;
                    }

                    if (!((Application.Current.MainPage as FlyoutPage)?.Detail is NavigationPage navigationPage))
                    {
                        return;
                    }

                    // The current type must be set before the push. Leaving this view through
                    // another navigation relies on it to call ClearTasks.
                    _currentViewType = type;

                    // The TokenRegisterRequest goes to the view model under the parameter name
                    // request, the same name the Fido2 branch uses for its own request model.
                    await navigationPage.Navigation.PushAsync(
                        new RegisterLogonTokenView(
                            Container.Resolve<RegisterLogonTokenViewModel>(new NamedParameter("request", tokenRegisterRequest))));
                }
                else if (type == typeof(TrainKeystrokeViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    if (!(obj is TrainKeystrokeRequest))
                    {
                        return;
                    }

                    if (!((Application.Current.MainPage as FlyoutPage)?.Detail is NavigationPage navigationPage))
                    {
                        return;
                    }

                    _currentViewType = type;

                    // The keystroke, fingerprint and FIDO2 reset branches pass obj itself after
                    // the type test, each under its own parameter name.
                    await navigationPage.Navigation.PushAsync(
                        new TrainKeystrokeView(
                            Container.Resolve<TrainKeystrokeViewModel>(new NamedParameter("trainKeystrokeRequest", obj))));
                }
                else if (type == typeof(TrainFingerprintViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    if (!(obj is TrainFingerprintRequest))
                    {
                        return;
                    }

                    if (!((Application.Current.MainPage as FlyoutPage)?.Detail is NavigationPage navigationPage))
                    {
                        return;
                    }

                    _currentViewType = type;

                    await navigationPage.Navigation.PushAsync(
                        new TrainFingerprintView(
                            Container.Resolve<TrainFingerprintViewModel>(new NamedParameter("trainFingerprintRequest", obj))));
                }
                else if (type == typeof(Fido2ResetDeviceViewModel))
                {
                    if (_currentViewType == typeof(RegisterLogonTokenViewModel))
                    {
                        (((Application.Current.MainPage as FlyoutPage)?.Detail as NavigationPage)?.CurrentPage as RegisterLogonTokenView)?.ClearTasks();
                    }

                    if (!CheckFlyoutPage())
                    {
                        return;
                    }

                    // The nested RequestModel type of Fido2ResetDeviceViewModel is the required
                    // argument here.
                    if (!(obj is Fido2ResetDeviceViewModel.RequestModel))
                    {
                        return;
                    }

                    if (!((Application.Current.MainPage as FlyoutPage)?.Detail is NavigationPage navigationPage))
                    {
                        return;
                    }

                    _currentViewType = type;

                    await navigationPage.Navigation.PushAsync(
                        new Fido2ResetDeviceView(
                            Container.Resolve<Fido2ResetDeviceViewModel>(new NamedParameter("request", obj))));
                }
            }
            finally
            {
                // Runs on every exit, including early returns and exceptions from resolution or
                // pushes, so the next navigation is not left waiting; such exceptions still reach
                // the caller after the release.
                _semaphoreSlim.Release();
            }
        }

        /// <summary>
        /// Pushes the edit view when Detail is a NavigationPage, otherwise makes it the root of a
        /// new Detail; in both cases the flyout is then closed. The caller's CheckFlyoutPage makes
        /// the FlyoutPage casts valid.
        /// </summary>
        private static async Task ShowAddOrEditAccountView(object obj)
        {
            AddOrEditAccountViewModel addOrEditAccountViewModel =
                Container.Resolve<AddOrEditAccountViewModel>(new NamedParameter("accountItem", obj));

            if (((Application.Current.MainPage as FlyoutPage)?.Detail is NavigationPage))
            {
                await ((NavigationPage)((FlyoutPage)Application.Current.MainPage).Detail).Navigation.PushAsync(new AddOrEditAccountView(addOrEditAccountViewModel));
                HideMasterView();
                return;
            }

            ((FlyoutPage)Application.Current.MainPage).Detail = GetNavigationPage(new AddOrEditAccountView(addOrEditAccountViewModel));
            HideMasterView();
        }

        /// <summary>
        /// Shows the authentication view for a LoginRequest, doing nothing if an
        /// AppAuthenticationView is already the top page, so repeated requests do not stack copies.
        /// The view model is resolved and set up before any UI change, and InitAsyncUI runs last,
        /// after the view is placed and the flyout closed.
        /// </summary>
        private static async Task ShowAppAuthenticationView(object obj)
        {
            if (!(obj is LoginRequest request))
            {
                return;
            }

            if (!(Application.Current.MainPage is FlyoutPage))
            {
                return;
            }

            if (((FlyoutPage)Application.Current.MainPage).Detail is NavigationPage navigationPage &&
                navigationPage.CurrentPage is AppAuthenticationView)
            {
                return;
            }

            AppAuthenticationViewModel viewModel;

            // Resolution and SetupWithParam are tried twice, each time with a freshly resolved
            // view model. If the second attempt also throws, the exception is discarded and the
            // method returns without showing a view.
            try
            {
                viewModel = Container.Resolve<AppAuthenticationViewModel>();
                viewModel.SetupWithParam(request);
            }
            catch (Exception)
            {
                try
                {
                    viewModel = Container.Resolve<AppAuthenticationViewModel>();
                    viewModel.SetupWithParam(request);
                }
                catch (Exception)
                {
                    return;
                }
            }

            // Pushing keeps the pages below on the stack; without a NavigationPage Detail, the
            // view becomes the root of a new one instead.
            if (((FlyoutPage)Application.Current.MainPage).Detail is NavigationPage)
            {
                await ((FlyoutPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new AppAuthenticationView(viewModel));
            }
            else
            {
                ((FlyoutPage)Application.Current.MainPage).Detail = GetNavigationPage(new AppAuthenticationView(viewModel));
            }

            ((FlyoutPage)Application.Current.MainPage).IsPresented = false;

            // Awaited only after the page has been pushed or set as Detail and the flyout closed.
            await viewModel.InitAsyncUI();
        }

        /// <summary>
        /// Follows ShowAppAuthenticationView without the retry or InitAsyncUI. It skips if a
        /// NotificationDetailView is already on top, sets up the view model with the LoginRequest,
        /// waits 100 ms, then pushes or sets Detail and closes the flyout.
        /// </summary>
        private static async Task ShowNotificationDetailView(object obj)
        {
            if (!(Application.Current.MainPage is FlyoutPage))
            {
                return;
            }

            if (((FlyoutPage)Application.Current.MainPage).Detail is NavigationPage navigationPage &&
                navigationPage.CurrentPage is NotificationDetailView)
            {
                return;
            }

            NotificationDetailViewModel viewModel =
                Container.Resolve<NotificationDetailViewModel>();
            // The direct cast relies on NavigateToAsync having already checked that obj is a
            // LoginRequest; any other type would throw InvalidCastException here.
            viewModel.SetupWithParam((LoginRequest)obj);

            await Task.Delay(100).ConfigureAwait(true);


            if (((FlyoutPage)Application.Current.MainPage).Detail is NavigationPage)
            {
                await ((FlyoutPage)Application.Current.MainPage).Detail.Navigation.PushAsync(new NotificationDetailView(viewModel));
            }
            else
            {
                ((FlyoutPage)Application.Current.MainPage).Detail = GetNavigationPage(new NotificationDetailView(viewModel));
            }

            ((FlyoutPage)Application.Current.MainPage).IsPresented = false;
        }

        /// <summary>
        /// Always replaces Detail with a new root, so any pushed pages are dropped. The URL data
        /// load runs afterwards and only when obj is not null, with the cast resting on the
        /// caller's type check.
        /// </summary>
        private static async Task ShowRegisterAccountView(object obj)
        {
            RegisterAccountViewModel viewModel = Container.Resolve<RegisterAccountViewModel>();

            ((FlyoutPage)Application.Current.MainPage).Detail = GetNavigationPage(new RegisterAccountView(viewModel));
            HideMasterView();

            if (obj != null)
            {
                await viewModel.LoadUrlData((AccountRegisterData)obj);
            }
        }

        /// <summary>
        /// Reuses an AccountHomeView already on top by switching its default account instead of
        /// building a new one; otherwise a new view becomes the Detail root. The comparison uses
        /// the exact runtime type, so a subclass of AccountHomeView on top would not be reused.
        /// </summary>
        private static void ShowAccountHomeView(object obj)
        {
            if (((FlyoutPage)Application.Current.MainPage).Detail is NavigationPage navigationPage &&
                navigationPage.CurrentPage.GetType() == typeof(AccountHomeView))
            {
                ((AccountHomeView)navigationPage.CurrentPage).ChangeDefaultAccount((AccountItem)obj);
                HideMasterView();
                return;
            }

            AccountHomeViewModel accountHomeViewModel = Container.Resolve<AccountHomeViewModel>(new NamedParameter("accountItem", obj));

            AccountHomeView accountHomeView = new AccountHomeView(accountHomeViewModel);

            ((FlyoutPage)Application.Current.MainPage).Detail = GetNavigationPage(accountHomeView);

            HideMasterView();
        }

        /// <summary>
        /// Builds the flyout shell. The master view model refreshes its accounts before the menu
        /// view is created, NavigationChecked on the platform service is reset to false, and Detail
        /// starts as LoadingDetailView until a later navigation replaces it.
        /// </summary>
        private static void ShowMasterView()
        {
            MasterViewModel viewModel = Container.Resolve<MasterViewModel>();

            viewModel.UpdateAccounts();

            BasePlatformService.NavigationChecked = false;
            Application.Current.MainPage = new MainPage
            {
                Flyout = new MasterView(viewModel),
                Detail = new LoadingDetailView()
            };
        }

        /// <summary>
        /// True whenever MainPage is a FlyoutPage, whatever page its Detail shows.
        /// </summary>
        public static bool IsHomeView()
        {
            return Application.Current.MainPage is FlyoutPage;
        }

        /// <summary>
        /// Pops the top page of Detail's stack when Detail is a NavigationPage, and returns false
        /// on both paths. The cast assumes MainPage is a FlyoutPage and throws otherwise. The pop
        /// raises Popped, so NavPage_Popped runs its cleanup. This method does not take the
        /// semaphore.
        /// </summary>
        public static async Task<bool> NavigateFromAsync()
        {

            if (((FlyoutPage)Application.Current.MainPage).Detail is NavigationPage)
            {
                await ((FlyoutPage)Application.Current.MainPage).Detail.Navigation.PopAsync();
                return false;
            }

            return false;
        }

        /// <summary>
        /// Pops the top modal page from MainPage's modal stack, pairing with NavigateToModalAsync.
        /// </summary>
        public static async Task NavigateFromModalAsync()
        {
            await Application.Current.MainPage.Navigation.PopModalAsync();
        }

        /// <summary>
        /// Returns true when MainPage is not a FlyoutPage, or when an open flyout was just closed.
        /// Returns false on tablets, where the flyout is left as it is, and when the flyout was
        /// already closed. Example: a phone with the flyout open gets IsPresented set to false and
        /// a result of true.
        /// </summary>
        public static bool HideIfIsPresented()
        {
            if (!(Application.Current.MainPage is FlyoutPage))
            {
                return true;
            }

            if (DeviceInfo.Idiom == DeviceIdiom.Tablet)
            {
                return false;
            }

            if (((FlyoutPage)Application.Current.MainPage).IsPresented)
            {
                ((FlyoutPage)Application.Current.MainPage).IsPresented = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires MainPage to be a FlyoutPage, because the cast throws otherwise. Callers use it
        /// after CheckFlyoutPage or after code that already cast MainPage to FlyoutPage.
        /// </summary>
        private static void HideMasterView()
        {
            ((FlyoutPage)Application.Current.MainPage).IsPresented = false;
        }

        /// <summary>
        /// Wraps a page in a NavigationPage and styles its bar by platform. On macOS no styling is
        /// applied and WPF only gets black bar text. Elsewhere App.ThemeId 1 gives white text on
        /// #424242, and any other value gives black text on #efefef.
        /// </summary>
        private static NavigationPage GetNavigationPage(Page page)
        {
            NavigationPage navPage = new NavigationPage(page);

            if (Device.RuntimePlatform != "macOS")
            {
                if (Device.RuntimePlatform == "WPF")
                {
                    navPage.BarTextColor = Color.Black;
                }
                else
                {
                    if (App.ThemeId == 1)
                    {
                        navPage.BarTextColor = Color.White;
                        navPage.BarBackgroundColor = Color.FromHex("#424242");
                    }
                    else
                    {
                        navPage.BarBackgroundColor = Color.FromHex("#efefef");
                        navPage.BarTextColor = Color.Black;
                    }
                }
            }

            // Every NavigationPage built here gets the Popped handler, which is how pops of the
            // token or authentication view reach ClearTasks or CancelLogon.
            navPage.Popped += NavPage_Popped;

            return navPage;
        }

        /// <summary>
        /// Uses the type of the popped page to decide on cleanup. ClearTasks or CancelLogon runs
        /// only if the popped page is that view.
        /// </summary>
        private static void NavPage_Popped(object sender, NavigationEventArgs e)
        {
            // Reached only through Popped. When Detail or MainPage is replaced instead of popped,
            // cleanup of the token view depends on the _currentViewType check in NavigateToAsync.
            if (e.Page is RegisterLogonTokenView)
            {
                (e.Page as RegisterLogonTokenView)?.ClearTasks();
            }

            if (e.Page is AppAuthenticationView)
            {
                (e.Page as AppAuthenticationView)?.CancelLogon();
            }
        }
    }
}
