/*
 * Runs one FIDO2 hardware-key sign-in attempt for the view model. It resets the UI and loads the
 * FIDO2 policy, caching it. It then gets pre-authentication request data from the server, reusing
 * it while still fresh. Next it requires exactly one connected key, decides whether a PIN must be
 * shown, entered or taken from storage, and asks the FIDO service to sign. It then either
 * continues the login or turns the failure into a message. The policy, pre-auth data, request id,
 * PIN state and a CancellationTokenSource are fields shared with the rest of the partial class.
 * Clearing the first three forces a new server round trip on the next attempt, and a newer attempt
 * cancels the token source of an older one.
 */
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Fido2;
using IO.Swagger.Model;
using Newtonsoft.Json;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Ralmefen.DNA.Base.ViewModels
{
    public partial class AppAuthenticationViewModel : BaseViewModel
    {
        /// <summary>
        /// Every failure path sets its own UI state and returns early. Any exception inside the try
        /// is logged and shown as a generic setup error. The finally block then either restarts the
        /// attempt or clears IsBusy.
        /// </summary>
        private async Task TryFIDO2Async()
        {
            try
            {
                LoggerService.Info(LogLevel.Info, Tag, "U2F UI update starting");

                IsBusy = true;
                IsHardwareAuthentication = true;
                TryAgainVisible = false;
                TryAgainVisibleFido = false;
                ImageCardTitle = "FIDO2";
                HardwareCardImage = "fido";
                PinInputLabelText = TextProvider.GetValue("fido2_enter_pin");
                // Reset here so the finally block restarts only if _restartTask becomes true
                // during this run.
                _restartTask = false;
                _devicePrint = null;
                _waitingForTokenRegister = false;
                // Clearing the previous response means a success from an earlier attempt cannot be
                // picked up by the login step once this attempt has started.
                _fido2ResponseData = null;
                LoggerService.Info(LogLevel.Info, Tag, "timer stopping from u2f");
                // Any running timer is stopped now; the new timeout starts only just before the
                // key is asked to sign, after all device and PIN checks pass.
                StopTimer("UpdateUIForFIDO2");
                OnPropertyChanged("TryAgainVisibleFido");
                ElementVisibilityChangeCallback?.Invoke(2, true);
                DisplayMessage(TextProvider.GetValue("waiting_for_server"), false);

                //Get data if not already got
                LoggerService.Info(LogLevel.Info, Tag, "getting fido2 policy");

                // The policy stays cached across attempts and is reloaded only after a failure
                // path sets it back to null.
                if (_fido2Policy == null)
                {
                    FidoU2FOptions fido2Policy = await GetPolicyAsyncUI<FidoU2FOptions>("FIDO2").ConfigureAwait(true);

                    // No message is set here; the busy state is left for the finally block to
                    // settle.
                    if (fido2Policy == null)
                    {
                        ElementVisibilityChangeCallback?.Invoke(2, true);
                        return;
                    }

                    _fido2Policy = fido2Policy;

                    // The activation-code settings from the policy are copied into the standby
                    // register request, so a later token registration uses the same values.
                    _standByTokenRegisterRequest.RequestActivationCode = fido2Policy.RequestActivationCode;
                    _standByTokenRegisterRequest.ActivationCodeContactInfo = fido2Policy.ContactInfo;
                }

                // Pre-auth data is reused while it is younger than RegisterDataTimeout seconds.
                // With a timeout of 60, data fetched 45 s ago is reused and data fetched 75 s ago
                // is fetched again. A timeout of 0 refetches on every attempt.
                if (_fido2PreAuthServerResponse == null || (DateTimeOffset.UtcNow - _preAuthStartedTime).TotalSeconds > (_fido2Policy?.RegisterDataTimeout ?? 0))
                {

                    LoggerService.Info(LogLevel.Info, Tag, "preauthnticate fido2");

                    //rebuiling preauth data
                    var preAuthResponse = await _authenticationService.PreAuthenticate("DN", "FIDO2", "FIDO2").ConfigureAwait(true);

                    // Server error 160 is logged as a missing token. The user is asked whether to
                    // register one: Yes switches to the hardware registration UI and No to the
                    // default view, applied later in the dialog callback.
                    if (preAuthResponse.Data?.Error is 160)
                    {
                        LoggerService.Info(LogLevel.Info, Tag, "fido2 token not found. showing to register new one");

                        PlatformService.DisplayYesNoOnUI(TextProvider.GetValue("token_not_found"), TextProvider.GetValue("new_token_message"),
                        delegate (bool dialogResult)
                        {
                            AuthenticationUIState = dialogResult ? AuthenticationUIStateEnum.REGISTER_HARDWARE_UI : AuthenticationUIStateEnum.DEFAULT_VIEW_UI;
                        }, "Yes", "No");

                        return;
                    }

                    // The timestamp is taken before the response is checked. Every failure below
                    // clears _fido2PreAuthServerResponse, so the next attempt refetches regardless
                    // of this time.
                    _preAuthStartedTime = DateTimeOffset.UtcNow;

                    if (preAuthResponse.Data?.Result == null || preAuthResponse.Data.Result.AuthenticateRequestData == null)
                    {
                        LoggerService.Info(LogLevel.Info, Tag, "preauth fido2 is null");

                        IsHardwareAuthentication = false;
                        IsBusy = false;
                        TryAgainVisible = true;

                        // A non-200 transport code is reported as a network error. A 200 without
                        // usable data is reported through the server error code, with a generic
                        // fallback text.
                        if (preAuthResponse.Code != 200)
                        {
                            ErrorMessage = TextProvider.GetNetworkErrorMessage(preAuthResponse.Code, preAuthResponse.ErrorMessage);
                        }
                        else
                        {
                            ErrorMessage = TextProvider.GetServerErrorMessage(preAuthResponse.Data?.Error, TextProvider.GetValue("failed_to_get_correct_data"));
                        }

                        ElementVisibilityChangeCallback?.Invoke(2, true);

                        // All three cached values are dropped together so the next attempt reloads
                        // the policy and the pre-auth data.
                        _fido2PreAuthServerResponse = null;
                        _fido2Policy = null;
                        _fido2RequestId = null;

                        return;
                    }

                    // AuthenticateRequestData is a JSON string. A failed parse and an empty
                    // AllowCredentials list are handled alike, since either leaves no credential
                    // for the key to match.
                    var fido2Data = JsonConvert.DeserializeObject<AuthenticationData>(preAuthResponse.Data.Result.AuthenticateRequestData);

                    if (fido2Data?.PublicKeyCredentialRequestOptions?.AllowCredentials == null
                        || fido2Data.PublicKeyCredentialRequestOptions.AllowCredentials.Count == 0)
                    {
                        LoggerService.Error(Tag, $"pre auth data deserialize failed: {preAuthResponse.Data.Message}");

                        IsHardwareAuthentication = false;
                        IsBusy = false;
                        TryAgainVisible = true;
                        ErrorMessage = $"{TextProvider.GetValue("failed_to_get_correct_data")}: {preAuthResponse.Data.Message}";

                        ElementVisibilityChangeCallback?.Invoke(2, true);

                        _fido2PreAuthServerResponse = null;
                        _fido2Policy = null;
                        _fido2RequestId = null;

                        return;
                    }

                    _fido2PreAuthServerResponse = fido2Data;
                    // The request id is stored with the data it belongs to, and every failure path
                    // clears both together.
                    _fido2RequestId = preAuthResponse.Data.Result.AuthRequestId;
                }

                LoggerService.Info(LogLevel.Info, Tag, "got preauth fido2 data");

                // Cancels an earlier attempt still waiting on a device. The local fidoTokenSource
                // keeps this attempt's own source, so later checks see whether this attempt was
                // cancelled even after the field has been replaced.
                if (_fidoTaskCancellationTokenSource != null) _fidoTaskCancellationTokenSource.Cancel();

                var fidoTokenSource = _fidoTaskCancellationTokenSource = new CancellationTokenSource();

                //Get connected device
                var deviceListResult = await _fidoU2FService.Fido2GetDeviceList(_fidoTaskCancellationTokenSource.Token).ConfigureAwait(true);

                // Cancellation during device enumeration means another call took over, so this one
                // stops with a retry prompt.
                if (fidoTokenSource.IsCancellationRequested)
                {
                    TryAgainVisible = true;
                    ErrorMessage = TextProvider.GetValue("enter_pin_and_try_again");
                    return;
                }

                // Exactly one key must be connected; zero keys and two or more keys each end the
                // attempt with their own message.
                if (deviceListResult.DeviceList == null || deviceListResult.DeviceList.Count == 0)
                {
                    TryAgainVisible = true;
                    ErrorMessage = TextProvider.GetValue("no_fido2_token_connected");
                    return;
                }

                if (deviceListResult.DeviceList.Count > 1)
                {
                    TryAgainVisible = true;
                    ErrorMessage = TextProvider.GetValue("mutiple_fido2_token_connected");
                    return;
                }

                var fidoDevice = deviceListResult.DeviceList[0];
                IsTokenPinVisible = false;

                bool noPinRequired = false;

                //Pick if pin is needed
                if (_fido2PreAuthServerResponse.PublicKeyCredentialRequestOptions.IsUVRequired)
                {
                    if (fidoDevice.HasPIN)
                    {
                        IsTokenPinVisible = true;
                        ElementVisibilityChangeCallback?.Invoke(2, true);
                    }
                    else
                    {
                        if (fidoDevice.SupportPIN)
                        {
                            PlatformService.DisplayYesNo(TextProvider.GetValue("setup_required"), TextProvider.GetValue("fido2_key_setup_pin_message"),
                                delegate (bool dialogResult)
                                {
                                    if (dialogResult)
                                    {
                                        IsEnabledVerifyButton = false;
                                        IsPasswordSettingOn = true;

                                        // Disabling the verify button and setting
                                        // IsPasswordSettingOn keeps the flow from going on while
                                        // the user sets a PIN outside the app.
                                        PlatformService.OpenUrl($"ms-settings:signinoptions-launchsecuritykeyenrollment");
                                    }
                                }, "Yes", "No");
                        }
                        else
                        {
                            ErrorMessage = TextProvider.GetValue("das_req_and_connected_fido2_key_doesnt_support_pin");
                        }

                        return;
                    }
                }
                else if (_fido2PreAuthServerResponse.PublicKeyCredentialRequestOptions.IsUVDiscuraged)
                {
                    // When verification is discouraged, no PIN is asked for and noPinRequired is
                    // passed on to the service.
                    IsTokenPinVisible = false;
                    noPinRequired = true;
                    OtpPin = null;
                }
                else if (fidoDevice.HasPIN)
                {
                    IsTokenPinVisible = true;
                    ElementVisibilityChangeCallback?.Invoke(2, true);
                }
                else
                {
                    IsTokenPinVisible = false;
                    OtpPin = null;
                }

                // Ends the enumeration token now that the device list is no longer needed. Because
                // of this, the check below finds it already cancelled and only a fresh source is
                // created.
                _fidoTaskCancellationTokenSource?.Cancel();

                // PIN resolution when a PIN field is shown but empty. A stored verified PIN is
                // loaded once. With no stored PIN, a mandatory PIN or a key without built-in
                // verification prompts the user, and otherwise the key's own verification is used.
                // With a stored PIN, a mandatory PIN prompts again, a key with built-in
                // verification ignores it, and otherwise the stored PIN is used.
                if (IsTokenPinVisible && string.IsNullOrEmpty(OtpPin))
                {
                    if (string.IsNullOrEmpty(_verifiedFidoPin))
                    {
                        _verifiedFidoPin = await GetKeyModelAsync("FIDO2", false, _selectedAuthMethod.Name.ToString()).ConfigureAwait(true);
                    }

                    if (string.IsNullOrEmpty(_verifiedFidoPin))
                    {
                        // _fido2PinIsMandatory is set by the invalid, blocked and PIN-required
                        // failures below, so the retry after such a failure always asks the user
                        // for a PIN.
                        if (_fido2PinIsMandatory)
                        {
                            LoggerService.Info(LogLevel.Info, Tag, "pin is mandatory and making the UI for pin");
                            IsEnabledVerifyButton = true;

                            DisplayMessage(TextProvider.GetValue("please_enter_pin_to_start_authentication"), false);
                            return;
                        }

                        if (fidoDevice.HasUV)
                        {
                            OtpPin = null;
                            IsTokenPinVisible = false;
                            ElementVisibilityChangeCallback?.Invoke(2, true);
                        }
                        else
                        {
                            LoggerService.Info(LogLevel.Info, Tag, "pin is required and making the UI for pin");
                            IsEnabledVerifyButton = true;

                            DisplayMessage(TextProvider.GetValue("please_enter_pin_to_start_authentication"), false);
                            return;
                        }
                    }
                    else if (!_fido2PinIsMandatory && fidoDevice.HasUV)
                    {
                        OtpPin = null;
                        IsTokenPinVisible = false;
                        ElementVisibilityChangeCallback?.Invoke(2, true);
                    }
                    else if (_fido2PinIsMandatory)
                    {
                        LoggerService.Info(LogLevel.Info, Tag, "pin is mandatory and making the UI for pin");
                        IsEnabledVerifyButton = true;

                        DisplayMessage(TextProvider.GetValue("please_enter_pin_to_start_authentication"), false);
                        return;
                    }
                    else
                    {
                        OtpPin = _verifiedFidoPin;
                    }
                }

                if (_fidoTaskCancellationTokenSource != null && !_fidoTaskCancellationTokenSource.IsCancellationRequested)
                {
                    LoggerService.Info(LogLevel.Info, Tag, $"fido2 cancellation token is not null and not requested. cancelling fido2 from update UI method");

                    _fidoTaskCancellationTokenSource.Cancel();
                }

                // A fresh source is created for the signing call so that a later attempt can
                // cancel this one.
                fidoTokenSource = _fidoTaskCancellationTokenSource = new CancellationTokenSource();

                LoggerService.Info(LogLevel.Info, Tag, "time out update starting for fido2");
                // The timeout display uses the policy's RegisterDataTimeout, the same value passed
                // to the service as its signing timeout.
                StartTimeOutUpdate((int)_fido2Policy.RegisterDataTimeout);

                // A key with built-in verification may be touched or scanned; other keys only need
                // a touch, with separate wording on mobile.
                if (fidoDevice.HasUV)
                {
                    DisplayMessage(TextProvider.GetValue("please_touch_or_scan_key_when_light_blink"), false);
                }
                else
                {
                    DisplayMessage(PlatformService.IsMobile ? TextProvider.GetValue("touch_fido_mobile") : TextProvider.GetValue("please_touch_key_when_light_blink"), false);
                }

                LoggerService.Info(LogLevel.Info, Tag, "starting fido2 reader");
                var ssoUri = new Uri(_authcParameter.OriginalSsoUrl);
                // Only the host of the SSO URL is used as the origin, without scheme, port or
                // path.
                _fido2PreAuthServerResponse.Origin = ssoUri.Host;

                // An empty PIN is passed as null. Progress messages from the service are sent back
                // to the main thread before they are displayed, since they may arrive on another
                // thread.
                var result = await _fidoU2FService.Fido2Authenticate(_fido2PreAuthServerResponse, string.IsNullOrEmpty(OtpPin) ? null : OtpPin, (int)_fido2Policy.RegisterDataTimeout, noPinRequired,
                    (string message) => PlatformService.BeginInvokeOnMainThread(() => DisplayMessage(TextProvider.GetValueForMessage(message, PlatformService.IsMobile), false)),
                    _fidoTaskCancellationTokenSource.Token)
                    .ConfigureAwait(true);

                //if it is aborted by the user (FIDO2 fatfinger), return in silence
                if (fidoTokenSource.IsCancellationRequested)
                {
                    // Cached data is cleared so the next attempt starts from a fresh policy and
                    // pre-auth request.
                    LoggerService.Info(LogLevel.Info, Tag, "fido2 result received but cancellation is requested");

                    _fido2PreAuthServerResponse = null;
                    _fido2Policy = null;
                    _fido2RequestId = null;
                    return;
                }

                LoggerService.Info(LogLevel.Info, Tag, "cancelling fido2 from update UI method");

                // This attempt's signing token is cancelled once the result is in.
                _fidoTaskCancellationTokenSource?.Cancel();

                // If the user switched to another method while the key was signing, the result is
                // dropped and the cached data cleared.
                if (this._selectedAuthMethod?.Name != AuthMethodEnum.FIDO2)
                {
                    LoggerService.Info(LogLevel.Info, Tag, "got fido2 result but active method isn't fido2 and stoping timer");

                    StopTimer("UpdateUIForFIDO2_WRONG_AUTHM");
                    _fido2PreAuthServerResponse = null;
                    _fido2Policy = null;
                    _fido2RequestId = null;
                    return;
                }

                // ErrorCode 0 is success. The result is kept in _fido2ResponseData for the login
                // step, which runs right away through ContinueWithLoginCommand.
                if (result.ErrorCode == 0)
                {
                    LoggerService.Info(LogLevel.Info, Tag, "got success fido2 result");

                    TryAgainVisible = false;
                    IsHardwareAuthentication = false;
                    HardwareResultSuccess = true;
                    IsEnabledVerifyButton = true;
                    _fido2ResponseData = result;

                    LoggerService.Info(LogLevel.Info, Tag, $"no pin required and cancelling timer and continue with logon");

                    StopTimer("UpdateUIForFIDO2_STATUS_SUCC");
                    ContinueWithLoginCommand.Execute(null);
                }
                else
                {
                    LoggerService.Info(LogLevel.Info, Tag, "fido2 status isn't success and cancelling timer");

                    StopTimer("UpdateUIForFIDO2_STATUS_INV");
                    HardwareResultSuccess = false;
                    TryAgainVisible = true;
                    IsEnabledVerifyButton = false;

                    if (result.ErrorCode == Fido2Constants.NoDevices)
                    {
                        ErrorMessage = TextProvider.GetValue("no_fido2_token_connected");
                    }
                    else if (result.ErrorCode == Fido2Constants.AllDevicesFailedToAssert)
                    {
                        // The detailed failure counters are read only when a single device was
                        // involved.
                        if (result.TotalDeviceCount == 1)
                        {
                            if (result.NewKeyCount > 0)
                            {
                                // A TokenLimit of 0 means no limit. With a limit of 3 and 3
                                // allowed credentials, an error is shown. With 2 allowed
                                // credentials, the user is offered registration of the new key.
                                if (_fido2Policy.TokenLimit != 0 && _fido2Policy.TokenLimit <= _fido2PreAuthServerResponse.PublicKeyCredentialRequestOptions.AllowCredentials.Count)
                                    ErrorMessage = TextProvider.GetValue("new_fido2_key_error");
                                else
                                    PlatformService.DisplayYesNoOnUI(TextProvider.GetValue("new_fido2_key"), TextProvider.GetValue("new_fido2_key_message"),
                                                delegate (bool dialogResult)
                                                {
                                                    IsBusy = false;

                                                    if (!dialogResult) return;

                                                    // Pre-auth data is dropped before registering, so
                                                    // the next authentication fetches a fresh request
                                                    // from the server.
                                                    _fido2PreAuthServerResponse = null;
                                                    RegisterToken(false, _fido2Policy, true);

                                                }, "Yes", "No");
                            }
                            else if (result.UVInvalidCount > 0)
                            {
                                // Invalid-PIN, blocked and PIN-required failures all force the PIN
                                // field and make the PIN mandatory, so the retry cannot fall back
                                // to a stored PIN or the key's own verification.
                                IsTokenPinVisible = true;
                                _fido2PinIsMandatory = true;
                                ErrorMessage = TextProvider.GetValue("fido2_invalid_pin");
                            }
                            else if (result.UVBlockCount > 0)
                            {
                                IsTokenPinVisible = true;
                                _fido2PinIsMandatory = true;
                                ErrorMessage = TextProvider.GetValue("please_try_again_after_unplug_the_fidokey_and_replug");
                            }
                            else if (result.PINRequiredCount > 0)
                            {
                                IsTokenPinVisible = true;
                                _fido2PinIsMandatory = true;
                                ErrorMessage = TextProvider.GetValue("enter_pin_and_try_again");
                            }
                            else
                            {
                                ErrorMessage = TextProvider.GetValue("device_read_error");
                            }
                        }
                    }
                    else if (result.ErrorCode == -1)
                    {
                        // Error code -1 from the service gets its own message; any other code not
                        // matched above is shown as a device read error.
                        ErrorMessage = TextProvider.GetValue("win_service_return_error");
                    }
                    else
                    {
                        ErrorMessage = TextProvider.GetValue("device_read_error");
                    }

                    // The element update here passes 3, unlike the 2 used before signing starts.
                    ElementVisibilityChangeCallback?.Invoke(3, true);
                }
            }
            catch (Exception ex)
            {
                // Any exception during the attempt is logged and ends it with a retry prompt and
                // the verify button disabled.
                LoggerService.Error(Tag, ex);

                ErrorMessage = TextProvider.GetValue("error_when_setup_auth");

                IsEnabledVerifyButton = false;
                TryAgainVisible = true;
                IsHardwareAuthentication = false;
                ElementVisibilityChangeCallback?.Invoke(3, true);
            }
            finally
            {
                // A restart requested during this run starts a new attempt through
                // TryHardwareAuthenticationAgain. Otherwise IsBusy is cleared only while a logon
                // procedure exists.
                if (_restartTask)
                {
                    LoggerService.Info(LogLevel.Info, Tag, $"restarting fido2 auth again in update UI method");

                    TryHardwareAuthenticationAgain();
                }
                else if (_authenticationService.LogonProcedure != null)
                {
                    IsBusy = false;
                }
            }
        }
    }
}
