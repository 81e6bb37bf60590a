/*
 * Forwards FIDO U2F and FIDO2 device operations (registration, authentication, PIN setting, device
 * reset and device listing) from the WPF client to a local service over a duplex WCF named-pipe
 * channel, and maps each reply to a typed result. Each public method follows one pattern: take the
 * shared proxy from GetPipeProxy, store the caller's message callback so that messages the service
 * pushes reach it through DisplayMessageReceived, run the blocking pipe call on a task, then check
 * the error code, the returned auth code and the result text before deserializing the JSON.
 * Failures inside the try blocks come back as a prepared failure object with an error message
 * rather than as exceptions. The callback field is cleared in every finally block, and a pipe
 * exception drops the cached proxy so that the next call builds a new channel. Cancellation
 * reaches the service through CancelServiceOperation, called either from a token registration or
 * from the canceled-task handler.
 */
namespace Ralmefen.DNA.Client.Wpf.Services
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.Threading;
    using System.Threading.Tasks;

    using global::DNA.WPF.Common;

    using Ralmefen.DNA.Base.Interfaces;
    using Ralmefen.DNA.Base.Services;
    using Ralmefen.DNA.Common;
    using Ralmefen.DNA.Common.Fido2;
    using Ralmefen.DNA.Common.Interfaces;

    using Newtonsoft.Json;

    /// <summary>
    /// Holds one cached proxy and one callback slot per instance, and every call made on the
    /// instance shares both.
    /// </summary>
    public class FidoU2fService : IFidoU2fService
    {
        #region Private Members

        /// <summary>
        /// Tag passed with every error this class writes to the logger.
        /// </summary>
        private const string LogTag = "FidoService";

        /// <summary>
        /// Receives pipe exceptions, service error messages and auth code or empty-result failures;
        /// nothing is logged on success.
        /// </summary>
        private readonly ILoggerService _loggerService;

        /// <summary>
        /// Created lazily by GetPipeProxy and set back to null by any method whose pipe call
        /// throws, so the next GetPipeProxy builds a fresh channel factory and channel. A call that
        /// already holds the old proxy in its local variable keeps using it.
        /// </summary>
        private IDNAAuthServiceContract _pipeProxy;

        /// <summary>
        /// Set at the start of each method that takes a message callback and cleared in that
        /// method's finally block; service messages that arrive while it is null are dropped. There
        /// is only one slot, so a second call started before the first ends replaces the first
        /// call's callback.
        /// </summary>
        private Action<string> _messageCallback;

        #endregion Private Members

        #region Constructor

        /// <summary>
        /// Public constructor
        /// </summary>
        /// <param name="loggerService">Logger Service DI</param>
        public FidoU2fService(ILoggerService loggerService)
        {
            // No connection is made here; the pipe proxy is created on the first operation call.
            this._loggerService = loggerService;
        }

        #endregion Constructor

        #region Private Methods

        /// <summary>
        /// Asks the service to stop its pending device operation, using a freshly generated auth
        /// code. Any failure is ignored, because the caller gets the canceled result anyway.
        /// </summary>
        private static void CancelServiceOperation(IDNAAuthServiceContract pipe)
        {
            try
            {
                // When this runs from a token registration, it executes on the thread that calls
                // Cancel on the token source, not on the task running the pipe call.
                pipe.CancelOperation(AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue));
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Double-checked creation of the shared proxy: the unlocked read handles the common case,
        /// and the lock ensures that only one thread builds a factory while the field is null.
        /// </summary>
        private IDNAAuthServiceContract GetPipeProxy()
        {
            if (_pipeProxy != null)
            {
                return _pipeProxy;
            }

            // Threads that both saw null wait here, and only the first one to enter creates the
            // channel.
            lock (this)
            {
                // Checks again after taking the lock, because another thread may have created the
                // proxy while this one waited, and building a second proxy would replace it.
                if (_pipeProxy != null)
                {
                    return _pipeProxy;
                }
                // The InstanceContext wraps a DNAServiceDuplexCallback bound to
                // DisplayMessageReceived, so messages the service pushes back over this duplex
                // channel go to whichever _messageCallback is current. A new factory is built each
                // time the proxy has been reset.
                var factory = new DuplexChannelFactory<IDNAAuthServiceContract>(new InstanceContext(new DNAServiceDuplexCallback(DisplayMessageReceived)), new NetNamedPipeBinding(), new EndpointAddress("net.pipe://localhost/dnawcf/PipeReverse"));

                // The returned channel is cached and reused by all later calls until a pipe
                // exception resets the field.
                _pipeProxy = factory.CreateChannel();
                return _pipeProxy;
            }
        }

        /// <summary>
        /// Display Message
        /// </summary>
        /// <param name="message">Message</param>
        private void DisplayMessageReceived(string message)
        {
            // Reads the field once through the null-conditional operator, so a null slot drops the
            // message, and a callback cleared after the read still receives this one message.
            this._messageCallback?.Invoke(message);
        }

        #endregion Private Methods

        /// <summary>
        /// Sends a U2F registration request built from the challenge object text and the app ID,
        /// and returns the deserialized FidoDeviceResult or a failure with Status Fail. Unlike the
        /// FIDO2 methods, it registers a token callback so that a cancel during the blocking call
        /// is forwarded to the service, and it checks the token again after the call so that such a
        /// call is reported as canceled.
        /// </summary>
        public async Task<FidoDeviceResult> RegisterWithChallenge(
            string challengeObjectString, 
            string challenge,
            string appId,
            string username,
            Action<string> messageCallback,
            CancellationToken cancellationToken)
        {
            // The proxy is read before the callback is stored and before the try block, so this
            // call keeps the same proxy instance even if another call resets the field meanwhile.
            var pipe = GetPipeProxy();
            // From here on, service messages go to this caller until the finally block clears the
            // slot.
            _messageCallback = messageCallback;

            // Every failure path in this method shares this one object: each path sets its
            // ErrorMessage and returns it.
            var fidoFailedResult = new FidoDeviceResult
                                       {
                                           Status = FidoResultStatus.Fail
                                       };
            try
            {
                // A token that is already canceled stops here, before any request or cancel is
                // sent to the service, and ends in the canceled branch below.
                cancellationToken.ThrowIfCancellationRequested();

                // The blocking pipe call runs on a separate task so the awaiting caller is not
                // blocked. The token only stops a task that has not started yet. For a call already
                // in progress, the registration below tells the service to stop it.
                using (cancellationToken.Register(() => CancelServiceOperation(pipe)))
                return await Task.Factory.StartNew(
                               () =>
                                   {
                                       // Declared outside the try so that the checks below can use
                                       // the reply once the pipe call succeeds.
                                       ServiceResult res;
                                       try
                                       {
                                           // A new auth code is generated for each request; the
                                           // last argument is a fixed number rather than a value
                                           // from the caller.
                                           res = pipe.RegisterWithChallenge(
                                               AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue),
                                               challengeObjectString,
                                               appId,
                                               200);
                                       }
                                       catch (Exception ex)
                                       {
                                           // Drops the cached proxy so the next operation
                                           // reconnects; this call reports a connection failure
                                           // and skips the remaining checks.
                                           _pipeProxy = null;
                                           fidoFailedResult.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                                           _loggerService.Error(LogTag, ex);
                                           return fidoFailedResult;
                                       }

                                       // A call that ended because the caller canceled is
                                       // reported as canceled.
                                       cancellationToken.ThrowIfCancellationRequested();

                                       // The non-zero code is checked before the auth code, so the
                                       // service's own message goes only to the log and the caller
                                       // sees only the number; ErrorCode 5, for example, becomes
                                       // "Error from service: 5".
                                       if (res.ErrorCode != 0)
                                       {
                                           _loggerService.Error(LogTag, res.ErrorMessage);
                                           fidoFailedResult.ErrorMessage = $"Error from service: {res.ErrorCode}";
                                           return fidoFailedResult;
                                       }

                                       // The reply is accepted only if its auth code validates
                                       // against the device-decrypted value; an invalid code
                                       // discards the result even though the service reported
                                       // success.
                                       if (res.ErrorCode == 0
                                           && !AuthCodeHelper.ValidateAuthCode(
                                               MachineEncryptHelper.GetDeviceDecryptedValue,
                                               res.AuthCode))
                                       {
                                           _loggerService.Error(LogTag, "Service returned invalid auth code");
                                           fidoFailedResult.ErrorMessage = TextProvider.GetValue("invalid_authcode_for_service");
                                           return fidoFailedResult;
                                       }

                                       // Null and empty result text are both treated as a failure,
                                       // before any JSON parsing.
                                       if (string.IsNullOrEmpty(res.Result))
                                       {
                                           _loggerService.Error(LogTag, "Empty result");
                                           fidoFailedResult.ErrorMessage = "Empty result";
                                           return fidoFailedResult;
                                       }

                                       try
                                       {
                                           // The service's JSON is returned as it is, so its own
                                           // Status and fields decide success; the prepared
                                           // failure object is not used on this path.
                                           return JsonConvert.DeserializeObject<FidoDeviceResult>(res.Result);
                                       }
                                       catch (Exception)
                                       {
                                           // Text that is not valid JSON for this type becomes the
                                           // error message unchanged, so the caller sees whatever
                                           // the service wrote.
                                           fidoFailedResult.ErrorMessage = res.Result;
                                           return fidoFailedResult;
                                       }
                                   },
                               cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // A cancel after the request went out has already been passed to the service by
                // the registration above; one before it sent nothing to stop.
                // Fixed text rather than a localized string.
                fidoFailedResult.ErrorMessage = "Canceled by user";
                // Returned without logging, unlike the general failure below.
                return fidoFailedResult;
            }
            catch (Exception error)
            {
                // Any other exception, including one thrown while awaiting the task, is logged and
                // shown as a connection failure using the localized text.
                _loggerService.Error(LogTag, error);
                fidoFailedResult.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                return fidoFailedResult;
            }
            finally
            {
                // Runs on every exit path, including success, so messages that arrive after the
                // call ends reach no one.
                _messageCallback = null;
            }
        }

        /// <summary>
        /// Serializes the list of authentication requests to JSON and sends it with the caller's
        /// timeout as one pipe call, returning the deserialized FidoDeviceResult or a failure with
        /// Status Fail. Cancellation is handled as in RegisterWithChallenge: a token registration
        /// forwards a cancel to the service, and a token found canceled after the reply turns the
        /// result into a canceled failure.
        /// </summary>
        public async Task<FidoDeviceResult> AuthenticateListWithChallenge(
            IList<AuthenticateRequest> requests,
            int timeOut,
            Action<string> messageCallback,
            CancellationToken cancellationToken)
        {
            // Assigned before the task starts and captured by the lambda, so the JSON is produced
            // on the calling thread.
            string fidoStr;

            var pipe = GetPipeProxy();
            _messageCallback = messageCallback;

            var fidoFailedResult = new FidoDeviceResult
                                       {
                                           Status = FidoResultStatus.Fail
                                       };
            try
            {
                // Serialization runs before the cancellation check; if it throws, the general
                // catch reports a connection failure.
                fidoStr = JsonConvert.SerializeObject(requests);
                cancellationToken.ThrowIfCancellationRequested();

                // The registration is disposed when the awaited task finishes, so a cancel after
                // the reply has arrived sends nothing to the service. If the token is canceled
                // between the check above and this call, Register runs the callback at once.
                using (cancellationToken.Register(() => CancelServiceOperation(pipe)))
                return await Task.Factory.StartNew(
                               () =>
                                   {
                                       ServiceResult res;
                                       try
                                       {
                                           // The timeout given by the caller is passed through
                                           // unchanged, after the serialized request list.
                                           res = pipe.AuthenticateListWithChallenge(
                                               AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue),
                                               fidoStr,
                                               timeOut);
                                       }
                                       catch (Exception ex)
                                       {
                                           // As in RegisterWithChallenge, clearing the field makes
                                           // the next operation create a new proxy.
                                           _pipeProxy = null;
                                           fidoFailedResult.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                                           _loggerService.Error(LogTag, ex);
                                           return fidoFailedResult;
                                       }

                                       // The lambda throws with the same token that was passed to
                                       // StartNew, so the task ends canceled and the await
                                       // rethrows for the canceled branch, even though the service
                                       // has already replied.
                                       cancellationToken.ThrowIfCancellationRequested();

                                       if (res.ErrorCode != 0)
                                       {
                                           // The service's ErrorMessage is logged only; the
                                           // caller's message carries just the code.
                                           _loggerService.Error(LogTag, res.ErrorMessage);
                                           fidoFailedResult.ErrorMessage = $"Error from service: {res.ErrorCode}";
                                           return fidoFailedResult;
                                       }

                                       // Validation uses GetDeviceDecryptedValue, while outgoing
                                       // codes are built with GetDeviceEncryptedValue.
                                       if (res.ErrorCode == 0
                                           && !AuthCodeHelper.ValidateAuthCode(
                                               MachineEncryptHelper.GetDeviceDecryptedValue,
                                               res.AuthCode))
                                       {
                                           _loggerService.Error(LogTag, "Service returned invalid auth code");
                                           fidoFailedResult.ErrorMessage = TextProvider.GetValue("invalid_authcode_for_service");
                                           return fidoFailedResult;
                                       }

                                       // An empty reply is refused here even though its error code
                                       // and auth code passed.
                                       if (string.IsNullOrEmpty(res.Result))
                                       {
                                           _loggerService.Error(LogTag, "Empty result");
                                           fidoFailedResult.ErrorMessage = "Empty result";
                                           return fidoFailedResult;
                                       }

                                       try
                                       {
                                           // A successful reply yields the service's object rather
                                           // than the prepared failure.
                                           return JsonConvert.DeserializeObject<FidoDeviceResult>(res.Result);
                                       }
                                       catch (Exception)
                                       {
                                           // The raw service text becomes the caller-visible
                                           // error.
                                           fidoFailedResult.ErrorMessage = res.Result;
                                           return fidoFailedResult;
                                       }
                                   },
                               cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // A cancel after the request went out has already been passed to the service by
                // the registration above; one before it sent nothing to stop.
                fidoFailedResult.ErrorMessage = "Canceled by user";
                return fidoFailedResult;
            }
            catch (Exception error)
            {
                // Also receives exceptions from serializing the requests, not only those from the
                // task.
                _loggerService.Error(LogTag, error);
                fidoFailedResult.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                return fidoFailedResult;
            }
            finally
            {
                // Cleared on every exit, as in RegisterWithChallenge.
                _messageCallback = null;
            }
        }

        /// <summary>
        /// Sends a FIDO2 registration with the registration data, PIN, device path and timeout, and
        /// returns a DeviceRegisterServiceResult. It registers no cancellation callback and does
        /// not check the token again after the reply, so once the pipe call is running, canceling
        /// the token does not interrupt it and a completed reply is returned normally.
        /// </summary>
        public async Task<DeviceRegisterServiceResult> Fido2Register(
            RegistrationData regData,
            string pin,
            string selectedPath,
            int timeOut,
            Action<string> messageCallback,
            CancellationToken cancellationToken)
        {
            var pipe = GetPipeProxy();
            _messageCallback = messageCallback;

            // ErrorCode -1 marks the failure object returned on every error path; a deserialized
            // reply carries whatever code the service put in its JSON.
            var fidoFailedResult = new DeviceRegisterServiceResult
                                       {
                                           ErrorCode = -1
                                       };
            try
            {
                // This method has no token registration, so this check and the token given to
                // StartNew are the only cancellation points before the request is sent.
                cancellationToken.ThrowIfCancellationRequested();

                // The token given to StartNew cancels only a task that has not begun; in that case
                // the await throws TaskCanceledException, which the handler below catches.
                return await Task.Factory.StartNew(
                               () =>
                                   {
                                       ServiceResult res;
                                       try
                                       {
                                           // The contract takes the path before the PIN, the
                                           // reverse of this method's parameter order.
                                           res = pipe.Fido2Register(
                                               AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue),
                                               regData,
                                               selectedPath,
                                               pin,
                                               timeOut);
                                       }
                                       catch (Exception ex)
                                       {
                                           // Resets the shared proxy; the request is not retried.
                                           _pipeProxy = null;
                                           fidoFailedResult.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                                           _loggerService.Error(LogTag, ex);
                                           return fidoFailedResult;
                                       }

                                       // Unlike the U2F methods, no cancellation check comes
                                       // before the error checks here.
                                       if (res.ErrorCode != 0)
                                       {
                                           _loggerService.Error(LogTag, res.ErrorMessage);
                                           fidoFailedResult.ErrorMessage = $"Error from service: {res.ErrorCode}";
                                           return fidoFailedResult;
                                       }

                                       // A failed auth code check rejects even a reply with a zero
                                       // error code.
                                       if (res.ErrorCode == 0
                                           && !AuthCodeHelper.ValidateAuthCode(
                                               MachineEncryptHelper.GetDeviceDecryptedValue,
                                               res.AuthCode))
                                       {
                                           _loggerService.Error(LogTag, "Service returned invalid auth code");
                                           fidoFailedResult.ErrorMessage = TextProvider.GetValue("invalid_authcode_for_service");
                                           return fidoFailedResult;
                                       }

                                       if (string.IsNullOrEmpty(res.Result))
                                       {
                                           _loggerService.Error(LogTag, "Empty result");
                                           fidoFailedResult.ErrorMessage = "Empty result";
                                           return fidoFailedResult;
                                       }

                                       try
                                       {
                                           // The service's JSON decides the ErrorCode of the
                                           // returned object.
                                           return JsonConvert.DeserializeObject<DeviceRegisterServiceResult>(res.Result);
                                       }
                                       catch (Exception)
                                       {
                                           fidoFailedResult.ErrorMessage = res.Result;
                                           return fidoFailedResult;
                                       }
                                   },
                               cancellationToken);
            }
            catch (TaskCanceledException)
            {
                // Asks the service to stop its pending operation before returning the canceled
                // result; any failure of that request is swallowed inside CancelServiceOperation.
                CancelServiceOperation(pipe);

                // Fixed text, the same as in the U2F methods.
                fidoFailedResult.ErrorMessage = "Canceled by user";
                return fidoFailedResult;
            }
            catch (Exception error)
            {
                // Other failures are logged and reported with the localized connection-failure
                // text.
                _loggerService.Error(LogTag, error);
                fidoFailedResult.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                return fidoFailedResult;
            }
            finally
            {
                // Cleared even on success, so late service messages are dropped.
                _messageCallback = null;
            }
        }

        /// <summary>
        /// Sends a FIDO2 authentication with the assertion data, PIN, timeout and noUv flag, and
        /// returns a DeviceAssertionServiceResult or a failure with ErrorCode -1. Cancellation
        /// works as in Fido2Register: only a task that has not yet started is canceled, and the
        /// service is then asked to stop.
        /// </summary>
        public async Task<DeviceAssertionServiceResult> Fido2Authenticate(
            AuthenticationData authData,
            string pin,
            int timeOut,
            bool noUv,
            Action<string> messageCallback,
            CancellationToken cancellationToken)
        {
            var pipe = GetPipeProxy();
            _messageCallback = messageCallback;

            var fidoFailedResult = new DeviceAssertionServiceResult
                                       {
                                           ErrorCode = -1
                                       };
            try
            {
                // An already-canceled token throws here, before the task is queued.
                cancellationToken.ThrowIfCancellationRequested();

                return await Task.Factory.StartNew(
                               () =>
                                   {
                                       ServiceResult res;
                                       try
                                       {
                                           // noUv is passed through unchanged after the timeout;
                                           // the contract order is data, PIN, timeout, flag.
                                           res = pipe.Fido2Authenticate(
                                               AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue),
                                               authData,
                                               pin,
                                               timeOut,
                                               noUv);
                                       }
                                       catch (Exception ex)
                                       {
                                           // Resets the cached proxy so that the next operation
                                           // creates a new one.
                                           _pipeProxy = null;
                                           fidoFailedResult.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                                           _loggerService.Error(LogTag, ex);
                                           return fidoFailedResult;
                                       }

                                       if (res.ErrorCode != 0)
                                       {
                                           // Only the numeric code reaches the caller; the service
                                           // text goes to the log.
                                           _loggerService.Error(LogTag, res.ErrorMessage);
                                           fidoFailedResult.ErrorMessage = $"Error from service: {res.ErrorCode}";
                                           return fidoFailedResult;
                                       }

                                       if (res.ErrorCode == 0
                                           && !AuthCodeHelper.ValidateAuthCode(
                                               MachineEncryptHelper.GetDeviceDecryptedValue,
                                               res.AuthCode))
                                       {
                                           // The auth code check runs only after the error code
                                           // was zero.
                                           _loggerService.Error(LogTag, "Service returned invalid auth code");
                                           fidoFailedResult.ErrorMessage = TextProvider.GetValue("invalid_authcode_for_service");
                                           return fidoFailedResult;
                                       }

                                       // A reply with no result text is a failure even when the
                                       // earlier checks passed.
                                       if (string.IsNullOrEmpty(res.Result))
                                       {
                                           _loggerService.Error(LogTag, "Empty result");
                                           fidoFailedResult.ErrorMessage = "Empty result";
                                           return fidoFailedResult;
                                       }

                                       try
                                       {
                                           // The assertion data comes from the service's JSON as
                                           // it is.
                                           return JsonConvert.DeserializeObject<DeviceAssertionServiceResult>(res.Result);
                                       }
                                       catch (Exception)
                                       {
                                           // Unparseable text is shown to the caller unchanged.
                                           fidoFailedResult.ErrorMessage = res.Result;
                                           return fidoFailedResult;
                                       }
                                   },
                               cancellationToken);
            }
            catch (TaskCanceledException)
            {
                // As in Fido2Register, the cancel request is sent from the handler rather than
                // from a token registration.
                CancelServiceOperation(pipe);

                fidoFailedResult.ErrorMessage = "Canceled by user";
                return fidoFailedResult;
            }
            catch (Exception error)
            {
                _loggerService.Error(LogTag, error);
                fidoFailedResult.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                return fidoFailedResult;
            }
            finally
            {
                _messageCallback = null;
            }
        }

        /// <summary>
        /// Asks the service to reset the FIDO2 device at the selected path, sending the path and
        /// PIN, and returns a SetPinServiceResult or a failure with ErrorCode -1. Its checks and
        /// cancellation handling match Fido2Register.
        /// </summary>
        public async Task<SetPinServiceResult> Fido2ResetDevice(
            string pin,
            string selectedPath,
            int timeOut,
            Action<string> messageCallback,
            CancellationToken cancellationToken)
        {
            var pipe = GetPipeProxy();
            _messageCallback = messageCallback;

            var fidoFailedResult = new SetPinServiceResult
                                       {
                                           ErrorCode = -1
                                       };
            try
            {
                // Stops before queuing the task if the token is already canceled.
                cancellationToken.ThrowIfCancellationRequested();

                return await Task.Factory.StartNew(
                               () =>
                                   {
                                       ServiceResult res;
                                       try
                                       {
                                           // Only the auth code, path and PIN go to the service.
                                           res = pipe.Fido2ResetDevice(
                                               AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue),
                                               selectedPath,
                                               pin);
                                       }
                                       catch (Exception ex)
                                       {
                                           _pipeProxy = null;
                                           fidoFailedResult.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                                           _loggerService.Error(LogTag, ex);
                                           return fidoFailedResult;
                                       }

                                       // A non-zero service code ends the reset with only the code
                                       // in the message.
                                       if (res.ErrorCode != 0)
                                       {
                                           _loggerService.Error(LogTag, res.ErrorMessage);
                                           fidoFailedResult.ErrorMessage = $"Error from service: {res.ErrorCode}";
                                           return fidoFailedResult;
                                       }

                                       if (res.ErrorCode == 0
                                           && !AuthCodeHelper.ValidateAuthCode(
                                               MachineEncryptHelper.GetDeviceDecryptedValue,
                                               res.AuthCode))
                                       {
                                           _loggerService.Error(LogTag, "Service returned invalid auth code");
                                           fidoFailedResult.ErrorMessage = TextProvider.GetValue("invalid_authcode_for_service");
                                           return fidoFailedResult;
                                       }

                                       // Missing result text is reported as "Empty result".
                                       if (string.IsNullOrEmpty(res.Result))
                                       {
                                           _loggerService.Error(LogTag, "Empty result");
                                           fidoFailedResult.ErrorMessage = "Empty result";
                                           return fidoFailedResult;
                                       }

                                       try
                                       {
                                           // The reset reply is read into the same
                                           // SetPinServiceResult type that Fido2SetPIN uses.
                                           return JsonConvert.DeserializeObject<SetPinServiceResult>(res.Result);
                                       }
                                       catch (Exception)
                                       {
                                           // The raw reply becomes the error message when it
                                           // cannot be parsed.
                                           fidoFailedResult.ErrorMessage = res.Result;
                                           return fidoFailedResult;
                                       }
                                   },
                               cancellationToken);
            }
            catch (TaskCanceledException)
            {
                // Sends the cancel request to the service before returning the canceled result.
                CancelServiceOperation(pipe);

                fidoFailedResult.ErrorMessage = "Canceled by user";
                return fidoFailedResult;
            }
            catch (Exception error)
            {
                _loggerService.Error(LogTag, error);
                fidoFailedResult.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                return fidoFailedResult;
            }
            finally
            {
                _messageCallback = null;
            }
        }

        /// <summary>
        /// Sets a PIN on the FIDO2 device at the selected path and returns a SetPinServiceResult or
        /// a failure with ErrorCode -1, with the same checks and cancellation handling as
        /// Fido2ResetDevice.
        /// </summary>
        public async Task<SetPinServiceResult> Fido2SetPIN(
            string pin,
            string selectedPath,
            int timeOut,
            Action<string> messageCallback,
            CancellationToken cancellationToken)
        {
            var pipe = GetPipeProxy();
            _messageCallback = messageCallback;

            var fidoFailedResult = new SetPinServiceResult
                                       {
                                           ErrorCode = -1
                                       };
            try
            {
                // An already-canceled token ends the call here, before the pipe is used.
                cancellationToken.ThrowIfCancellationRequested();

                return await Task.Factory.StartNew(
                               () =>
                                   {
                                       ServiceResult res;
                                       try
                                       {
                                           // Same contract argument order as the reset call: auth
                                           // code, path, PIN.
                                           res = pipe.Fido2SetPIN(
                                               AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue),
                                               selectedPath,
                                               pin);
                                       }
                                       catch (Exception ex)
                                       {
                                           _pipeProxy = null;
                                           fidoFailedResult.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                                           _loggerService.Error(LogTag, ex);
                                           return fidoFailedResult;
                                       }

                                       // Service error codes are reported by number only.
                                       if (res.ErrorCode != 0)
                                       {
                                           _loggerService.Error(LogTag, res.ErrorMessage);
                                           fidoFailedResult.ErrorMessage = $"Error from service: {res.ErrorCode}";
                                           return fidoFailedResult;
                                       }

                                       if (res.ErrorCode == 0
                                           && !AuthCodeHelper.ValidateAuthCode(
                                               MachineEncryptHelper.GetDeviceDecryptedValue,
                                               res.AuthCode))
                                       {
                                           _loggerService.Error(LogTag, "Service returned invalid auth code");
                                           fidoFailedResult.ErrorMessage = TextProvider.GetValue("invalid_authcode_for_service");
                                           return fidoFailedResult;
                                       }

                                       // An empty result fails even after a valid auth code.
                                       if (string.IsNullOrEmpty(res.Result))
                                       {
                                           _loggerService.Error(LogTag, "Empty result");
                                           fidoFailedResult.ErrorMessage = "Empty result";
                                           return fidoFailedResult;
                                       }

                                       try
                                       {
                                           return JsonConvert.DeserializeObject<SetPinServiceResult>(res.Result);
                                       }
                                       catch (Exception)
                                       {
                                           // Unparseable reply text becomes the error message as
                                           // it stands.
                                           fidoFailedResult.ErrorMessage = res.Result;
                                           return fidoFailedResult;
                                       }
                                   },
                               cancellationToken);
            }
            catch (TaskCanceledException)
            {
                // The cancel request is sent only from this handler, after a task that never
                // started.
                CancelServiceOperation(pipe);

                fidoFailedResult.ErrorMessage = "Canceled by user";
                return fidoFailedResult;
            }
            catch (Exception error)
            {
                _loggerService.Error(LogTag, error);
                fidoFailedResult.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                return fidoFailedResult;
            }
            finally
            {
                _messageCallback = null;
            }
        }

        /// <summary>
        /// Requests the list of FIDO2 devices from the service and returns a
        /// DeviceListServiceResult or a failure with ErrorCode -1. It takes no message callback, so
        /// service messages that arrive during this call go to whatever callback another call has
        /// stored, or nowhere.
        /// </summary>
        public async Task<DeviceListServiceResult> Fido2GetDeviceList(CancellationToken cancellationToken)
        {
            var pipe = GetPipeProxy();

            var fidoFailedResult = new DeviceListServiceResult
                                       {
                                           ErrorCode = -1
                                       };
            try
            {
                // Stops before the request if the token is already canceled.
                cancellationToken.ThrowIfCancellationRequested();

                return await Task.Factory.StartNew(
                               () =>
                                   {
                                       ServiceResult res;
                                       try
                                       {
                                           // The auth code is the only argument.
                                           res = pipe.Fido2GetDeviceList(
                                               AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue));
                                       }
                                       catch (Exception ex)
                                       {
                                           _pipeProxy = null;
                                           fidoFailedResult.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                                           _loggerService.Error(LogTag, ex);
                                           return fidoFailedResult;
                                       }

                                       // Only the numeric code reaches the caller.
                                       if (res.ErrorCode != 0)
                                       {
                                           _loggerService.Error(LogTag, res.ErrorMessage);
                                           fidoFailedResult.ErrorMessage = $"Error from service: {res.ErrorCode}";
                                           return fidoFailedResult;
                                       }

                                       if (res.ErrorCode == 0
                                           && !AuthCodeHelper.ValidateAuthCode(
                                               MachineEncryptHelper.GetDeviceDecryptedValue,
                                               res.AuthCode))
                                       {
                                           _loggerService.Error(LogTag, "Service returned invalid auth code");
                                           fidoFailedResult.ErrorMessage = TextProvider.GetValue("invalid_authcode_for_service");
                                           return fidoFailedResult;
                                       }

                                       // An empty list reply text is treated as a failure, not as
                                       // an empty device list.
                                       if (string.IsNullOrEmpty(res.Result))
                                       {
                                           _loggerService.Error(LogTag, "Empty result");
                                           fidoFailedResult.ErrorMessage = "Empty result";
                                           return fidoFailedResult;
                                       }

                                       try
                                       {
                                           // The device list is whatever the service's JSON
                                           // contains.
                                           return JsonConvert.DeserializeObject<DeviceListServiceResult>(res.Result);
                                       }
                                       catch (Exception)
                                       {
                                           // Unparseable reply text is passed back as the error
                                           // message.
                                           fidoFailedResult.ErrorMessage = res.Result;
                                           return fidoFailedResult;
                                       }
                                   },
                               cancellationToken);
            }
            catch (TaskCanceledException)
            {
                // Sends the cancel request before returning the canceled result, as in the other
                // FIDO2 methods.
                CancelServiceOperation(pipe);

                fidoFailedResult.ErrorMessage = "Canceled by user";
                return fidoFailedResult;
            }
            catch (Exception error)
            {
                // Logs and reports other failures with the localized connection-failure text.
                _loggerService.Error(LogTag, error);
                fidoFailedResult.ErrorMessage = TextProvider.GetValue("dna_service_connection_failed");
                return fidoFailedResult;
            }
            finally
            {
                _messageCallback = null;
            }
        }
    }
}
