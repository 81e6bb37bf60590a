// Stand-in for the WPF head's start (its App and MainWindow, 001): registers the platform services the WPF head
// registers, as the plain stand-ins in Services/, before AppNavigation.RegisterServices(builder, PlatformType.WPF),
// creates the app's own App and runs it in a console (ConsoleHost + TextRenderer in place of the window).
// Usage: Ralmefen.DNA.DesktopHost [--data DIR] [--hello] [--theme 0|1]
using System;
using System.IO;
using Autofac;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Client;
using Ralmefen.DNA.Client.Services;
using Ralmefen.DNA.Client.Wpf.Services;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.DesktopHost.Services;
using DeviceService = Ralmefen.DNA.DesktopHost.Services.DeviceService;

namespace Ralmefen.DNA.DesktopHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length)
                    HostSettings.DataPath = Path.GetFullPath(args[++i]);
                else if (args[i] == "--hello")
                    HostSettings.WindowsHello = true;
                else if (args[i] == "--theme" && i + 1 < args.Length)
                    App.ThemeId = int.Parse(args[++i]);
                else
                {
                    Console.Error.WriteLine("usage: Ralmefen.DNA.DesktopHost [--data DIR] [--hello] [--theme 0|1]");
                    return 2;
                }
            }
            Console.WriteLine($"Ralmefen DNA (stubs/DesktopHost), data: {HostSettings.DataPath}");
            Console.WriteLine(TextRenderer.Help);
            Start(Console.Out).RunConsole(Console.In);
            return 0;
        }

        /// <summary>Sets up the platform and starts the app on the UI thread, as the WPF head's start does.</summary>
        public static ConsoleHost Start(TextWriter output)
        {
            Directory.CreateDirectory(HostSettings.DataPath);
            // Whatever still asks for LocalApplicationData gets the data folder too.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", HostSettings.DataPath);
            var host = new ConsoleHost(output);
            HostSettings.Renderer = host.Renderer;
            host.Start(() => new App(RegisterServices()));
            return host;
        }

        public static IContainer RegisterServices()
        {
            var builder = new ContainerBuilder();
            builder.RegisterType<LoggerService>().As<ILoggerService>().SingleInstance();
            builder.RegisterType<DeviceService>().As<IDeviceService>().SingleInstance();
            builder.RegisterType<EncryptionKeyService>().As<IEncryptionKeyService>().SingleInstance();
            builder.RegisterType<FileReaderService>().As<IFileReaderService>().SingleInstance();
            builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
            builder.RegisterType<LocalAuthenticateService>().As<ILocalAuthenticateService>().SingleInstance();
            builder.RegisterType<FingerprintService>().As<IFingerprintService>().SingleInstance();
            builder.RegisterType<FidoU2fService>().As<IFidoU2fService>().SingleInstance();
            builder.RegisterType<CodeScanService>().As<ICodeScanService>().SingleInstance();
            builder.RegisterType<FaceDetectionService>().As<IFaceDetectionService>().SingleInstance();
            builder.RegisterType<AccessCardService>().As<IAccessCardService>().SingleInstance();
            builder.RegisterType<WebsocketNotificationServiceFactory>().As<IWebsocketNotificationServiceFactory>().SingleInstance();
            builder.RegisterType<ClientHandlerFactory>().As<IClientHandlerFactory>().SingleInstance();
            return AppNavigation.RegisterServices(builder, PlatformType.WPF);
        }
    }
}
