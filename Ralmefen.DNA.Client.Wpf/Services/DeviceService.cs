/*
 * Supplies device, OS and app details to shared code on the Windows desktop client, and fetches a
 * device print from a local service over a WCF named pipe. GetDevicePrint opens a duplex channel
 * for each call and sends a freshly generated auth code with the request. It accepts the reply
 * only if the service's returned auth code validates; every failure path returns a
 * DevicePrintResponse that carries an error message and has Success unset. Most hardware details
 * come from a new EasClientDeviceInformation created in each method. DevicePlatform appends
 * DeviceOsVersion, and the injected logger is the only shared state.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Drawing;
using DNA.WPF.Common;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;
using Windows.Security.ExchangeActiveSyncProvisioning;
using System.IO;
using Ralmefen.DNA.Base.Services;

namespace Ralmefen.DNA.Client.Wpf.Services
{
    public partial class DeviceService : IDeviceService
    {
        private ILoggerService _loggerService;

        public string BaseFilePath
        {
            get
            {
                return "Resources";
            }
        }
        /// <summary>
        /// Resolves to the current user's local application data folder, not to a folder of its own
        /// under it.
        /// </summary>
        public string LocalDataPath => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        public DeviceService(ILoggerService loggerService)
        {
            _loggerService = loggerService;
        }

        /// <summary>
        /// Application.Current is null when no WPF Application exists, so this assumes a WPF
        /// application is running.
        /// </summary>
        public void Close()
        {
            Console.WriteLine("RalmeFen Authenticator Exit");
            Application.Current.Shutdown();
        }

        /// <summary>
        /// The token is passed only to Task.Factory.StartNew, so it can stop the pipe call from
        /// starting but does not interrupt a call already in progress.
        /// </summary>
        public async Task<DevicePrintResponse> GetDevicePrint(string hostname, string sessionId, int mode, int inclueDeviceInfo, CancellationToken cancellationToken, Func<string, string> getDecryptedValueCallback, Func<string, string> getEncryptionValueCallback)
        {
            IDNAAuthServiceContract pipeProxy;
            // A duplex contract needs a callback object for calls from the service back to the
            // client.
            InstanceContext callback = new InstanceContext(new DNAServiceDuplexCallback(null));
            // The service must be listening at this local named-pipe address; otherwise channel
            // creation or the call fails, and the caller gets the connection-failed text.
            ChannelFactory<IDNAAuthServiceContract> pipeFactory =
                new DuplexChannelFactory<IDNAAuthServiceContract>(
                    callback,
                    new NetNamedPipeBinding(),
                    new EndpointAddress(
                        "net.pipe://localhost/dnawcf/PipeReverse"));


            var response = new DevicePrintResponse();
            try
            {
                pipeProxy = pipeFactory.CreateChannel();
                // Runs the blocking proxy call on a thread-pool thread. Exceptions inside it
                // become a ServiceResult with ErrorCode 1, so they take the error branch below
                // rather than the outer catch.
                var result = await Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // MachineEncryptHelper.GetDeviceEncryptedValue is passed as a method
                        // group, so AuthCodeHelper decides when to invoke it.
                        return pipeProxy.GetDevicePrint(AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue), hostname, sessionId, mode, inclueDeviceInfo);
                    }
                    catch (Exception e)
                    {
                        return new ServiceResult() { ErrorMessage = TextProvider.GetValue("dna_service_connection_failed"), ErrorCode = 1 };
                    }
                }, cancellationToken);
                // Any nonzero ErrorCode counts as failure; the service's own message is forwarded
                // to the caller and logged.
                if (result.ErrorCode != 0)
                {
                    response.ErrorMessage = result.ErrorMessage;
                    _loggerService.Error("DeviceService", result.ErrorMessage);
                    return response;
                }
                else
                {
                    // A reply whose auth code fails validation is rejected, and its Result is not
                    // passed back to the caller.
                    if (result.ErrorCode == 0 && !AuthCodeHelper.ValidateAuthCode(MachineEncryptHelper.GetDeviceDecryptedValue, result.AuthCode))
                    {
                        response.ErrorMessage = TextProvider.GetValue("invalid_authcode_for_service");
                        _loggerService.Error("DeviceService", "Service returned invalid auth code");
                        return response;
                    }
                    else
                    {
                        response.Content = result.Result;
                        response.Success = true;
                        return response;
                    }
                }
            }
            catch (Exception e)
            {
                // Reached by exceptions outside the lambda, such as channel creation failing or
                // the awaited task being cancelled before it started.
                response.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                _loggerService.Error("DeviceService", e);
                return response;
            }
            finally
            {
                // Closing a faulted factory can throw. Swallowing that here keeps the response
                // already returned from being replaced by an exception.
                try
                {
                    pipeFactory.Close();
                }
                catch (Exception e) { }
            }
        }

        /// <summary>
        /// Process.Start runs synchronously, so a failure to launch throws to the caller instead of
        /// producing a faulted task.
        /// </summary>
        public Task<bool> OpenUrl(string browser, string url)
        {
            Process.Start(url);
            return Task.FromResult(true);
        }
        /// <summary>
        /// A fixed value; the display is not queried.
        /// </summary>
        public float GetDeviceDensity()
        {
            return 1.2f;
        }
        /// <summary>
        /// If DeviceOsVersion does not recognise the version, it returns an empty string, and the
        /// result ends with a trailing space.
        /// </summary>
        public string DevicePlatform()
        {
            var eas = new EasClientDeviceInformation();
            return eas.OperatingSystem + " " + DeviceOsVersion();
        }

        public string FriendlyModelName()
        {
            var eas = new EasClientDeviceInformation();
            return eas.FriendlyName;
        }
        public string DeviceBrand()
        {
            var eas = new EasClientDeviceInformation();
            return eas.SystemManufacturer;
        }
        public string GetAppVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return $"{version.Major}.{version.Minor}.{version.Build}.{version.MinorRevision}";
            }
            catch (Exception e)
            {
                return "0.1";
            }
        }

        /// <summary>
        /// For example, SKU "ABC" and manufacturer "XYZ" give "ABC-XYZ".
        /// </summary>
        public string DeviceModel()
        {
            var eas = new EasClientDeviceInformation();
            return eas.SystemSku+"-"+eas.SystemManufacturer;
        }
        public string DeviceName()
        {
            return Environment.MachineName;
        }
        /// <summary>
        /// Only the major number is returned, taken from whatever Environment.OSVersion reports to
        /// this process.
        /// </summary>
        public int GetOSVersionCode()
        {
            return Environment.OSVersion.Version.Major;
        }
        /// <summary>
        /// Maps NT versions to names. For example, 6.1 gives "7", any 6.x with a minor of 3 or more
        /// gives "8.1", and unlisted majors or non-NT platforms give an empty string.
        /// </summary>
        public string DeviceOsVersion()
        {
            var os = Environment.OSVersion;
            var v = os.Version;
            var result = "";

            if (os.Platform == PlatformID.Win32NT)
            {
                switch (v.Major)
                {
                    case 3: result = "NT 3.51"; break;
                    case 4: result = "NT 4.0"; break;
                    case 5: result = (v.Minor == 0 ? "2000" : "XP"); break;
                    case 6:
                        if (v.Minor == 0) { result = "Vista"; }
                        else if (v.Minor == 1) { result = "7"; }
                        else if (v.Minor == 2) { result = "8"; }
                        else { result = "8.1"; } break;
                    case 10: result = "10"; break;
                }
            }

            return result;
        }
        /// <summary>
        /// Returns null only when building the text throws, after the exception is logged.
        /// </summary>
        public string GetDeviceDescription()
        {
            try
            {
                return DevicePlatform() + ", " + Environment.MachineName;
            }
            catch (Exception e)
            {
                _loggerService.Error("DeviceService", e);
            }
            return null;
        }

        /// <summary>
        /// A null source makes MemoryStream throw, and undecodable bytes make the Bitmap
        /// constructor throw; neither is caught here. The bitmap is disposed inside the using block
        /// because a Bitmap needs its stream open while it is in use.
        /// </summary>
        public (int width, int height) GetWidthAndHeightFromImageSource(byte[] source)
        {
            Bitmap img;
            using (var ms = new MemoryStream(source))
            {
                img = new Bitmap(ms);
                var height = img.Height;
                var width = img.Width;
                img.Dispose();
                return (width, height);
            }
        }

        /// <summary>
        /// Intentionally does nothing on this platform.
        /// </summary>
        public void ClearNotification(int id, string passback)
        {
            return;
        }
    }
}
