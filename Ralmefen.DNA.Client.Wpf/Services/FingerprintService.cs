/*
 * Asks a local service to scan a fingerprint, or to cancel a scan, over a WCF duplex named pipe.
 * Each call builds a fresh channel whose callback forwards progress text to the callback given to
 * the latest ScanFingerprint. Requests carry an auth code generated from a device-encrypted value,
 * and a scan result is kept only if the reply's auth code validates against the device-decrypted
 * value. The blocking pipe calls run on worker tasks, and failures become an error text from
 * TextProvider instead of an exception.
 */
using DNA.WPF.Common;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;
using System;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;

namespace Ralmefen.DNA.Client.Wpf.Services
{
    public class FingerprintService: IFingerprintService
    {
        private const string LogTag = "FingerprintService";
        private readonly ILoggerService _loggerService;
        private Action<string> _messageCallback;
        /// <summary>
        /// Replaced by each scan or cancel call after the previous one is cancelled. Its token only
        /// stops a worker task that has not yet started.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        public FingerprintService(ILoggerService loggerService)
        {
            _loggerService = loggerService;
        }

        /// <summary>
        /// Builds a new duplex channel factory and channel on every call, with incoming messages
        /// routed to DisplayMessageReceived. Messages of up to 10,000,000 bytes are accepted.
        /// </summary>
        private IDNAAuthServiceContract GetPipeProxy()
        {
            InstanceContext instanceContext = new InstanceContext(new DNAServiceDuplexCallback(DisplayMessageReceived));
            DuplexChannelFactory<IDNAAuthServiceContract> channelFactory = new DuplexChannelFactory<IDNAAuthServiceContract>(
             instanceContext, new NetNamedPipeBinding() { MaxReceivedMessageSize = 10000000 }, new EndpointAddress("net.pipe://localhost/dnawcf/PipeReverse"));

            return channelFactory.CreateChannel();
        }

        /// <summary>
        /// When called the callback is fired with the message received from pipe
        /// </summary>
        /// <param name="message">message</param>
        private void DisplayMessageReceived(string message)
        {
            // Messages that arrive before any scan has set a callback are dropped.
            _messageCallback?.Invoke(message);
        }

        /// <summary>
        /// Scan fingerprint and generate key
        /// continuos message will be received as event on time to time
        /// </summary>
        /// <param name="continuesMessageCallback">continuous message callback</param>
        /// <returns>generated key and error message</returns>
        public async Task<(string, string)> ScanFingerprint(Action<string> continuesMessageCallback)
        {
            IDNAAuthServiceContract pipeProxy = GetPipeProxy();
            // Cancelling the previous source stops only a scan whose worker has not started; a
            // pipe call already running is not interrupted.
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource = null;
            }
            _cancellationTokenSource = new CancellationTokenSource();
            // Set before the pipe call, so progress messages from this scan reach the new
            // callback.
            _messageCallback = continuesMessageCallback;
            try
            {
                //runs on diferent thread so the UI can have responsiveness and be able to respond to progress
                var message = await Task.Factory.StartNew<ServiceResult>(() =>
                {
                    try
                    {
                        return pipeProxy.ScanFingerprint(AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue));
                    }
                    catch (Exception)
                    {
                        // A pipe exception becomes ErrorCode 1 with the connection-failed text, so
                        // the code below handles it as an ordinary result.
                        return new ServiceResult { ErrorMessage = TextProvider.GetValue("dna_service_connection_failed"), ErrorCode = 1 };
                    }
                }, _cancellationTokenSource.Token);
                // A non-zero code returns no key and the service's error text; for example,
                // ErrorCode 1 yields (null, connection-failed text).
                if(message.ErrorCode!=0)
                {
                    return (null, message.ErrorMessage);
                }
                // A successful reply must also carry an AuthCode that validates against the
                // device-decrypted value; otherwise the key is discarded.
                if (message.ErrorCode == 0 && !AuthCodeHelper.ValidateAuthCode(MachineEncryptHelper.GetDeviceDecryptedValue,message.AuthCode))
                {
                    return (null, TextProvider.GetValue("invalid_authcode_for_service"));
                }
                // Returns the key along with any ErrorMessage the service sent.
                return (message.Result, message.ErrorMessage);

            }
            catch (Exception e)
            {
                // Reached if the task was cancelled before it started, or on any other failure;
                // the caller receives the connection-failed text.
                _loggerService.Error(LogTag, e);
                return (null, TextProvider.GetValue("dna_service_connection_failed"));
            }

        }

        /// <summary>
        /// Calncels the scan event if not yet scanned
        /// </summary>
        public async void CancelFingerprintScan()
        {
            // Like ScanFingerprint, cancels and replaces the token source, so a scan worker that
            // has not started never runs. The service's reply is ignored, and failures are only
            // logged.
            IDNAAuthServiceContract pipeProxy = GetPipeProxy();
            if (_cancellationTokenSource != null)
            {
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource = null;
            }
            _cancellationTokenSource = new CancellationTokenSource();
            try
            {
                //runs on diferent thread so the UI can have responsiveness
                await Task.Factory.StartNew<ServiceResult>(() =>
                {
                    try
                    {
                        return pipeProxy.CancelScanFingerprint(AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue));
                    }
                    catch (Exception)
                    {
                        return new ServiceResult { ErrorMessage = TextProvider.GetValue("dna_service_connection_failed"), ErrorCode = 1 };
                    }
                }, _cancellationTokenSource.Token);

            }
            catch (Exception e)
            {
                _loggerService.Error(LogTag, e);
            }
        }

    }
}
