/*
 * Builds the app's Autofac container from a ContainerBuilder passed in by the caller, keeps it in
 * a static field and lets the rest of the app resolve instances through it. It registers view
 * models and services. BaseRegisterServices must run before either Resolve overload, because both
 * read the field it sets. Types registered without a lifetime get a new instance on each resolve.
 * SingleInstance types share one object for as long as the container lives.
 */
using Autofac;
using Ralmefen.DNA.Base.Database;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Base.ViewModels;
using Ralmefen.DNA.Base.ViewModels.Common;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base.Services
{
    public class BaseAppNavigation
    {
        /// <summary>
        /// Null until BaseRegisterServices runs; each later call replaces it with a newly built
        /// container.
        /// </summary>
        protected static IContainer Container;

        /// <summary>
        /// Register services and view models
        /// </summary>
        /// <param name="builder"></param>
        /// <param name="platformType"></param>
        public static IContainer BaseRegisterServices(ContainerBuilder builder, PlatformType platformType)
        {
            // View models
            builder.RegisterType<HomeViewModel>();
            // View models keep Autofac's default lifetime, so each resolve creates a fresh one.
            builder.RegisterType<SuccessViewModel>();
            builder.RegisterType<ErrorViewModel>();
            builder.RegisterType<OtpViewModel>();
            builder.RegisterType<MasterViewModel>();
            builder.RegisterType<RegisterAppViewModel>();
            builder.RegisterType<LoginAppViewModel>();
            builder.RegisterType<AccountHomeViewModel>();
            builder.RegisterType<AboutDNAViewModel>();
            builder.RegisterType<RegisterAccountViewModel>();
            builder.RegisterType<VerificationViewModel>();
            builder.RegisterType<AddOrEditAccountViewModel>();
            builder.RegisterType<AppAuthenticationViewModel>();
            builder.RegisterType<SettingsViewModel>();
            builder.RegisterType<ChangeSecurityCodeViewModel>();
            builder.RegisterType<RegisterLogonTokenViewModel>();
            builder.RegisterType<TrainKeystrokeViewModel>();
            builder.RegisterType<TutorialsViewModel>();
            builder.RegisterType<DeviceLogViewModel>();
            builder.RegisterType<AnalyticsOptionsViewModel>();
            builder.RegisterType<LogonNotificationViewModel>();
            builder.RegisterType<NotificationDetailViewModel>();
            builder.RegisterType<TrainFingerprintViewModel>();
            builder.RegisterType<Fido2ResetDeviceViewModel>();
            builder.RegisterType<AsyncTaskErrorHandler>().As<IAsyncTaskErrorHandler>();
            // SingleInstance services are created once and handed to every consumer, so any state
            // they hold is shared across the app.
            builder.RegisterType<BaseNotificationManageService>().As<INotificationManageService>().SingleInstance();
            builder.RegisterType<FirebaseService>().As<IFirebaseService>().SingleInstance();
            builder.RegisterType<LocalDatabaseService>().As<ILocalDatabaseService>().SingleInstance();
            builder.RegisterType<WebSocketService>().As<IWebSocketService>().SingleInstance();
            // The REST services and the OTP authenticator are registered per dependency, so each
            // consumer receives its own instance.
            builder.RegisterType<RestService>().As<IRestService>();
            builder.RegisterType<CookieRestService>().As<ICookieRestService>();
            builder.RegisterType<Ralmefen.DNA.Common.Services.OTPAuthenticatorService>().As<Ralmefen.DNA.Common.Services.IOTPAuthenticatorService>();
            builder.RegisterType<TextService>().As<ITextService>().SingleInstance();
            builder.RegisterType<EncryptionService>().As<IEncryptionService>().SingleInstance();
            builder.RegisterType<WssNotificationCollection>().As<IWssNotificationCollection>().SingleInstance();
            builder.RegisterType<AuthenticationService>().As<IAuthenticationService>().SingleInstance();

            // We only need CommonFingerprintService for mobile
            if (platformType != PlatformType.WPF)
            {
                // On WPF no IFingerprintService is registered here, so resolving it there succeeds
                // only if the caller added a registration to the builder before this call.
                builder.RegisterType<CommonFingerprintService>().As<IFingerprintService>().SingleInstance();
            }

            // Registrations made on the builder after this point are not part of the returned
            // container.
            Container = builder.Build();
            return Container;
        }

        /// <summary>
        /// Resolve the value from the Autofac container
        /// </summary>
        public static T Resolve<T>()
        {
            return Container.Resolve<T>();
        }

        /// <summary>
        /// Resolve the value from the Autofac container
        /// </summary>
        public static T Resolve<T>(NamedParameter namedParameter)
        {
            // The named parameter fills a constructor argument by name; for example, new
            // NamedParameter("id", 5) passes 5 to a parameter called id.
            return Container.Resolve<T>(namedParameter);
        }
    }
}
