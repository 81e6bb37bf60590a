// Stand-in for the WPF head's DeviceService (001 Services/DeviceService.cs): device facts of this machine, the data
// folder (the --data setting in place of LocalApplicationData), and the device print, which it takes from the same
// devicepass_shared library the DNA service calls (stubs/devicepass_shared, found on the library path or through
// DNA_DEVICEPASS_LIB) instead of going through the service's named pipe.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BigGustave;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.DesktopHost.Services
{
    /// <summary>
    /// Unlike the WPF head's DeviceService, which asks the DNA service over a named pipe, every
    /// device print here comes straight from a native call into devicepass_shared, so nothing else
    /// needs to be running, but that library must be loadable.
    /// </summary>
    public class DeviceService : IDeviceService
    {
        private readonly ILoggerService _loggerService;

        static DeviceService()
        {
            var path = Environment.GetEnvironmentVariable("DNA_DEVICEPASS_LIB");
            NativeLibrary.SetDllImportResolver(typeof(DeviceService).Assembly, (name, assembly, searchPath) =>
                name == "devicepass_shared" && path != null ? NativeLibrary.Load(path) : IntPtr.Zero);
        }

        public DeviceService(ILoggerService loggerService)
        {
            _loggerService = loggerService;
        }

        public string BaseFilePath => "Resources";
        public string LocalDataPath => HostSettings.DataPath;

        /// <summary>The WPF head shuts the whole application down.</summary>
        public void Close() => HostSettings.Renderer?.Quit?.Invoke();

        public void Back() { }

        public void StartSmsListener(Action<string> smsReceivedCallback) { }

        [DllImport("devicepass_shared", EntryPoint = "acquireCredential", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        private static extern int AcquireCredential(string hostname, string sessionId, int mode, int includeDeviceInfo, StringBuilder credentialBuf, out int bufSize);

        public Task<DevicePrintResponse> GetDevicePrint(string hostname, string sessionId, int mode, int inclueDeviceInfo, CancellationToken cancellationToken,
            Func<string, string> getDecryptedValueCallback, Func<string, string> getEncryptionValueCallback)
        {
            return Task.Run(() =>
            {
                var response = new DevicePrintResponse();
                try
                {
                    var sb = new StringBuilder(10);
                    if (AcquireCredential(hostname, sessionId, mode, inclueDeviceInfo, sb, out var size) != 0)
                    {
                        sb.Capacity = size;
                        AcquireCredential(hostname, sessionId, mode, inclueDeviceInfo, sb, out size);
                    }
                    response.Content = sb.ToString();
                    response.Success = true;
                }
                catch (Exception e)
                {
                    // No service connection is made here, so this message also covers a
                    // devicepass_shared that cannot be loaded or that lacks acquireCredential: the
                    // DllNotFoundException or EntryPointNotFoundException from the call lands in
                    // this catch.
                    response.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                    _loggerService.Error("DeviceService", e);
                }
                return response;
            }, cancellationToken);
        }

        public Task<bool> OpenUrl(string browser, string url)
        {
            HostSettings.Renderer?.Notice($"open in browser: {url}");
            return Task.FromResult(true);
        }

        public float GetDeviceDensity() => 1.2f;
        public string DevicePlatform() => "Windows " + DeviceOsVersion();
        public string FriendlyModelName() => Environment.MachineName;
        public string DeviceBrand() => "Ralmefen DesktopHost";
        public string DeviceModel() => "DesktopHost-" + DeviceBrand();
        public string DeviceName() => Environment.MachineName;

        /// <summary>Answers as Windows 10 would.</summary>
        public int GetOSVersionCode() => 10;
        public string DeviceOsVersion() => "10";
        public string GetDeviceDescription() => DevicePlatform() + ", " + Environment.MachineName;

        public string GetAppVersion()
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            return $"{version.Major}.{version.Minor}.{version.Build}.{version.MinorRevision}";
        }

        /// <summary>PNG images (the WPF head reads any GDI+ image).</summary>
        public (int width, int height) GetWidthAndHeightFromImageSource(byte[] source)
        {
            var png = Png.Open(source);
            return (png.Width, png.Height);
        }

        public void ClearNotification(int id, string passback) { }
    }
}
