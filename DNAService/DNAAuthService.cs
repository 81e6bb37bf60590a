/*
 * Exposes authentication operations over WCF, and every call follows one pattern: the incoming
 * authCode is checked with AuthCodeHelper, a rejected code returns ErrorCode 401, and otherwise a
 * fresh AuthCode is attached and the work goes to a device helper (native device id, U2F, FIDO2 or
 * the fingerprint scanner). Results travel as strings in ServiceResult, mostly JSON or short
 * marker words, and most operations turn exceptions into ErrorCode 500. The U2F calls run on a
 * worker task that the calling thread waits for, and they relay progress text to the session's
 * callback channel. The fingerprint calls share one static scanner, which ScanFingerprint polls
 * and CancelScanFingerprint cleans up.
 */
using DNA.WPF.Common;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Fido2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace DNAService
{
    /// <summary>
    /// PerSession gives each client channel its own instance, so callback belongs to that one
    /// session. The fingerprint scanner is shared, so a cancel sent on a new channel reaches the
    /// running scan.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class DNAAuthService : IDNAAuthServiceContract
    {
        /// <summary>
        /// Captured once per session in the constructor; the U2F progress lambdas call
        /// DisplayMessage on it from a pool thread while the operation is still running, so
        /// messages reach only this session's client.
        /// </summary>
        private IDNAServiceDuplexCallback callback = null;
        /// <summary>
        /// Static and never set back to null here, so after the first creation every session reuses
        /// the same scanner together with its Scanned, ScannedBitmap and ScannedMessage state.
        /// </summary>
        private static FingerprintService _fingerprintService = null;
        /// <summary>
        /// Created per instance in the constructor; only the fingerprint scan writes to it.
        /// </summary>
        private Ralmefen.DNA.Common.Interfaces.ILoggerService _loggerService = null;

        private string GetAppVersion()
        {
            try
            {
                var version = Assembly.GetExecutingAssembly().GetName().Version;
                return string.Format($"{version.Major}.{version.Minor}.{version.Build}.{version.MinorRevision}");
            }
            catch (Exception)
            {
            }
            return "0.1";
        }

        /// <summary>
        /// OperationContext.Current is read here, so the instance has to be built inside a WCF
        /// call; under PerSession that happens on the session's first call, and the captured
        /// channel serves every later call of that session.
        /// </summary>
        public DNAAuthService()
        {
            callback = OperationContext.Current.GetCallbackChannel<IDNAServiceDuplexCallback>();
            _loggerService = new BackgroundLoggerService();
        }

        /// <summary>
        /// Has no try/catch and sets no ServiceVersion; a null value throws NullReferenceException
        /// out of the operation instead of producing a 500 result.
        /// </summary>
        public ServiceResult ReverseString(string authCode, string value)
        {
            var result = new ServiceResult();

            // A rejected code yields only ErrorCode 401, with no new AuthCode and no Result; every
            // operation below follows the same rule.
            if (!AuthCodeHelper.ValidateAuthCode(MachineEncryptHelper.GetDeviceDecryptedValue, authCode))
            {
                result.ErrorCode = 401;
                return result;
            }

            char[] charArray = value.ToCharArray();
            int j = 0;
            // Reverses UTF-16 code units in place: for "abc", i runs 2, 1, 0 while j fills 0, 1,
            // 2, giving "cba"; an empty string skips the loop and returns empty.
            for (int i = value.Length - 1; i >= 0; i--)
            {
                charArray[j++] = value[i];
            }

            result.Result = new string(charArray);
            // Replies carry a newly generated code built with GetDeviceEncryptedValue, while
            // incoming codes are checked with GetDeviceDecryptedValue.
            result.AuthCode = AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue);

            return result;
        }

        /// <summary>
        /// Passes its four arguments unchanged to DevicePassFactory; the hostname, session and mode
        /// values are not checked here.
        /// </summary>
        public ServiceResult GetDevicePrint(
            string authCode,
            string hostname,
            string sessionId,
            int mode,
            int inclueDeviceInfo)
        {
            var result = new ServiceResult
            {
                ServiceVersion = GetAppVersion()
            };

            try
            {
                if (!AuthCodeHelper.ValidateAuthCode(MachineEncryptHelper.GetDeviceDecryptedValue, authCode))
                {
                    result.ErrorCode = 401;
                    return result;
                }

                // The new AuthCode is set before the device call, so a later 500 reply still
                // carries it.
                result.AuthCode = AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue);
                result.Result = DevicePassFactory.GetDevicePass().GetDeviceId(hostname, sessionId, mode, inclueDeviceInfo);
                // GetDeviceId returns null both when the native call fails twice and when it
                // throws, so either case ends as this 500.
                if (result.Result == null)
                {
                    result.ErrorCode = 500;
                    result.ErrorMessage = "Internal Service Error";
                    return result;
                }

                return result;
            }
            catch (Exception)
            {
                // Keep exception data inside service
                result.ErrorCode = 500;
                result.ErrorMessage = "Internal Service Error";
                return result;
            }
        }

        public ServiceResult AuthenticateListWithChallenge(string authCode, string requests, int timeOut)
        {
            var result = new ServiceResult
            {
                ServiceVersion = GetAppVersion()
            };

            try
            {
                if (!AuthCodeHelper.ValidateAuthCode(MachineEncryptHelper.GetDeviceDecryptedValue, authCode))
                {
                    result.ErrorCode = 401;
                    return result;
                }

                result.AuthCode = AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue);

                // Bad input is reported as a marker word in Result with no ErrorCode, and the
                // reply still carries the new AuthCode.
                if (string.IsNullOrEmpty(requests))
                {
                    result.Result = "invalid_request";
                    return result;
                }

                // Malformed JSON throws here and ends in the catch as 500; the JSON literal null
                // deserializes to null and, like an empty array, gives "requests_empty".
                IList<AuthenticateRequest> fidoRequests = JsonConvert.DeserializeObject<IList<AuthenticateRequest>>(requests);

                if (fidoRequests == null || fidoRequests.Count == 0)
                {
                    result.Result = "requests_empty";
                    return result;
                }

                var fidoService = FidoU2fService.GetService();

                // The device call runs on a pool task that blocks on the inner task's Result,
                // while this thread blocks on waitForTask.Result, so the reply is sent only after
                // the U2F operation returns.
                var waitForTask = Task.Factory
                    .StartNew(() =>
                    {
                        FidoDeviceResult resultingDevice = fidoService.AuthenticateListWithChallenge(fidoRequests, timeOut, message =>
                        {
                            callback.DisplayMessage(message);
                        }).Result;

                        if (resultingDevice == null)
                        {
                            return "result_null";
                        }

                        return JsonConvert.SerializeObject(resultingDevice);
                    });

                // A failure inside the task surfaces here wrapped in AggregateException and is
                // formatted by the catch below.
                result.Result = waitForTask.Result;

                return result;
            }
            catch (Exception ex)
            {
                result.ErrorCode = 500;
                // ex is formatted with ToString, so ErrorMessage carries the exception type,
                // message and stack trace, including any inner exceptions.
                result.ErrorMessage = string.Format("Internal Service Error {0}", ex);
                return result;
            }
        }

        /// <summary>
        /// Same blocking flow as AuthenticateListWithChallenge, but challengeObjectString is passed
        /// on as raw text together with appId and timeOut; only an empty challenge is rejected
        /// here.
        /// </summary>
        public ServiceResult RegisterWithChallenge(string authCode, string challengeObjectString, string appId, int timeOut)
        {
            var result = new ServiceResult
            {
                ServiceVersion = GetAppVersion()
            };

            try
            {
                if (!AuthCodeHelper.ValidateAuthCode(MachineEncryptHelper.GetDeviceDecryptedValue, authCode))
                {
                    result.ErrorCode = 401;
                    return result;
                }

                result.AuthCode = AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue);

                if (string.IsNullOrEmpty(challengeObjectString))
                {
                    result.Result = "invalid_request";
                    return result;
                }

                var fidoService = FidoU2fService.GetService();

                var waitForTask = Task.Factory
                    .StartNew(() =>
                    {
                        FidoDeviceResult resultingDevice = fidoService.RegisterWithChallenge(challengeObjectString, appId, timeOut, message =>
                        {
                            callback.DisplayMessage(message);
                        }).Result;

                        if (resultingDevice == null)
                        {
                            return "result_null";
                        }

                        return JsonConvert.SerializeObject(resultingDevice);
                    });

                result.Result = waitForTask.Result;

                return result;
            }
            catch (Exception ex)
            {
                result.ErrorCode = 500;
                result.ErrorMessage = string.Format("Internal Service Error {0}", ex);
                return result;
            }
        }

        /// <summary>
        /// Reports "Canceled" whenever CancelOperation returns, whether or not a U2F operation was
        /// running; by default calls in one session are handled one at a time, so the cancel has to
        /// come from another session to reach a blocked register or authenticate call.
        /// </summary>
        public ServiceResult CancelOperation(string authCode)
        {
            var result = new ServiceResult
            {
                ServiceVersion = GetAppVersion()
            };

            try
            {
                if (!AuthCodeHelper.ValidateAuthCode(MachineEncryptHelper.GetDeviceDecryptedValue, authCode))
                {
                    result.ErrorCode = 401;
                    return result;
                }

                result.AuthCode = AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue);

                var fidoService = FidoU2fService.GetService();
                fidoService.CancelOperation();

                // Spelled "Canceled"; CancelScanFingerprint answers "Cancelled", so clients
                // matching the text must tell them apart.
                result.Result = "Canceled";

                return result;
            }
            catch (Exception ex)
            {
                result.ErrorCode = 500;
                result.ErrorMessage = string.Format("Internal Service Error {0}", ex);
                return result;
            }
        }

        /// <summary>
        /// Blocks the call until the shared scanner reports Scanned or 50 seconds pass, then runs
        /// Cleanup and returns any captured image as Base64 BMP in Result. ErrorMessage is filled
        /// in both cases: "res_fingerprint_timeout" on timeout, otherwise the scanner's
        /// ScannedMessage.
        /// </summary>
        public ServiceResult ScanFingerprint(string authCode)
        {
            var result = new ServiceResult();

            if (!AuthCodeHelper.ValidateAuthCode(MachineEncryptHelper.GetDeviceDecryptedValue, authCode))
            {
                result.ErrorCode = 401;
                result.ErrorMessage = "Connection with service is not valid";
                return result;
            }

            // The scanner is created lazily, once per process. The second check under the lock
            // keeps two overlapping calls from each building one.
            if (_fingerprintService == null)
            {
                lock (this)
                {
                    if (_fingerprintService == null)
                    {
                        _fingerprintService = new FingerprintService();
                    }
                }
            }

            _loggerService.Debug("ScanFingerprint", "ScanFingerprint called");
            result.AuthCode = AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue);

            // Completion is detected only by polling Scanned every 200 ms, so about 250 checks fit
            // in the 50-second window, and the reply can lag the scan by up to one delay.
            _fingerprintService.ScanPrint();
            var untilTime = DateTime.Now.AddSeconds(50);
            var isTimeout = false;

            while (untilTime > DateTime.Now && !_fingerprintService.Scanned)
            {
                Task.Delay(200).Wait();
            }

            // Timeout is decided from Scanned after the loop, so a scan that finishes between the
            // last check and this read still counts as success.
            isTimeout = !_fingerprintService.Scanned;
            // Cleanup runs on success and on timeout alike, and ScannedBitmap is read after it, so
            // the image returned is whatever Cleanup leaves in that property.
            _fingerprintService.Cleanup();

            _loggerService.Debug("ScanFingerprint", "Scan completed");
            string imageString = null;

            try
            {
                // With no bitmap, Result stays null; the timeout flag does not gate this step, so
                // any bitmap present is encoded either way.
                if (_fingerprintService.ScannedBitmap != null)
                {
                    using (var stream = new MemoryStream())
                    {
                        _fingerprintService.ScannedBitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                        imageString = Base64Utils.ByteArrayToBase64String(stream.ToArray());
                    }
                }
            }
            catch (Exception iex)
            {
                _loggerService.Error("ScanFingerprint", iex);
                // After an encoding error the bitmap is dropped from the shared scanner and Result
                // stays null, while ErrorMessage still comes from the timeout flag or
                // ScannedMessage.
                _fingerprintService.ScannedBitmap = null;
            }

            result.Result = imageString;
            result.ErrorMessage = isTimeout ? "res_fingerprint_timeout" : _fingerprintService.ScannedMessage;

            return result;
        }

        /// <summary>
        /// Creates the scanner if needed so Cleanup always has a target. Cleanup errors are
        /// ignored, so a call with a valid code always reports "Cancelled".
        /// </summary>
        public ServiceResult CancelScanFingerprint(string authCode)
        {
            var result = new ServiceResult();

            if (!AuthCodeHelper.ValidateAuthCode(MachineEncryptHelper.GetDeviceDecryptedValue, authCode))
            {
                result.ErrorCode = 401;
                result.ErrorMessage = "Connection with service is not valid";
                return result;
            }

            result.AuthCode = AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue);

            if (_fingerprintService == null)
            {
                lock (this)
                {
                    if (_fingerprintService == null)
                    {
                        _fingerprintService = new FingerprintService();
                    }
                }
            }

            try
            {
                // Cleanup is the only stop signal sent; a ScanFingerprint blocked in its loop on
                // another session keeps polling until Scanned is set or its 50 seconds run out.
                _fingerprintService.Cleanup();
            }
            catch (Exception)
            {
            }

            result.Result = "Cancelled";

            return result;
        }

        /// <summary>
        /// A null regData also lands on "invalid_request" through the null-conditional; every other
        /// field, as well as the path and the pin, goes to RegisterDevice unchecked.
        /// </summary>
        public ServiceResult Fido2Register(
            string authCode,
            RegistrationData regData,
            string selectedPath,
            string pin,
            int timeOut)
        {
            var result = new ServiceResult
            {
                ServiceVersion = GetAppVersion()
            };

            try
            {
                if (!AuthCodeHelper.ValidateAuthCode(MachineEncryptHelper.GetDeviceDecryptedValue, authCode))
                {
                    result.ErrorCode = 401;
                    return result;
                }

                result.AuthCode = AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue);

                if (string.IsNullOrEmpty(regData?.Origin))
                {
                    result.Result = "invalid_request";
                    return result;
                }

                var fido2Service = Fido2Service.GetService();

                // Whatever RegisterDevice reports, success or not, travels inside this JSON;
                // ErrorCode is set only by the auth check or an exception.
                DeviceRegisterServiceResult registerResult = fido2Service.RegisterDevice(regData, selectedPath, pin, timeOut);
                result.Result = JsonConvert.SerializeObject(registerResult);

                return result;
            }
            catch (Exception ex)
            {
                result.ErrorCode = 500;
                result.ErrorMessage = string.Format("Internal Service Error {0}", ex);
                return result;
            }
        }

        /// <summary>
        /// Unlike Fido2Register, authData is not checked at all; it runs on the calling thread with
        /// no progress callback, and noUv goes straight to AssertDevice.
        /// </summary>
        public ServiceResult Fido2Authenticate(
            string authCode,
            AuthenticationData authData,
            string pin,
            int timeOut,
            bool noUv)
        {
            var result = new ServiceResult
            {
                ServiceVersion = GetAppVersion()
            };

            try
            {
                if (!AuthCodeHelper.ValidateAuthCode(MachineEncryptHelper.GetDeviceDecryptedValue, authCode))
                {
                    result.ErrorCode = 401;
                    return result;
                }

                result.AuthCode = AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue);

                var fido2Service = Fido2Service.GetService();

                DeviceAssertionServiceResult assertResult = fido2Service.AssertDevice(authData, pin, timeOut, noUv);
                result.Result = JsonConvert.SerializeObject(assertResult);

                return result;
            }
            catch (Exception ex)
            {
                result.ErrorCode = 500;
                result.ErrorMessage = string.Format("Internal Service Error {0}", ex);
                return result;
            }
        }

        /// <summary>
        /// Calls ResetAndSetPin with the device path and pin and returns its outcome as JSON;
        /// neither argument is checked here.
        /// </summary>
        public ServiceResult Fido2ResetDevice(
            string authCode,
            string selectedPath,
            string pin)
        {
            var result = new ServiceResult
            {
                ServiceVersion = GetAppVersion()
            };

            try
            {
                if (!AuthCodeHelper.ValidateAuthCode(MachineEncryptHelper.GetDeviceDecryptedValue, authCode))
                {
                    result.ErrorCode = 401;
                    return result;
                }

                result.AuthCode = AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue);

                var fido2Service = Fido2Service.GetService();

                SetPinServiceResult setPinResult = fido2Service.ResetAndSetPin(selectedPath, pin);
                result.Result = JsonConvert.SerializeObject(setPinResult);

                return result;
            }
            catch (Exception ex)
            {
                result.ErrorCode = 500;
                result.ErrorMessage = string.Format("Internal Service Error {0}", ex);
                return result;
            }
        }

        /// <summary>
        /// Same shape as Fido2ResetDevice, but calls SetPin without a reset.
        /// </summary>
        public ServiceResult Fido2SetPIN(
            string authCode,
            string selectedPath,
            string pin)
        {
            var result = new ServiceResult
            {
                ServiceVersion = GetAppVersion()
            };

            try
            {
                if (!AuthCodeHelper.ValidateAuthCode(MachineEncryptHelper.GetDeviceDecryptedValue, authCode))
                {
                    result.ErrorCode = 401;
                    return result;
                }

                result.AuthCode = AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue);

                var fido2Service = Fido2Service.GetService();

                SetPinServiceResult setPinResult = fido2Service.SetPin(selectedPath, pin);
                result.Result = JsonConvert.SerializeObject(setPinResult);

                return result;
            }
            catch (Exception ex)
            {
                result.ErrorCode = 500;
                result.ErrorMessage = string.Format("Internal Service Error {0}", ex);
                return result;
            }
        }

        /// <summary>
        /// Needs only the auth code; the serialized DeviceListServiceResult is the whole Result.
        /// </summary>
        public ServiceResult Fido2GetDeviceList(
            string authCode)
        {
            var result = new ServiceResult
            {
                ServiceVersion = GetAppVersion()
            };

            try
            {
                if (!AuthCodeHelper.ValidateAuthCode(MachineEncryptHelper.GetDeviceDecryptedValue, authCode))
                {
                    result.ErrorCode = 401;
                    return result;
                }

                result.AuthCode = AuthCodeHelper.GenerateAuthCode(MachineEncryptHelper.GetDeviceEncryptedValue);

                var fido2Service = Fido2Service.GetService();

                DeviceListServiceResult deviceList = fido2Service.GetDeviceList();
                string jsonDeviceList = JsonConvert.SerializeObject(deviceList);
                result.Result = jsonDeviceList;

                return result;
            }
            catch (Exception ex)
            {
                result.ErrorCode = 500;
                result.ErrorMessage = string.Format("Internal Service Error {0}", ex);
                return result;
            }
        }
    }
}
