/*
 * Drives the hardware-backed sign-in steps of the authentication view model: reading a device
 * print, handling an access card read, and finishing face-image capture for training or login.
 * SetUpDevicePassAsync loads the policy and the token assignments, prompts about inactive or
 * missing tokens, then asks the device service for a device print under a cancellation source kept
 * in a field. HandleAccessCardResult takes a card read, normalises its identifier, matches it to a
 * token assignment, and then offers registration or moves on to PIN entry or login. DoVerifyTrain
 * runs once image capture ends and either trains the selected token or continues the login. All
 * three fill the shared _standByTokenRegisterRequest and UI flags that the register, feedback and
 * login views read later.
 */
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Models;
using IO.Swagger.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Ralmefen.DNA.Base.ViewModels
{
    public partial class AppAuthenticationViewModel : BaseViewModel
    {
        /// <summary>
        /// Any return taken inside the try block leaves the whole method after the finally, so the
        /// closing icon and verify-button update at the end only run when the try block reaches its
        /// end or throws.
        /// </summary>
        private async Task SetUpDevicePassAsync()
        {
            this.LoggerService.Info(LogLevel.Info, this.Tag, "DevicePass UI update start");

            this.IsBusy = true;

            // The previous device print is dropped first, so a failed or cancelled read never
            // leaves an older result in place.
            _devicePrint = null;

            this.IsHardwareAuthentication = true;

            this.ImageCardTitle = "Device Print";

            this.HardwareCardImage = "ic_memory_black";

            this.ElementVisibilityChangeCallback?.Invoke(2, true);

            this.ErrorMessage = "";

            this.IsEnabledVerifyButton = false;

            this.OnPropertyChanged(nameof(IsEnabledVerifyButton));

            this.DisplayMessage(TextProvider.GetValue("please_wait"), false);

            try
            {
                // A source that is still live belongs to an earlier call that may still be
                // awaiting GetDevicePrint; cancelling it makes that call return at its
                // cancellation check instead of applying a stale result.
                if (this._devicePassCancellationTokenSource != null && !this._devicePassCancellationTokenSource.IsCancellationRequested)
                {
                    this.LoggerService.Info(LogLevel.Info, Tag, string.Format("cancellation token is not null and requested. cancelling it from update UI method"));
                    
                    this._devicePassCancellationTokenSource.Cancel();
                }

                this._devicePassCancellationTokenSource = new CancellationTokenSource();

                this.LoggerService.Info(LogLevel.Info, this.Tag, "getting devicepass policies");

                var policyOptions = await this.GetPolicyAsyncUI<DevicePassOptions>("devicepass");

                // Without a policy nothing below can be configured, so the card turns red and the
                // method stops; IsBusy is cleared by the finally block.
                if (policyOptions == null)
                {
                    HardwareCardImage = "ic_memory_red";

                    this.ElementVisibilityChangeCallback?.Invoke(3, true);

                    return;
                }

                // These policy values are copied into the shared register request now, so the
                // register view opened from a dialog below already has them.
                this._standByTokenRegisterRequest.RequestActivationCode = policyOptions.RequestActivationCode;

                this._standByTokenRegisterRequest.ActivationCodeContactInfo = policyOptions.ContactInfo;

                this.LoggerService.Info(LogLevel.Info, this.Tag, "getting devicepass token assignments");

                var tokenList = await this.GetTokenAssignmentListAsyncUI(this.GetSelectedAuthmethodNameString());

                if (tokenList != null)
                {
                    this.TokenAssignments = tokenList;

                    // A token counts as enabled when it is ACTIVE or does not need activation, and
                    // as disabled only when it is INACTIVE and needs activation. Example: ACTIVE,
                    // INACTIVE needing activation, INACTIVE not needing activation gives enabled
                    // 2, disabled 1. A token with any other status that needs activation is
                    // counted in neither.
                    var enabledCount = tokenList.Where(i => (i.Status == "ACTIVE" || !i.SafeNeedActivation)).Count();

                    var disabledCount = tokenList.Where(i => (i.Status == "INACTIVE" && i.SafeNeedActivation)).Count();

                    if (disabledCount > 0)
                    {
                        this.LoggerService.Info(LogLevel.Info, this.Tag, "Inactive devicepass tokens found");

                        // The dialog is not awaited; it picks the full-inactive or partial wording
                        // from enabledCount, and the code below carries on straight away.
                        this.PlatformService.DisplayYesNoOnUI
                            (
                            enabledCount == 0 ? TextProvider.GetValue("token_inactive") : TextProvider.GetValue("tokens_inactive_partial"),
                            enabledCount == 0 ? TextProvider.GetValue("token_inactive_dialog_message") : String.Format(TextProvider.GetValue("tokens_inactive_partial_dialog_message"), enabledCount, disabledCount),
                            (OkClicked) =>
                            {
                                // Accepting clears the view and opens the feedback view, with the
                                // device name captured beforehand.
                                if (OkClicked)
                                {
                                    NativeDeviceName = PlatformService.GetDeviceName();

                                    ResetView();

                                    this.IsEnabledVerifyButton = false;

                                    this.OpenFeedbackView();
                                }
                            },
                            "Yes",
                            "No"
                            );
                    }
                    // With no usable token there is nothing to read a device print for, so the
                    // card is marked failed before deciding which message or dialog to show.
                    if (enabledCount == 0)
                    {
                        this.LoggerService.Info(LogLevel.Info, this.Tag, "no active devicepasses");

                        this.HardwareCardImage = "ic_memory_red";

                        this.HardwareResultSuccess = false;

                        this.IsEnabledVerifyButton = false;

                        this.IsBusy = false;

                        this.ElementVisibilityChangeCallback?.Invoke(3, true);

                        // When inactive tokens exist the dialog above has already been shown, so
                        // only the error text is set and no registration offer follows.
                        if (disabledCount > 0)
                        {
                            this.LoggerService.Info(LogLevel.Info, this.Tag, "there are inactive devicepasses");

                            this.ErrorMessage = TextProvider.GetValue("token_inactive");

                            return;
                        }
                        else
                        {
                            this.LoggerService.Info(LogLevel.Info, this.Tag, "asking to register new devicepass");

                            this.PlatformService.DisplayYesNoOnUI
                                (
                                TextProvider.GetValue("register_token_title"),
                                TextProvider.GetValue("register_first_token_msg"),
                                (dialogResult) =>
                                {
                                    if (dialogResult)
                                    {
                                        NativeDeviceName = PlatformService.GetDeviceName();

                                        ResetView();

                                        this.IsEnabledVerifyButton = false;

                                        // The request is switched to registration mode with no
                                        // assignment id, which is the state OpenRegisterTokenView
                                        // receives for a first token.
                                        this._standByTokenRegisterRequest.IsRegister = true;

                                        this._standByTokenRegisterRequest.AuthMethod = this._selectedAuthMethod.Name.Value;

                                        this._standByTokenRegisterRequest.TokenAssignmentId = null;

                                        this.OpenRegisterTokenView();
                                    }
                                    return;
                                },
                                "Yes",
                                "No"
                                );


                            // Returns here even though the dialog is still open; registration
                            // continues only from its callback.
                            return;
                        }
                    }

                    // Session id and SSO URL go into the register request and also into the
                    // GetDevicePrint call below.
                    this._standByTokenRegisterRequest.SessionId = this._authcParameter.Sid;

                    // The SSO URL is only included when the policy locks to a domain; otherwise an
                    // empty string is sent.
                    this._standByTokenRegisterRequest.SsoUrl = policyOptions.LockToDomain ? this._authcParameter.OriginalSsoUrl : "";

                    this.LoggerService.Info(LogLevel.Info, this.Tag, "getting devicepass from device");

                    IsBusy = true;

                    this.OnPropertyChanged(nameof(IsEnabledVerifyButton));

                    // The device service is given the platform's decrypt and encrypt functions as
                    // delegates, and ConfigureAwait(true) resumes on the captured context so the
                    // view properties below are set from there.
                    var devicePrintResult = await this._deviceService.GetDevicePrint(this._standByTokenRegisterRequest.SsoUrl, this._authcParameter.Sid, 0, 0, this._devicePassCancellationTokenSource.Token,
                    (value) => { return this.PlatformService.GetDecryptDataForPlatform(value); },
                    (value) => { return this.PlatformService.GetEncryptDataForPlatform(value); })
                    .ConfigureAwait(true);

                    // Reads the source currently held in the field; when it has been cancelled the
                    // field is cleared and the result is discarded untouched.
                    if(this._devicePassCancellationTokenSource.IsCancellationRequested)
                    {
                        this._devicePassCancellationTokenSource = null;

                        this.LoggerService.Info(LogLevel.Info, this.Tag, "devicepass cancel requested");

                        return;
                    }

                    if (devicePrintResult.Success)
                    {
                        // The content is JSON; the device id is taken from it only when none is
                        // known yet, so an id that is already set is kept.
                        this._devicePrint = JsonConvert.DeserializeObject<DeviePrintResult>(devicePrintResult.Content);

                        if (string.IsNullOrEmpty(_deviceId))
                        {
                            this._deviceId = this._devicePrint.Token?.DeviceId;
                        }

                        this.HardwareResultSuccess = true;

                        this.IsEnabledVerifyButton = true;

                        this.ErrorMessage = "";

                        // A device print needs no PIN, so the register request is set to no PIN
                        // with a minimum length of 1.
                        this._standByTokenRegisterRequest.RequirePin = false;

                        this._standByTokenRegisterRequest.MinPinLength = 1;

                    }
                    else
                    {
                        this.LoggerService.Info(LogLevel.Info, this.Tag, "devicepass failed");

                        this.HardwareResultSuccess = false;

                        this.IsEnabledVerifyButton = false;

                        this.TryAgainVisible = true;

                        // The service's own error text is preferred; the localised fallback is
                        // used only when that text is null or empty.
                        this.ErrorMessage = string.IsNullOrEmpty(devicePrintResult.ErrorMessage) ? TextProvider.GetValue("getting_deviceid_failed") : devicePrintResult.ErrorMessage;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the setup with a generic error; HardwareResultSuccess keeps
                // whatever value it already had.
                this.LoggerService.Error(this.Tag, ex);

                this.ErrorMessage = TextProvider.GetValue("error_when_setup_auth");
            }
            finally
            {
                this.IsBusy = false;
            }

            // The read may finish after the user has switched to another method, and in that case
            // the card and verify button are left alone.
            if (_selectedAuthMethod?.Name != AuthMethodEnum.PCDNA)
            {
                this.LoggerService.Info(LogLevel.Info, this.Tag, "got devicepass but not active auth method");

                return;
            }
           
            this.HardwareCardImage = this.HardwareResultSuccess ? "ic_memory_green" : "ic_memory_red";

            this.LoggerService.Info(LogLevel.Info, this.Tag, string.Format("got devicepass: {0}", this.HardwareResultSuccess));

            this.IsEnabledVerifyButton = this.HardwareResultSuccess;

            this.IsBusy = false;

            this.ElementVisibilityChangeCallback?.Invoke(3, true);
        }

        /// <summary>
        /// Runs as async void, so its caller does not wait for it, and an exception thrown after
        /// the await is not passed back to that caller.
        /// </summary>
        private async void HandleAccessCardResult(string tagId, string uuid, List<TokenAssignment> tokenList, AccessCardOptions policyOptions)
        {
            if (this._selectedAuthMethod?.Name != AuthMethodEnum.ACCESS_CARD)
            {
                this.LoggerService.Info(LogLevel.Info, this.Tag, "got accessscard result not it's not active auth method");

                return;
            }

            // This tag value means the platform has no card support, so the hardware card is
            // turned off and no retry is offered.
            if (tagId == "notsupported")
            {
                this.LoggerService.Info(LogLevel.Info, this.Tag, "accesscards are not supported");

                this.HardwareResultSuccess = false;

                this.CancelDeviceWaiting(false);

                this.TryAgainVisible = false;

                this.IsEnabledVerifyButton = false;

                this.DisplayMessage(TextProvider.GetValue("device_not_support_error"), false);

                this.IsHardwareAuthentication = false;

                this.IsBusy = false;

                this.ElementVisibilityChangeCallback?.Invoke(3, true);

                return;
            }

            // Once a card identifier has been stored, later results are ignored while it still
            // holds a value.
            if (!string.IsNullOrEmpty(this._accessCardData))
            {
                this.LoggerService.Info(LogLevel.Info, this.Tag, "accesscard data already set");

                return;
            }

            // A null identifier or either failure marker counts as a failed read; unlike the
            // unsupported case, a retry is offered.
            if (uuid == null || uuid == "cardreadfailed" || uuid == "devicenotfound")
            {
                this.LoggerService.Info(LogLevel.Info, this.Tag, "result is null. cancelling device id from accesscard callback");

                this.CancelDeviceWaiting(false);

                this.HardwareResultSuccess = false;

                this.TryAgainVisible = true;

                this.IsBusy = false;

                this.DisplayMessage(TextProvider.GetValue("failed_accesscard_data"), false);

                return;
            }

            // Spaces are removed before comparing. Example: "04 A1 B2 9000" becomes "04A1B29000",
            // and on Mac the trailing "9000" is cut next, leaving "04A1B2".
            uuid = uuid?.Replace(" ", "");

            if(this.PlatformService.IsMac() && uuid.EndsWith("9000"))
            {
                uuid = uuid.Substring(0, uuid.Length - 4);
            }

            this._accessCardData = uuid;

            this.LoggerService.Info(LogLevel.Info, this.Tag, "got accesscard result");

            // When no assignment's token Uid matches the card, it is treated as a new card and
            // registration is offered; the dialog is not awaited, so the method returns at once.
            if (tokenList.All(i => i.Token.Uid != this._accessCardData))
            {
                this.LoggerService.Info(LogLevel.Info, this.Tag, "it's a new card");

                this.TryAgainVisible = true;

                this.IsBusy = false;

                this.ElementVisibilityChangeCallback?.Invoke(3, true);

                this.IsEnabledVerifyButton = false;

                this.DisplayMessage("", false);

                this.PlatformService.DisplayYesNo(TextProvider.GetValue("register_token_dialog_title"), TextProvider.GetValue("register_new_token_msg"), (dialogResult) =>
                {
                    if (!dialogResult)
                    {
                        return;
                    }

                    this.IsEnabledVerifyButton = false;

                    this._standByTokenRegisterRequest.IsRegister = true;

                    this._standByTokenRegisterRequest.TokenAssignmentId = null;

                    this.OpenRegisterTokenView();

                }, "Yes", "No");

                return;
            }

            // A match is known to exist here because the All check above was false, so First
            // cannot throw for lack of a match.
            this._matchingAccessCardToken = tokenList.First(i => i.Token.Uid == this._accessCardData).Token;

            if (!string.IsNullOrEmpty(this._accessCardData))
            {
                this.LoggerService.Info(LogLevel.Info, this.Tag, "card result is valid");

                this.HardwareResultSuccess = true;

                // The stored PIN is fetched from the key model only once and reused by later card
                // reads.
                if (string.IsNullOrEmpty(this._verifiedAccessCardPin))
                {
                    this._verifiedAccessCardPin = await this.GetKeyModelAsync(this._matchingAccessCardToken.Id, false, this._selectedAuthMethod.Name.ToString()).ConfigureAwait(true);
                }

                // With PIN enabled the stored PIN is pre-filled into OtpPin and _pinReqired is
                // set, which DoVerifyTrain checks before it continues.
                if (policyOptions.EnablePin)
                {
                    this.LoggerService.Info(LogLevel.Info, this.Tag, "pin required for accesscard");

                    this.IsHardwareAuthentication = false;

                    this.OtpPin = this._verifiedAccessCardPin;

                    this._pinReqired = true;

                    this.IsTokenPinVisible = true;

                    this.DisplayMessage(TextProvider.GetValue("success_accesscard_data"), false);

                    this.ElementVisibilityChangeCallback?.Invoke(2, true);
                }
                else
                {
                    this.LoggerService.Info(LogLevel.Info, this.Tag, "no pin need. continue with login");

                    this.DisplayMessage(TextProvider.GetValue("success_accesscard_data"), false);

                    this.IsHardwareAuthentication = false;

                    this.ElementVisibilityChangeCallback?.Invoke(2, true);

                    // Without a PIN the login command is run straight away from this callback.
                    this.ContinueWithLoginCommand.Execute(null);

                    this.IsEnabledVerifyButton = false;
                }
            }

            // The verify button ends up following HardwareResultSuccess, which is true on every
            // path that reaches this line.
            this.IsEnabledVerifyButton = this.HardwareResultSuccess;

            this.IsBusy = false;

            this.ElementVisibilityChangeCallback?.Invoke(3, true);
        }

        /// <summary>
        /// Called with a null callback to report that capture ended without its completion
        /// callback, and with a callback once capture has completed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public async void DoVerifyTrain(Action callback)
        {
            // Set only on the PIN-missing path, which stops the finally block from reselecting the
            // token.
            var completedNormally = false;

            this.ErrorMessage = "";

            // The incomplete-action message is shown only if no completion callback has been
            // received yet, so a late null call after a real completion does nothing.
            if (callback == null)
            {
                if (this._completionCallbackReceived == false)
                {
                    this.IsBusy = false;

                    this.IsImageRecognitionVisible = true;

                    this.PlatformService.ShowInformationMessage(TextProvider.GetValue("incomplete_action"), TextProvider.GetValue("get_images_failed"));
                }
            }
            else
            {
                // The flag is recorded before any check, so a later null-callback call shows no
                // message.
                this._completionCallbackReceived = true;

                try
                {
                    this.IsBusy = true;

                    // Check if actions are complete
                    if (this._faceDetectionService.ActionList.Any(i => (!i.IsCompleted || string.IsNullOrEmpty(i.PhotoPath))))
                    {
                        this.IsImageRecognitionVisible = true;

                        this.ErrorMessage = TextProvider.GetValue("incomplete_action");

                        this.PlatformService.ShowInformationMessage(TextProvider.GetValue("incomplete_action"), TextProvider.GetValue("get_images_failed"));

                        return;
                    }

                    // Check if pin code is needed and we have a value if needed
                    if (this._pinReqired && string.IsNullOrEmpty(this.OtpPin))
                    {
                        // Waiting for a PIN counts as a normal stop: the images are kept and the
                        // user is asked to enter the PIN.
                        completedNormally = true;

                        this.DisplayMessage(TextProvider.GetValue("images_collected_please_enter_pin_to_continue"), false);

                        return;
                    }

                    if (this._isTrainingMode)
                    {
                        // In training mode the captured images are sent as a register credential
                        // for the selected token instead of logging in.
                        var registerCredential = await this.GetFaceSenseRegisterCredentialAsync().ConfigureAwait(true);

                        var result = await this._authenticationService.TrainToken<TypeSense>(this._selectedTokenAssignment.Token.Id, registerCredential).ConfigureAwait(true);

                        // Training fails when no data comes back or its error code is non-zero.
                        if (result.Data == null || result.Data.Error != 0)
                        {
                            // A non-200 HTTP code is shown as a network error; otherwise the
                            // server's error code is mapped, with a fallback text.
                            if (result.Code != 200)
                            {
                                this.ErrorMessage = TextProvider.GetNetworkErrorMessage(result.Code, result.ErrorMessage);
                            }
                            else
                            {
                                this.ErrorMessage = TextProvider.GetServerErrorMessage(result.Data?.Error, TextProvider.GetValue("failed_to_get_correct_data"));
                            }
                        }
                        else
                        {
                            this.PlatformService.ShowInformationMessage(TextProvider.GetValue("success"), TextProvider.GetValue("token_training_complete"));
                        }
                    }
                    else
                    {
                        this.ContinueWithLoginCommand.Execute(null);
                    }
                }
                catch (Exception)
                {
                    // Any exception during verification or training just brings the image
                    // recognition view back, with no message.
                    this.IsImageRecognitionVisible = true;
                }
                finally
                {
                    this.IsBusy = false;

                    // The callback runs on every path through this branch, including the early
                    // returns above.
                    callback.Invoke();

                    // After training, or after any stop other than the PIN prompt, the selected
                    // token is reselected so that its image count is reloaded.
                    if (!completedNormally && this._isTrainingMode && this._selectedTokenAssignment != null)
                    {
                        // Reselect the token so that the total images is udpated
                        this.FaceSenseTokenChanged(this._selectedTokenAssignment);
                    }

                }
            }
        }

    }
}
