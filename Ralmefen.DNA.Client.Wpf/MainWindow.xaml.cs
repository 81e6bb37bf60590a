using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using Autofac;
using DNA.WPF.Common;
using H.NotifyIcon;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Client.Services;
using Ralmefen.DNA.Client.Wpf.Controls;
using Ralmefen.DNA.Client.Wpf.Services;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;
using Xamarin.Forms.Platform.WPF;

namespace Ralmefen.DNA.Client.Wpf
{
    /// <summary>
    /// Hosts the Forms app. The WPF platform services are registered before the app's own ones, because
    /// AppNavigation.RegisterServices builds the container.
    /// </summary>
    public partial class MainWindow : FormsApplicationPage
    {
        private readonly TaskbarIcon _trayIcon;
        private readonly IPlatformService _platformService;

        public MainWindow()
        {
            InitializeComponent();
            Xamarin.Forms.Forms.Init();

            var container = RegisterServices();
            _platformService = container.Resolve<IPlatformService>();

            _trayIcon = (TaskbarIcon)FindResource("TrayIcon");
            _trayIcon.ForceCreate();
            // Logon requests that arrive over the sockets show as a tray balloon instead of taking over the window.
            container.Resolve<IWssNotificationCollection>().SetMessageCallback(ShowLoginRequest);

            LoadApplication(new Client.App(container));
        }

        private static IContainer RegisterServices()
        {
            var builder = new ContainerBuilder();
            builder.RegisterType<LoggerService>().As<ILoggerService>().SingleInstance();
            builder.RegisterType<DeviceService>().As<IDeviceService>().SingleInstance();
            builder.RegisterType<EncryptionKeyService>().As<IEncryptionKeyService>().SingleInstance();
            builder.RegisterType<FileReaderService>().As<IFileReaderService>().SingleInstance();
            builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
            builder.RegisterType<LocalAuthenticateService>().As<ILocalAuthenticateService>().SingleInstance();
            // Base registers no fingerprint service on WPF: the scan goes through the DNA service.
            builder.RegisterType<FingerprintService>().As<IFingerprintService>().SingleInstance();
            builder.RegisterType<FidoU2fService>().As<IFidoU2fService>().SingleInstance();
            builder.RegisterType<CodeScanService>().As<ICodeScanService>().SingleInstance();
            builder.RegisterType<FaceDetectionService>().As<IFaceDetectionService>().SingleInstance();
            builder.RegisterType<AccessCardService>().As<IAccessCardService>().SingleInstance();
            builder.RegisterType<WpfWebSocketNotificationServiceFactory>().As<IWebsocketNotificationServiceFactory>().SingleInstance();
            builder.RegisterType<ClientHandlerFactory>().As<IClientHandlerFactory>().SingleInstance();
            return AppNavigation.RegisterServices(builder, PlatformType.WPF);
        }

        /// <summary>
        /// Proceed brings the window back and opens the request the way a request without a balloon is opened.
        /// </summary>
        private void ShowLoginRequest(LoginRequest loginRequest)
        {
            var balloon = new DNALoginNotificationView(TextProvider.GetValue("logon_request"),
                $"{loginRequest.AppName}\n{loginRequest.NotificationMessage}".Trim(), loginRequest, request =>
                {
                    Show();
                    WindowState = WindowState.Normal;
                    Activate();
                    _platformService.LoginRequest = request;
                    _platformService.NavigateToHomeAsync();
                });
            _trayIcon.ShowCustomBalloon(balloon, PopupAnimation.Slide, null);
        }

        protected override void OnClosed(EventArgs e)
        {
            _trayIcon.Dispose();
            base.OnClosed(e);
        }
    }
}
