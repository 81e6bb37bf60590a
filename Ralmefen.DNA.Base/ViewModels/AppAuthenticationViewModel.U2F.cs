/*
 * Runs one FIDO U2F authentication attempt and reports its outcome only through view-model
 * properties, messages and the visibility callback. It resets the hardware-authentication UI,
 * loads the U2F policy and pre-authenticates with the server to get challenge data and key pin
 * info. It then hands the challenge to the FIDO service under a policy timeout and a fresh
 * cancellation source. Depending on the reader's status, it continues the login, waits for a PIN,
 * or shows a try-again, not-supported or read-error state. The fields it resets, together with
 * _restartTask, decide in the finally block whether the attempt restarts or IsBusy is cleared.
 */
namespace Ralmefen.DNA.Base.ViewModels
{
    using Newtonsoft.Json;
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    
    using Ralmefen.DNA.Base.Enums;
    using Ralmefen.DNA.Base.Faults;
    using Ralmefen.DNA.Base.FIO;
    using Ralmefen.DNA.Base.Interfaces;
    using Ralmefen.DNA.Base.Models;
    using Ralmefen.DNA.Base.Requests;
    using Ralmefen.DNA.Base.Services;
    using Ralmefen.DNA.Base.Util;
    using Ralmefen.DNA.Common;
    using Ralmefen.DNA.Common.Exceptions;
    using Ralmefen.DNA.Common.Interfaces;
    using Ralmefen.DNA.Common.Logger;
    using Ralmefen.DNA.Common.Models;
    using IO.Swagger.Model;
    public partial class AppAuthenticationViewModel: BaseViewModel
    {
        /// <summary>
        /// Exceptions from the main body are caught and turned into an error message, so the
        /// returned task normally completes without faulting.
        /// </summary>
        private async Task UpdateUIForU2F()
        {
            LoggerService.Info(LogLevel.Info, Tag, "U2F UI update starting");
            IsBusy = true;
            IsHardwareAuthentication = true;
            TryAgainVisible = false;

            TryAgainVisibleFido = false;
            ImageCardTitle = "FIDO U2F";
            HardwareCardImage = "fido";
            // Clearing these drops the previous attempt's device response and restart request, so
            // the finally block restarts only if _restartTask is set again while this attempt is
            // awaiting.
            _restartTask = false;
            _devicePrint = null;
            _u2fResponseData = null;

            _waitingForTokenRegister = false;
            LoggerService.Info(LogLevel.Info, Tag, "timer stopping from u2f");
            // Stops any countdown left from an earlier attempt before a new one is started with
            // the policy timeout further down.
            StopTimer("UpdateUIForU2F");
            OnPropertyChanged("TryAgainVisibleFido");
            ElementVisibilityChangeCallback?.Invoke(2, true);
            DisplayMessage(TextProvider.GetValue("waiting_for_server"));

            try
            {
                LoggerService.Info(LogLevel.Info, Tag, "getting u2f policy");

                // ConfigureAwait(true) resumes on the captured context, which the many
                // bound-property writes after each await rely on.
                var policyOptions = await GetPolicyAsyncUI<FidoU2FOptions>("FIDO U2F").ConfigureAwait(true);

                // An early return here leaves IsBusy set; only the finally block may clear it.
                if (policyOptions == null)
                {
                    ElementVisibilityChangeCallback?.Invoke(2, true);
                    return;
                }
                _fidoU2FPolicy = policyOptions;
                // The policy's activation-code settings are copied into
                // _standByTokenRegisterRequest before pre-authentication, so they are already
                // present if the token-not-found branch switches to registration.
                _standByTokenRegisterRequest.RequestActivationCode = policyOptions.RequestActivationCode;
                _standByTokenRegisterRequest.ActivationCodeContactInfo = policyOptions.ContactInfo;              

                LoggerService.Info(LogLevel.Info, Tag, "preauthnticate u2f");

                var preAuthResponse = await _authenticationService
                    .PreAuthenticate("DN", "U2F", "U2F").ConfigureAwait(true);

                // For error 160 the method shows a yes/no prompt and returns without waiting for
                // it; the callback later sets AuthenticationUIState to the registration view on
                // yes or the default view on no.
                if (preAuthResponse.Data?.Error == 160)
                {
                    LoggerService.Info(LogLevel.Info, Tag, "u2f token not found. showing to register new one");
                    PlatformService.DisplayYesNoOnUI(TextProvider.GetValue("token_not_found"), TextProvider.GetValue("new_token_message"),
                          (x) =>
                          {
                              if (x)
                              {
                                  LoggerService.Info(LogLevel.Info, Tag, "yes");
                                  AuthenticationUIState = AuthenticationUIStateEnum.REGISTER_HARDWARE_UI;
                              }
                              else
                              {
                                  LoggerService.Info(LogLevel.Info, Tag, "no");
                                  AuthenticationUIState = AuthenticationUIStateEnum.DEFAULT_VIEW_UI;
                              }

                          }, "Yes", "No");
                    return;
                }

                // A non-200 Code produces a network error message, for example
                // GetNetworkErrorMessage(500, ...); a 200 Code with no challenge data produces a
                // server error built from Data.Error with a fixed fallback text.
                if ((preAuthResponse.Data?.Result == null || preAuthResponse.Data.Result.AuthenticateRequestData == null))
                {
                    LoggerService.Info(LogLevel.Info, Tag, "preauth u2f is null");
                    IsHardwareAuthentication = false;
                    IsBusy = false;
                    TryAgainVisible = true;
                    if (preAuthResponse.Code != 200)
                        ErrorMessage = TextProvider.GetNetworkErrorMessage(preAuthResponse.Code, preAuthResponse.ErrorMessage);
                    else
                        ErrorMessage = TextProvider.GetServerErrorMessage(preAuthResponse.Data?.Error, TextProvider.GetValue("failed_to_get_correct_data"));

                    ElementVisibilityChangeCallback?.Invoke(2, true);
                    return;
                }

                LoggerService.Info(LogLevel.Info, Tag, "got preauth u2f data");

                // If AuthenticateRequests deserializes as null, the Length check below throws, and
                // the catch block reports the setup error instead.
                var fidoChallangeData =
                    JsonConvert.DeserializeObject<FidoChallangeData>(preAuthResponse.Data.Result.AuthenticateRequestData);

                if (fidoChallangeData == null || fidoChallangeData.AuthenticateRequests.Length == 0)
                {
                    LoggerService
                        .Error(Tag, "pre auth data deserialize failed: " + preAuthResponse.Data.Message);
                    IsHardwareAuthentication = false;
                    IsBusy = false;
                    TryAgainVisible = true;
                    ErrorMessage = TextProvider.GetValue("failed_to_get_correct_data") + ": " + preAuthResponse.Data.Message;
                    ElementVisibilityChangeCallback?.Invoke(2, true);
                    return;
                }

                if (preAuthResponse.Data.Result.KeyPinInfo.Count == 0)
                {
                    LoggerService.Info(LogLevel.Info, Tag, "preauth data keypinfo is empty");
                    IsHardwareAuthentication = false;
                    IsBusy = false;
                    TryAgainVisible = true;
                    ErrorMessage = TextProvider.GetValue("cannot_get_key_pin_info");
                    ElementVisibilityChangeCallback?.Invoke(2, true);
                    return;
                }

                // Cancelling a source that is still live makes sure that an earlier, still-waiting
                // reader drops its result rather than acting on it.
                if (_fidoTaskCancellationTokenSource != null && !_fidoTaskCancellationTokenSource.IsCancellationRequested)
                {
                    LoggerService.Info(LogLevel.Info, Tag, "u2f cancellation token is not null and not requested. cancelling u2f from update UI method");
                    _fidoTaskCancellationTokenSource.Cancel();
                }

                // The local copy keeps a reference to this attempt's source even if a later call
                // replaces the field, so the cancellation check after the read tests the right
                // one.
                var fidoTokenSource = new CancellationTokenSource();
                _fidoTaskCancellationTokenSource = fidoTokenSource;
                LoggerService.Info(LogLevel.Info, Tag, "time out update starting for u2f");
                // The same policy timeout, cast to int, drives both the UI countdown and the
                // reader's wait.
                StartTimeOutUpdate((int)policyOptions.RegisterDataTimeout);
                DisplayMessage(PlatformService.IsMobile ? TextProvider.GetValue("touch_fido_mobile") : TextProvider.GetValue("touch_fido_desktop"));

                LoggerService.Info(LogLevel.Info, Tag, "starting u2f reader");
                // Status messages from the reader may arrive off the UI thread, so each one is
                // marshalled to the main thread before DisplayMessage updates bound properties.
                var fidoResult = await _fidoU2FService.AuthenticateListWithChallenge( fidoChallangeData
                    .AuthenticateRequests, (int)policyOptions.RegisterDataTimeout,
                     (message) =>
                      {
                          PlatformService.BeginInvokeOnMainThread(() =>
                          {
                              DisplayMessage(TextProvider.GetValueForMessage(message, PlatformService.IsMobile));
                          });
                      }, _fidoTaskCancellationTokenSource.Token).ConfigureAwait(true);

                // True when this attempt was superseded while waiting, for example by a later call
                // of this method cancelling it; the result is then discarded without touching the
                // UI.
                if (fidoTokenSource.IsCancellationRequested)
                {
                    LoggerService.Info(LogLevel.Info, Tag, "u2f result received but cancellation is requested");
                    return;
                }

                LoggerService.Info(LogLevel.Info, Tag, "cancelling u2f from update UI method");
                // Cancelling its own finished source marks the attempt as done, so a later call
                // finds IsCancellationRequested already true and skips its cancel step.
                fidoTokenSource.Cancel();

                // The user may have switched to another authentication method during the read; the
                // result is then ignored and only the timer is stopped.
                if (_selectedAuthMethod?.Name != AuthMethodEnum.U2F)
                {
                    LoggerService.Info(LogLevel.Info, Tag, "got u2f result but active method isn't u2f and stoping timer");
                    StopTimer("UpdateUIForU2F_WRONG_AUTHM");
                    return;
                }

                if (fidoResult.Status == FidoResultStatus.Success)
                {
                    LoggerService.Info(LogLevel.Info, Tag, "got success u2f result");
                    TryAgainVisible = false;

                    IsHardwareAuthentication = false;
                    HardwareResultSuccess = true;

                    IsEnabledVerifyButton = true;
                    // The key model is fetched only while _verifiedFidoPin is empty, so a value
                    // obtained on an earlier attempt is reused.
                    if (string.IsNullOrEmpty(_verifiedFidoPin))
                        _verifiedFidoPin = await GetKeyModelAsync("FIDO", false, _selectedAuthMethod.Name.ToString()).ConfigureAwait(true);
                    _u2fResponseData = fidoResult.DeviceResult;

                    // With a PIN required, the timer keeps running and the verify button is
                    // enabled only if a stored PIN pre-filled OtpPin; without one, the timer stops
                    // and login continues at once.
                    if (policyOptions.EnablePin)
                    {
                        LoggerService.Info(LogLevel.Info, Tag, "pin is required and making the UI for pin");
                        IsTokenPinVisible = true;
                        OtpPin = _verifiedFidoPin;
                        IsEnabledVerifyButton = !string.IsNullOrEmpty(OtpPin);
                        
                        DisplayMessage(TextProvider.GetValue("authenticated_with_token"));
                        ElementVisibilityChangeCallback?.Invoke(2, true);
                        return;
                    }
                    LoggerService.Info(LogLevel.Info, Tag, "no pin required and cancelling timer and continue with logon");
                    StopTimer("UpdateUIForU2F_STATUS_SUCC");
                    ContinueWithLoginCommand.Execute(null);
                    return;

                }

                LoggerService.Info(LogLevel.Info, Tag, "u2f status isn't success and cancelling timer");

                StopTimer("UpdateUIForU2F_STATUS_INV");

                // Timeout and Fail only reveal the FIDO try-again option and then fall through to
                // the generic read-error handling below, as does any other non-success status
                // except NotSupported.
                if (fidoResult.Status == FidoResultStatus.Timeout ||
                    fidoResult.Status == FidoResultStatus.Fail)
                {
                    LoggerService.Info(LogLevel.Info, Tag, "possibly a new u2f device");
                    TryAgainVisibleFido = true;
                    OnPropertyChanged("TryAgainVisibleFido");
                }

                // NotSupported returns early with its own message and hides the generic try-again
                // button.
                if (fidoResult.Status == FidoResultStatus.NotSupported)
                {
                    LoggerService.Info(LogLevel.Info, Tag, "u2f not supported");
                    HardwareResultSuccess = false;
                    IsHardwareAuthentication = false;
                    TryAgainVisible = false;
                    IsEnabledVerifyButton = false;
                    DisplayMessage(TextProvider.GetValue("device_not_support_error"));
                    ElementVisibilityChangeCallback?.Invoke(3, true);
                    return;
                }

                HardwareResultSuccess = false;
                LoggerService.Info(LogLevel.Info, Tag, "u2f result is failed");
                IsEnabledVerifyButton = false;
                TryAgainVisible = true;
                DisplayMessage(TextProvider.GetValue("device_read_error"));
                ElementVisibilityChangeCallback?.Invoke(3, true);

            }
            catch (Exception e)
            {
                LoggerService.Error(Tag, e);
                ErrorMessage = TextProvider.GetValue("error_when_setup_auth");
                IsEnabledVerifyButton = false;
                TryAgainVisible = true;
                IsHardwareAuthentication = false;
                ElementVisibilityChangeCallback?.Invoke(3, true);
            }
            finally
            {
                // _restartTask was cleared at the start, so a restart happens only when it is set
                // during this run; otherwise IsBusy is cleared only when a LogonProcedure exists
                // and stays true when there is none.
                if (_restartTask)
                {
                    LoggerService.Info(LogLevel.Info, Tag, "restarting u2f auth again in update UI method");
                    TryHardwareAuthenticationAgain();
                }
                else if (_authenticationService.LogonProcedure != null)
                    IsBusy = false;
            }
        }
    }
}
