// Left out of the build (see README): members of AppAuthenticationViewModel that call kinds of
// authentication and services found nowhere in this repository, or a second copy of a job built elsewhere.
using Ralmefen.DNA.Base.Configuration;
using Ralmefen.DNA.Base.Entities;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Network;
using Ralmefen.DNA.Base.Providers;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Utilities;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Fido2;
using Ralmefen.DNA.Common.Models;
using IO.Swagger.Api;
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
        /// Prepares the access-card method. It cancels any earlier wait, loads the "accesscard"
        /// policy and the method's token assignments, and handles inactive or missing tokens with
        /// dialogs. Otherwise it waits for one NFC card read and passes the tag id to
        /// HandleAccessCardResult. The outer finally clears IsBusy on every path, and any exception
        /// shows the setup-error text.
        /// </summary>
        private async Task SetUpAccessCardAsync()
        {
            this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "Accesscard UI update start");

            this.IsBusy = true;

            // The logout handler below reads this flag: while it is true, logout cancels the
            // pending card task instead of the token source.
            this.IsHardwareAuthentication = true;

            this.ImageCardTitle = "Access Card";

            this.HardwareCardImage = "ic_card_membership_black";

            this.ElementVisibilityChangeCallback?.Invoke(2, true);

            this.DisplayMessage(TextProvider.GetValue("please_wait"), false);

            this.ErrorMessage = "";

            this.IsEnabledVerifyButton = false;

            try
            {
                // A still-live source from an earlier run is cancelled before it is replaced, so
                // only the newest run holds _accessCardCancellationTokenSource.
                if (this._accessCardCancellationTokenSource != null && !this._accessCardCancellationTokenSource.IsCancellationRequested)
                {
                    this.LoggerService.Info(Entities.Log.LogSeverity.info, Tag, string.Format("cancellation token is not null and requested. Cancelling it from update ui method"));
                    
                    this._accessCardCancellationTokenSource.Cancel();
                }

                this._accessCardCancellationTokenSource = new CancellationTokenSource();

                this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "getting accesscard policies");

                var policyOptions = await this.GetPolicyAsyncUI<AccessCardOptions>("accesscard");

                // Without a policy, no token list is fetched and no card read starts.
                if (policyOptions == null)
                {
                    this.ElementVisibilityChangeCallback?.Invoke(3, true);

                    return;
                }

                this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "getting accesscard token assignments");

                this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, string.Format("request - pinendpoing:{0} needpin:{1}", policyOptions.EnablePin, policyOptions.Required));

                var tokenList = await this.GetTokenAssignmentListAsyncUI(this.GetSelectedAuthmethodNameString().ToString());

                // A null token list skips both the dialogs and the card read, and the method ends
                // with IsBusy cleared.
                if (tokenList != null)
                {
                    // A token counts as enabled when its status is "ACTIVE" or it needs no
                    // activation, and as disabled when it is "INACTIVE" and needs activation. A
                    // token can fall in neither group. For example, ACTIVE,
                    // INACTIVE-needing-activation and PENDING-needing-activation give enabled 1
                    // and disabled 1, while an INACTIVE token needing no activation counts as
                    // enabled.
                    var enabledCount = tokenList.Where(i => (i.Status == "ACTIVE" || !i.SafeNeedActivation)).Count();

                    var disabledCount = tokenList.Where(i => (i.Status == "INACTIVE" && i.SafeNeedActivation)).Count();

                    // If any token is disabled, a Yes/No dialog appears. Its title and text depend
                    // on whether any token is enabled, and the partial text is formatted with
                    // enabledCount and then disabledCount. The dialog is not awaited, so the
                    // checks below run at once, and Yes later opens the feedback view.
                    if (disabledCount > 0)
                    {
                        this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "Inactive accesscard tokens found");

                        this.PlatformService.DisplayYesNoOnUI
                            (
                            enabledCount == 0 ? TextProvider.GetValue("token_inactive") : TextProvider.GetValue("tokens_inactive_partial"),
                            enabledCount == 0 ? TextProvider.GetValue("token_inactive_dialog_message") : String.Format(TextProvider.GetValue("tokens_inactive_partial_dialog_message"), enabledCount, disabledCount),
                            (OkClicked) =>
                            {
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
                    // With no enabled token, the card shows failure and the method stops. If some
                    // tokens are inactive, only the error text is set, because the dialog above
                    // already asked. If there are no tokens at all, the user is offered to
                    // register a first one.
                    if (enabledCount == 0)
                    {
                        this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "no active accesscards");

                        this.HardwareCardImage = "ic_card_membership_red";

                        this.HardwareResultSuccess = false;

                        this.IsEnabledVerifyButton = false;

                        this.IsBusy = false;

                        this.ElementVisibilityChangeCallback?.Invoke(3, true);

                        if (disabledCount > 0)
                        {
                            this.LoggerService.Info(Entities.Log.LogSeverity.report, this.Tag, "there are inactive accesscards");

                            this.ErrorMessage = TextProvider.GetValue("token_inactive");

                            return;
                        }
                        else
                        {
                            this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "asking to register new accesscard");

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

                                        this.OpenRegisterTokenView();
                                    }
                                    return;
                                },
                                "Yes",
                                "No"
                                );


                            return;
                        }
                    }

                    // This point is reached only with at least one enabled token.
                    this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "waiting for accesscard result");

                    // The CancellationToken is passed as the task's state object. The task ends
                    // with the card reader's result, or through TrySetCanceled in the logout
                    // handler or in the finally block.
                    TaskCompletionSource<string> source = new TaskCompletionSource<string>(this._accessCardCancellationTokenSource.Token);

                    // On logout while the hardware flag is set, the pending task is cancelled and
                    // the await lands in the TaskCanceledException catch. Otherwise only the token
                    // source is cancelled.
                    EventHandler eventHandler = (object sender, EventArgs e) =>
                    {
                        this.LoggerService.Info(Entities.Log.LogSeverity.info, Tag, "executed accesscard cancel event");

                        if(this.IsHardwareAuthentication)
                        {
                            this.LoggerService.Info(Entities.Log.LogSeverity.info, Tag, "util is waiting. cancelling task");

                            source.TrySetCanceled();
                        }
                        else
                        {
                            this.LoggerService.Info(Entities.Log.LogSeverity.info, Tag, "util is not any hardware authentication. canceling cancellation token");

                            this._accessCardCancellationTokenSource.Cancel();
                        }
                    };

                    // The handler is attached only for the length of the card wait, and the
                    // finally block removes it.
                    this.LogOutCompleted += eventHandler;

                    try
                    {
                        // The lambda captures the variable source, not its value. After the
                        // finally block sets source to null, a late card callback does nothing,
                        // and TrySetResult also ignores a second read. The uuid argument is not
                        // used.
                        this._accessCardService.GetNFCCardId((tagid, uuid) => source?.TrySetResult(tagid));

                        var tagId = await source.Task;

                        // The same tag id is passed for both of the first two arguments, together
                        // with the token list and the policy.
                        this.HandleAccessCardResult(tagId, tagId, tokenList, policyOptions);
                    }
                    catch(TaskCanceledException tce)
                    {
                        // Cancellation, whether from logout or from a newer run, is only logged
                        // here; no error text is set.
                        this.LoggerService.Info(Entities.Log.LogSeverity.report, this.Tag, "accessCard task canceled");
                    }
                    finally
                    {
                        this.LogOutCompleted -= eventHandler;

                        // The source is disposed and the field set to null, so the next run's
                        // check at the top sees null and does not cancel a disposed source.
                        this._accessCardCancellationTokenSource?.Dispose();

                        this._accessCardCancellationTokenSource = null;

                        source?.TrySetCanceled();

                        source = null;
                    }
                }
            }
            catch (Exception ex)
            {
                this.LoggerService.Error(this.Tag, ex);

                // Any other failure during setup shows one generic setup-error text. The finally
                // block below still clears IsBusy.
                this.ErrorMessage = TextProvider.GetValue("error_when_setup_auth");
            }
            finally
            {
                this.IsBusy = false;
            }
        }

        /// <summary>
        /// Prepares the FIDO2 method. It loads the "u2f" policy into the standby registration
        /// request, fetches the token assignments for this device id, and counts enabled and
        /// disabled tokens as the access-card setup does. It then lists the attached keys and asks
        /// one for a connection credential. After the try, and only if FIDO2 is still selected and
        /// no no-device error was set, it updates the card, opens the PIN view for a new device, or
        /// continues login by itself in self-authentication.
        /// </summary>
        private async Task SetUpFido2Async()
        {
            this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "FidoU2F UI update start");

            this.IsBusy = true;

            // The previous credential is cleared first, so the NEW_DEVICE check after the try
            // never sees a credential from an earlier run.
            this._fidoCredential = null;

            this.IsHardwareAuthentication = true;

            this.ImageCardTitle = "USB Security Key";

            this.HardwareCardImage = "ic_security_black";

            this.DisplayMessage(TextProvider.GetValue("please_wait"), false);

            this.ElementVisibilityChangeCallback?.Invoke(2, true);

            this.ErrorMessage = "";

            this.IsEnabledVerifyButton = false;

            try
            {
                if (this._fidoCancellationTokenSource != null && !this._fidoCancellationTokenSource.IsCancellationRequested)
                {
                    this.LoggerService.Info(Entities.Log.LogSeverity.info, Tag, string.Format("cancellation token is not null and requested. cancelling it from update ui method"));
                    
                    this._fidoCancellationTokenSource.Cancel();
                }

                // The local fidoTokenSource keeps this run's source even after a newer run
                // replaces the field, so the cancellation checks below test the right run.
                var fidoTokenSource = this._fidoCancellationTokenSource = new CancellationTokenSource();

                this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "getting fido policies");

                var policyOptions = await this.GetPolicyAsyncUI<FidoU2FOptions>("u2f");

                if (policyOptions == null)
                {
                    HardwareCardImage = "ic_security_red";

                    this.ElementVisibilityChangeCallback?.Invoke(3, true);

                    return;
                }

                // The policy fills the standby registration request: activation-code settings and
                // minimum PIN length come from the policy, while RequirePin is always false here.
                this._standByTokenRegisterRequest.RequestActivationCode = policyOptions.RequestActivationCode;

                this._standByTokenRegisterRequest.ActivationCodeContactInfo = policyOptions.ContactInfo;

                // With LockToDomain, the original SSO URL serves both as the request's SsoUrl and
                // as the endpoint sent to the key; otherwise both are empty strings.
                var endPointURL = this._standByTokenRegisterRequest.SsoUrl = policyOptions.LockToDomain ? this._authcParameter.OriginalSsoUrl : "";

                this._standByTokenRegisterRequest.RequirePin = false;

                this._standByTokenRegisterRequest.MinPinLength = policyOptions.PinMinLen;

                this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "getting fido token assignments");

                // The device id is passed as the third argument and the second is null, unlike the
                // access-card call, which passes only the method name.
                var tokenList = await this.GetTokenAssignmentListAsyncUI(this.GetSelectedAuthmethodNameString().ToString(), null, this.PlatformService.GetDeviceId());

                 if (tokenList != null)
                {
                    // This uses the same enabled and disabled rule as the access-card setup; a
                    // null list skips straight to the post-step after the try.
                    var enabledCount = tokenList.Where(i => (i.Status == "ACTIVE" || !i.SafeNeedActivation)).Count();

                    var disabledCount = tokenList.Where(i => (i.Status == "INACTIVE" && i.SafeNeedActivation)).Count();

                    if (disabledCount > 0)
                    {
                        this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "Inactive fido tokens found");

                        this.PlatformService.DisplayYesNoOnUI
                            (
                            enabledCount == 0 ? TextProvider.GetValue("token_inactive") : TextProvider.GetValue("tokens_inactive_partial"),
                            enabledCount == 0 ?  TextProvider.GetValue("token_inactive_dialog_message") : String.Format(TextProvider.GetValue("tokens_inactive_partial_dialog_message"), enabledCount, disabledCount),
                            (OkClicked) =>
                            {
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

                    // With no enabled token, the method returns from inside the try. The post-step
                    // after the finally is therefore skipped, and the card stays red with
                    // verification disabled.
                    if (enabledCount == 0)
                    {
                        this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "no active fido tokens");

                        this.HardwareCardImage = "ic_security_red";

                        this.HardwareResultSuccess = false;

                        this.IsEnabledVerifyButton = false;

                        this.IsBusy = false;

                        this.ElementVisibilityChangeCallback?.Invoke(3, true);

                        if (disabledCount > 0)
                        {
                            this.LoggerService.Info(Entities.Log.LogSeverity.report, this.Tag, "there are inactive fido tokens");

                            this.ErrorMessage = TextProvider.GetValue("token_inactive");

                            return;
                        }
                        else
                        {
                            this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "asking to register new fido token");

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

                                        this.OpenRegisterTokenView();
                                    }
                                    return;
                                },
                                "Yes",
                                "No"
                                );


                            return;
                        }
                    }

                    // The key list is copied entry by entry into a local dictionary, and its size
                    // decides below whether a credential is requested.
                    var deviceList = new Dictionary<string, string>();

                    var fido = DeviceServiceSelector.GetFido2();

                    var fidoResult = await fido.GetDevices(fidoTokenSource.Token).ConfigureAwait(true);

                    foreach (var key in fidoResult.DeviceList.Keys)
                    {
                        deviceList[key] = fidoResult.DeviceList[key];
                    }

                    this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, string.Format("getting fido response device counts: {0}", deviceList.Count));

                    // A credential is requested only when at least one key is attached and this
                    // run has not been cancelled.
                    if (deviceList.Count > 0 && !fidoTokenSource.IsCancellationRequested)
                    {
                        this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "getting fido credential from device");

                        // The two delegates hand the platform's decrypt and encrypt to the FIDO
                        // service. The status callback acts only on NO_DEVICE: it shows the
                        // no-device warning on the main thread and clears the error text, and
                        // every other code is ignored.
                        var ConnectData = await fido.GetConnectionCredential<U2FConnectResult>(endPointURL, this._authcParameter.Sid, fidoTokenSource.Token,
                            (value) => { return this.PlatformService.GetDecryptDataForPlatform(value); },
                            (value) => { return this.PlatformService.GetEncryptDataForPlatform(value); },
                            (response_code, message) =>
                            {
                                if(response_code != U2fResult.NO_DEVICE)
                                {
                                    return;
                                }

                                this.PlatformService.InvokeOnMainThread(() =>
                                {
                                    this.DisplayMessage(TextProvider.GetValue("no_device_warning"), false);

                                    this.ErrorMessage = "";
                                });

                                return;
                            }).ConfigureAwait(true);

                        // The key may answer after this run was cancelled, e.g. by a newer run. The
                        // answer is dropped and the field is cleared unless a newer run holds it.
                        if (fidoTokenSource.IsCancellationRequested)
                        {
                            Interlocked.CompareExchange(ref this._fidoCancellationTokenSource, null, fidoTokenSource);

                            this.LoggerService.Info(Entities.Log.LogSeverity.report, this.Tag, "fido u2f cancel requested");

                            return;
                        }

                        // On success the credential is stored and verification enabled. A
                        // NEW_DEVICE failure still stores the credential, so the post-step can
                        // detect the new device. Any other failure shows the key's message, or a
                        // default text when that is empty.
                        if (ConnectData.Success)
                        {
                            this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, string.Format("got fido credential from device succeeded"));

                            this._fidoCredential = ConnectData;

                            this.HardwareResultSuccess = true;

                            this.IsEnabledVerifyButton = true;

                            this.ErrorMessage = "";
                        }
                        else
                        {
                            if(ConnectData.ResultCode == U2fResult.NEW_DEVICE)
                            {
                                this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "got fido credential from device but it's new device");

                                this._fidoCredential = ConnectData;

                                this.TryAgainVisible = true;

                                this.HardwareResultSuccess = false;

                                this.ErrorMessage = "This is a new device";

                                this.IsEnabledVerifyButton = false;
                            }
                            else
                            {
                                this.ErrorMessage = string.IsNullOrEmpty(ConnectData.ErrorMessage) ? TextProvider.GetValue("getting_fido_credential_failed") : ConnectData.ErrorMessage;

                                this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag,  string.Format("getting fido credential from device failed. \nresponse code: {0}\ndata: {1}\nmessage: {2}", ConnectData.ResultCode, ConnectData.DeviceHash, this.ErrorMessage));

                                this.TryAgainVisible = true;

                                this.HardwareResultSuccess = false;

                                this.IsEnabledVerifyButton = false;
                            }
                        }
                    }
                    else
                    {
                        this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "no device foud");

                        // The text key depends on IsFIDODevice, and the same key is compared after
                        // the try to stop the post-step early.
                        this.ErrorMessage = TextProvider.GetValue(this.IsFIDODevice ? "no_device_mac":"no_device");

                        this.TryAgainVisible = true;

                        this.HardwareResultSuccess = false;

                        this.IsEnabledVerifyButton = false;
                    }
                }
            }
            catch (Exception ex)
            {
                this.LoggerService.Error(this.Tag, ex);

                this.ErrorMessage = TextProvider.GetValue("error_when_setup_auth");
            }
            finally
            {
                this.IsBusy = false;
            }

            // This post-step runs after the finally has cleared IsBusy. If the user switched to
            // another method in the meantime, the UI is left as it is.
            if (_selectedAuthMethod?.Name != AuthMethodEnum.FIDO2)
            {
                this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "got fido device but not active auth method");

                return;
            }

            // The no-device case ends here so that its message is not replaced by the tap-key
            // prompt.
            if(!string.IsNullOrEmpty(this.ErrorMessage) && this.ErrorMessage == TextProvider.GetValue(this.IsFIDODevice ? "no_device_mac":"no_device"))
            {
                this.LoggerService.Info(0, this.Tag, "error message is set");
                return;
            }

            this.DisplayMessage(TextProvider.GetValue("please_tap_sec_key"), false);

            this.TryAgainVisible = true;

            this.IsBusy = true;

            this.ElementVisibilityChangeCallback?.Invoke(3, true);

            // The card turns green only if a key returned a successful credential in this run.
            this.HardwareCardImage = this.HardwareResultSuccess ? "ic_security_green" : "ic_security_red";

            this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, string.Format("fido credential is valid: {0}", this.HardwareResultSuccess));

            // For a NEW_DEVICE credential: a success enables verification. With no verified PIN
            // yet, the card is flagged as new and the FIDO PIN view is opened through the message
            // center. With a verified PIN already, the card is only flagged as new.
            if (this._fidoCredential?.ResultCode == U2fResult.NEW_DEVICE)
            {
                if(this.HardwareResultSuccess)
                {
                    this.IsEnabledVerifyButton = true;
                }
                else if(string.IsNullOrEmpty(this._verifiedFidoPin))
                {
                    this.IsEnabledVerifyButton = false;

                    this._fidoIsNewCard = true;

                    DependencyResolver.Resolve<IMessageCenter>().Send(new AuthenticationViewActionMessage(AuthenticationViewsEnum.hid_Fido_pin, AuthenticationViewAction.Open));
                }
                else
                {
                    this.IsEnabledVerifyButton = false;

                    this._fidoIsNewCard = true;
                }

                this.IsBusy = false;

                this.ElementVisibilityChangeCallback?.Invoke(3, true);
            }
            else
            {
                // Otherwise verification follows the key result, and in self-authentication a
                // successful read continues the login at once through the command.
                this.IsEnabledVerifyButton = this.HardwareResultSuccess;

                if(this.IsSelfAuthentication && this.IsEnabledVerifyButton)
                {
                    this.ContinueWithLoginCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// Prepares the hardware-id method with the same policy, request and token steps as FIDO2
        /// setup. It then awaits a task completion source that holds the key's assertion result,
        /// while a logout handler can stop the key's hardware wait and cancel the task. After the
        /// try, and only if HARDWARE_ID is still selected, the card and verify button are updated;
        /// unlike FIDO2 setup, no PIN view is opened.
        /// </summary>
        private async Task SetUpHardwareIDAsync()
        {
            this.LoggerService.Info(Entities.Log.LogSeverity.info, Tag, "HardwareID UI update start");

            this.IsBusy = true;

            this._fidoCredential = null;

            this.IsHardwareAuthentication = true;

            this.ImageCardTitle = "USB Security Key";

            this.HardwareCardImage = "ic_security_black";

            this.DisplayMessage(TextProvider.GetValue("please_wait"), false);

            this.ElementVisibilityChangeCallback?.Invoke(2, true);

            this.ErrorMessage = "";

            this.IsEnabledVerifyButton = false;

            try
            {
                if (this._fidoCancellationTokenSource != null && !this._fidoCancellationTokenSource.IsCancellationRequested)
                {
                    LoggerService.Info(Entities.Log.LogSeverity.info, Tag, string.Format("cancellation token is not null and requested. cancelling it from update ui method"));
                    
                    this._fidoCancellationTokenSource.Cancel();
                }

                this._fidoCancellationTokenSource = new CancellationTokenSource();

                this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "getting fido policies");

                var policyOptions = await this.GetPolicyAsyncUI<FidoU2FOptions>("u2f");

                if (policyOptions == null)
                {
                    HardwareCardImage = "ic_security_red";

                    this.ElementVisibilityChangeCallback?.Invoke(3, true);

                    return;
                }

                this._standByTokenRegisterRequest.RequestActivationCode = policyOptions.RequestActivationCode;

                this._standByTokenRegisterRequest.ActivationCodeContactInfo = policyOptions.ContactInfo;

                var endPointURL = this._standByTokenRegisterRequest.SsoUrl = policyOptions.LockToDomain ? this._authcParameter.OriginalSsoUrl : "";

                this._standByTokenRegisterRequest.RequirePin = false;

                this._standByTokenRegisterRequest.MinPinLength = policyOptions.PinMinLen;

                this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "getting fido token assignments");

                var tokenList = await this.GetTokenAssignmentListAsyncUI(this.GetSelectedAuthmethodNameString().ToString(), null, this.PlatformService.GetDeviceId());

                // Unlike FIDO2 setup, an empty list is treated the same as a null one. Everything
                // is skipped, including the register-first-token dialog, and the post-step still
                // runs.
                if (tokenList != null && tokenList.Any())
                {
                    var enabledCount = tokenList.Where(i => (i.Status == "ACTIVE" || !i.SafeNeedActivation)).Count();

                    var disabledCount = tokenList.Where(i => (i.Status == "INACTIVE" && i.SafeNeedActivation)).Count();

                    if (disabledCount > 0)
                    {
                        this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "Inactive fido tokens found");

                        this.PlatformService.DisplayYesNoOnUI
                            (
                            enabledCount == 0 ? TextProvider.GetValue("token_inactive") : TextProvider.GetValue("tokens_inactive_partial"),
                            enabledCount == 0 ?  TextProvider.GetValue("token_inactive_dialog_message") : String.Format(TextProvider.GetValue("tokens_inactive_partial_dialog_message"), enabledCount, disabledCount),
                            (OkClicked) =>
                            {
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

                    if (enabledCount == 0)
                    {
                        this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "no active fido tokens");

                        this.HardwareCardImage = "ic_security_red";

                        this.HardwareResultSuccess = false;

                        this.IsEnabledVerifyButton = false;

                        this.IsBusy = false;

                        this.ElementVisibilityChangeCallback?.Invoke(3, true);

                        if (disabledCount > 0)
                        {
                            this.LoggerService.Info(Entities.Log.LogSeverity.report, this.Tag, "there are inactive fido tokens");

                            this.ErrorMessage = TextProvider.GetValue("token_inactive");

                            return;
                        }
                        else
                        {
                            this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "asking to register new fido token");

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

                                        this.OpenRegisterTokenView();
                                    }
                                    return;
                                },
                                "Yes",
                                "No"
                                );


                            return;
                        }
                    }

                    this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "getting fido credential from device");

                    // As with the access card, the cancellation token is passed as the task's
                    // state object.
                    TaskCompletionSource<DeviceAssertionServiceResult> source = new TaskCompletionSource<DeviceAssertionServiceResult>(this._fidoCancellationTokenSource.Token);

                    var fido = DeviceServiceSelector.GetFido2();

                    // On logout while the hardware flag is set, the key's wait is stopped through
                    // CancelWaitingForHardware and the task cancelled; otherwise only the token
                    // source is cancelled.
                    EventHandler eventHandler = (object sender, EventArgs e) =>
                    {
                        this.LoggerService.Info(Entities.Log.LogSeverity.info, Tag, "executed fido2 cancel event");

                        if(this.IsHardwareAuthentication)
                        {
                            this.LoggerService.Info(Entities.Log.LogSeverity.info, Tag, "util is waiting. cancelling task");

                            fido.CancelWaitingForHardware();

                            source.TrySetCanceled();
                        }
                        else
                        {
                            this.LoggerService.Info(Entities.Log.LogSeverity.info, Tag, "util is not any hardware authentication. canceling cancellation token");

                            this._fidoCancellationTokenSource.Cancel();
                        }
                    };

                    this.LogOutCompleted += eventHandler;

                    try
                    {
                        var ConnectData = await source.Task;

                        // A cancelled run drops the key result, clears the field and returns
                        // before any UI state is set. The finally and the post-step still run.
                        if (this._fidoCancellationTokenSource.IsCancellationRequested)
                        {
                            this._fidoCancellationTokenSource = null;

                            this.LoggerService.Info(Entities.Log.LogSeverity.report, this.Tag, "fido2 cancel requested");

                            return;
                        }

                        // There is no NEW_DEVICE branch here. A failed result only shows the key's
                        // message or the default text and offers a retry.
                        if (ConnectData.Succeeded)
                        {
                            this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, "got fido credential from device succeeded");

                            this._fidoCredential= ConnectData;

                            this.HardwareResultSuccess = true;

                            this.IsEnabledVerifyButton = true;

                            this.ErrorMessage = "";
                        }
                        else
                        {
                            this.ErrorMessage = string.IsNullOrEmpty(ConnectData.ErrorMessage) ? TextProvider.GetValue("getting_fido_credential_failed") : ConnectData.ErrorMessage;

                            this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, string.Format("getting fido credential from device failed. \nresponse code: {0}\ndata: {1}\nmessage: {2}", ConnectData.ResultCode, ConnectData.DeviceHash, this.ErrorMessage));

                            this.TryAgainVisible = true;

                            this.HardwareResultSuccess = false;

                            this.IsEnabledVerifyButton = false;
                        }
                    }
                    catch(TaskCanceledException tce)
                    {
                        // Cancellation is only logged, so the credential stays null and the
                        // post-step shows failure.
                        this.LoggerService.Info(Entities.Log.LogSeverity.report, this.Tag, "fido token task canceled");
                    }
                    finally
                    {
                        this.LogOutCompleted -= eventHandler;

                        // The field is set to null here without disposing the source, and the
                        // pending task is cancelled if it has not already ended.
                        this._fidoCancellationTokenSource = null;

                        source?.TrySetCanceled();

                        source = null;
                    }
                }
            }
            catch (Exception ex)
            {
                this.LoggerService.Error(this.Tag, ex);

                this.ErrorMessage = TextProvider.GetValue("error_when_setup_auth");
            }
            finally
            {
                this.IsBusy = false;
            }

            if (_selectedAuthMethod?.Name != AuthMethodEnum.HARDWARE_ID)
            {
                this.LoggerService.Info(Entities.Log.LogSeverity.info, Tag, "It's not active authentication method. but device exist");

                return;
            }

            this.DisplayMessage(TextProvider.GetValue("please_tap_sec_key"), false);

            this.TryAgainVisible = true;

            this.IsBusy = true;

            this.ElementVisibilityChangeCallback?.Invoke(3, true);

            this.HardwareCardImage = this.HardwareResultSuccess ? "ic_security_green" : "ic_security_red";

            this.LoggerService.Info(Entities.Log.LogSeverity.info, this.Tag, string.Format("fido credential is valid: {0}", this.HardwareResultSuccess));

            // A NEW_DEVICE credential only decides the button: success enables it, and failure
            // flags the card as new, after which IsBusy is cleared again.
            if (this._fidoCredential?.ResultCode == U2fResult.NEW_DEVICE)
            {
                if (this.HardwareResultSuccess)
                {
                    this.IsEnabledVerifyButton = true;
                }
                else
                {
                    this.IsEnabledVerifyButton = false;

                    this._fidoIsNewCard = true;
                }

                this.IsBusy = false;

                this.ElementVisibilityChangeCallback?.Invoke(3, true);
            }
            else
            {
                // In self-authentication a successful read starts the login right away and the
                // button stays disabled; otherwise the button follows the read result.
                if (this.IsSelfAuthentication && this.HardwareResultSuccess)
                {
                    this.ContinueWithLoginCommand.Execute(null);
                    this.IsEnabledVerifyButton = false;
                }
                else
                {
                    this.IsEnabledVerifyButton = this.HardwareResultSuccess;
                }
            }
        }

        /// <summary>
        /// Sends a step-up verification for the selected method. It builds a validation request
        /// with org, app and session id, and fills in result code, data and PIN from that method's
        /// stored credential. For push, FIDO2, access card, HID, hardware id and
        /// challenge-response, a missing credential returns before any request is sent. Methods
        /// without a case send only org, app and session id. Exceptions are caught and dropped, so
        /// callers of this async void method see none.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public async void DoVerifyStepUp()
        {
            // LoadApp supplies the org and app names that the server uses to match the request.
            var AppInfo = this.LoadApp();

            var registerCredentialRequest = new TokenValidationRequest() { OrgName = AppInfo.OrgName, AppName = AppInfo.AppName, SessionId = this._authcParameter.Sid };

            try
            {
                switch(this._selectedAuthMethod.Name)
                {
                    case AuthMethodEnum.push:
                        {
                            if (this.PushCredential == null)
                            {
                                return;
                            }

                            registerCredentialRequest.ResultCode = this.PushCredential.VerifyResult.Response.ResultCode;

                            registerCredentialRequest.Data = this.PushCredential.VerifyResult.Response.Data;

                            registerCredentialRequest.OtpPin = "";
                        }
                        break;
                    case AuthMethodEnum.AOATH:
                        {
                            var crypto = new CryptoManagerBase();

                            // For AOATH the OTP is sent twice: encrypted with the token-management
                            // key as Data, and as plain OtpPin. The property is cleared once it
                            // has been copied into the request.
                            registerCredentialRequest.Data = crypto.SaveEncrypt(this.OtpPin, TokenManagementStateController.KeyValue);
                            registerCredentialRequest.OtpPin = this.OtpPin;

                            this.OtpPin = "";
                        }
                        break;
                    case AuthMethodEnum.FIDO2:
                        {
                            if (this._fidoCredential == null)
                            {
                                return;
                            }

                            registerCredentialRequest.ResultCode = this._fidoCredential.ResultCode;

                            registerCredentialRequest.Data = this._fidoCredential.DeviceHash;

                            this.OtpPin = this._verifiedFidoPin;
                        }
                        break;
                    case AuthMethodEnum.ACCESS_CARD:
                        {
                            if (this._accessCardData == null)
                            {
                                return;
                            }

                            // An access card has no device result code, so NO_ERROR is sent with
                            // the stored card data.
                            registerCredentialRequest.ResultCode = U2fResult.NO_ERROR;

                            registerCredentialRequest.Data = this._accessCardData;

                            this.OtpPin = this._verifiedAccessCardPin;
                        }
                        break;
                    case AuthMethodEnum.PCDNA:
                        {
                            // HandlePCDNA fills the request itself for this method.
                            this.HandlePCDNA(registerCredentialRequest);
                        }
                        break;
                    case AuthMethodEnum.HID:
                        {
                            if (this._hidCredential == null)
                            {
                                return;
                            }

                            registerCredentialRequest.ResultCode = this._hidCredential.ResultCode;

                            registerCredentialRequest.Data = this._hidCredential.DeviceHash;

                            this.OtpPin = this._hidCredential.VerifiedPin;
                        }
                        break;
                    case AuthMethodEnum.HARDWARE_ID:
                        {
                            if (this._fidoCredential == null)
                            {
                                return;
                            }

                            registerCredentialRequest.ResultCode = this._fidoCredential.ResultCode;

                            registerCredentialRequest.Data = this._fidoCredential.DeviceHash;
                        }
                        break;
                    case AuthMethodEnum.CHALRESP:
                        {
                            if (this._challengeResponseServiceResult == null)
                            {
                                return;
                            }

                            // A null result code is sent as an empty string. Success, Data and
                            // Response are copied as they are.
                            registerCredentialRequest.ResultCode = this._challengeResponseServiceResult.ResultCode ?? string.Empty;

                            registerCredentialRequest.Success = this._challengeResponseServiceResult.Success;

                            registerCredentialRequest.Data = this._challengeResponseServiceResult.Data;

                            registerCredentialRequest.Response = this._challengeResponseServiceResult.Response;

                            this.OtpPin = this._challengeResponseServiceResult.OtpPin;
                        }
                        break;

                    default:
                        break;
                }

                this.IsImageRecognitionVisible = false;

                // The step-up id, not the session id, selects the step-up on the server.
                var result = await this._authenticationService.VerifyStepUp(this._authcParameter.StepUpId, registerCredentialRequest).ConfigureAwait(true);

                // A missing body or any nonzero Error counts as failure. A non-200 code gives a
                // network message, while a 200 gives the server's error or the token-verify-failed
                // text.
                if (result.Data == null || result.Data.Error != 0)
                {
                    this.IsHardwareAuthentication = true;

                    if (result.Code != 200)
                    {
                        this.DisplayMessage(TextProvider.GetNetworkErrorMessage(result.Code, result.ErrorMessage), true);
                    }
                    else
                    {
                        this.DisplayMessage(TextProvider.GetServerErrorMessage(result.Data?.Error, TextProvider.GetValue("token_verify_failed")), true);
                    }
                }
            }
            catch(Exception e)
            {

            }
        }

        /// <summary>
        /// Creates a first-time user. With autogeneration a random GUID becomes the username. At
        /// least five face images are collected, and a token assignment is created for the user and
        /// app. The method then waits for the org before clearing the error text. Exceptions are
        /// logged only.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public async void DoVerifyFirstTimeUser()
        {
            try
            {
                this.HardwareResultSuccess = false;

                if (this._autogenerateUsername)
                {
                    this._username = Guid.NewGuid().ToString();
                }

                // A missing credential, a missing image list or fewer than five images starts a
                // new capture; for example, four stored images trigger one.
                if (this._facesenseEnrolCredential == null || this._facesenseEnrolCredential.Images == null || this._facesenseEnrolCredential.Images.Count < 5)
                {
                    await this.GetSenseImagesAsync().ConfigureAwait(true);
                }

                // Create a token assignment
                var assignmentRequest = new TokenAssignmentRequest(this._username)
                {
                    AppName = this.AppInfo.AppName,
                    OrgName = this.AppInfo.OrgName
                };

                var result = await this._authenticationService.CreateTokenAssignment(assignmentRequest).ConfigureAwait(true);

                if (result.Data == null || result.Data.Error != 0)
                {
                    // The transport error message is preferred, and the server's ErrorMsg is used
                    // when that message is empty.
                    this.ErrorMessage = string.IsNullOrEmpty(result.ErrorMessage) ? result.Data.ErrorMsg : result.ErrorMessage;

                    return;
                }

                this.LoggerService.Info(Ralmefen.DNA.Base.Entities.Log.LogSeverity.report, "App", "First time user created");

                // The error text is cleared only after WaitForOrg completes, so a failure there
                // leaves the old text in place.
                await this.WaitForOrg(this.OrgName).ConfigureAwait(true);

                this.ErrorMessage = "";
            }
            catch (Exception ex)
            {
                this.LoggerService.Error("AppAuthVM", ex);
            }
        }

        /// <summary>
        /// Builds the face registration credential from the face detection service's captured
        /// actions. Each action's photo path goes through Base64ToString into the image list, in
        /// ActionList order. The current OtpPin and the app's org and app names are added. No
        /// awaits run, so the method completes synchronously.
        /// </summary>
        private async Task<FaceSenseRegisterCredential> GetFaceSenseRegisterCredentialAsync()
        {
            var images = new List<string>();

            this._faceDetectionService.ActionList.Each(i =>
            {
                images.Add(WebUtilities.Base64ToString(i.PhotoPath));
            });


            var registerCredential = new FaceSenseRegisterCredential();
            registerCredential.Images = images;
            registerCredential.Pin = this.OtpPin;
            registerCredential.OrgName = this.AppInfo.OrgName;
            registerCredential.AppName = this.AppInfo.AppName;



            return registerCredential;
        }

        /// <summary>
        /// Runs the verification for the selected method. Guards come first: no method, a busy
        /// view, or a hardware method without a successful read returns early. Otherwise
        /// _authcResult is reset and then set to the chosen Verify call's result. Location shares
        /// VerifyGeoFence with GeoFence. Exceptions, such as a null _selectedTokenAssignment in the
        /// bind-building cases, are logged only.
        /// </summary>
        private async System.Threading.Tasks.Task PerformAuthenticationAsync()
        {
            try
            {
                // The button is disabled first, so it also stays disabled after any early return.
                this.IsEnabledVerifyButton = false;

                // Check if selected an authentication method
                if (_selectedAuthMethod == null)
                {
                    return;
                }

                if (this.IsBusy == true)
                {
                    return;
                }

                // A hardware method needs a successful device read from its setup step before any
                // request is made.
                if (!this.HardwareResultSuccess && this.IsHardwareAuthentication)
                {
                    return;
                }

                // IsBusy set here also blocks a second call through the guard above while this one
                // is running.
                this.IsBusy = true;

                this.LoggerService.Info(Ralmefen.DNA.Base.Entities.Log.LogSeverity.info, this.Tag, $"Perform Verification");
                // Connect to web service to authenticate
                this._authcResult = null;

                ScanResult scanResult;

                switch (this._selectedAuthMethod.Name)
                {
                    case AuthMethodEnum.Face:
                        scanResult = new ScanResult();
                        scanResult.Binds = new List<IO.Swagger.Model.Bind>() { new IO.Swagger.Model.Bind(this._selectedTokenAssignment.Token.Id, true, AuthMethodEnum.Face.ToString(), this.OtpPin) };
                        this._authcResult = await this.VerifyFaceSense().ConfigureAwait(true);
                        break;
                    case AuthMethodEnum.GeoFence:
                        scanResult = new ScanResult();
                        scanResult.Binds = new List<IO.Swagger.Model.Bind>() { new IO.Swagger.Model.Bind(this._selectedTokenAssignment.Token.Id, true, AuthMethodEnum.GeoFence.ToString(), this.OtpPin) };
                        this._authcResult = await this.VerifyGeoFence().ConfigureAwait(true);
                        break;
                    case AuthMethodEnum.Iris:
                        scanResult = new ScanResult();
                        scanResult.Binds = new List<IO.Swagger.Model.Bind>() { new IO.Swagger.Model.Bind(this._selectedTokenAssignment.Token.Id, true, AuthMethodEnum.Iris.ToString(), this.OtpPin) };
                        this._authcResult = await this.VerifyEyeVerify().ConfigureAwait(true);
                        break;
                    case AuthMethodEnum.Location:
                        scanResult = new ScanResult();
                        scanResult.Binds = new List<IO.Swagger.Model.Bind>() { new IO.Swagger.Model.Bind(this._selectedTokenAssignment.Token.Id, true, AuthMethodEnum.Location.ToString(), this.OtpPin) };
                        this._authcResult = await this.VerifyGeoFence().ConfigureAwait(true);
                        break;
                    case AuthMethodEnum.push:
                        scanResult = new ScanResult();
                        // For push, the bind is built inside the callback from the value it
                        // receives: its assignment id and its token's SSO URL.
                        this._authcResult = await this.VerifyPush((value) => { scanResult.Binds = new List<IO.Swagger.Model.Bind>() { new IO.Swagger.Model.Bind(value.TokenAssignmentId, true, AuthMethodEnum.push.ToString(), this.OtpPin, value.Token.Srp.SsoUrl) }; }).ConfigureAwait(true);
                        break;
                    case AuthMethodEnum.DNAFlashCut:
                        // FlashCut uses the watch-token kind and sends the session id together
                        // with the paired device as the request's session.
                        scanResult = new ScanResult() { Kind = TokenKind.WatchToken };

                        var request = new FlashCutCodeRequest();
                        request.Sid = this._authcParameter.Sid;
                        request.Session = this._pairedDevice;

                        this._authcResult = await this.VerifyFlashCut(request).ConfigureAwait(true);
                        break;
                    case AuthMethodEnum.DNAThirdPartyCode:
                        // Third-party code builds no scan result and sends no bind.
                        this._authcResult = await this.VerifyThirdpartyCode().ConfigureAwait(true);
                        break;
                    case AuthMethodEnum.AOATH:
                        scanResult = new ScanResult();
                        scanResult.Binds = new List<IO.Swagger.Model.Bind>() { new IO.Swagger.Model.Bind(this._selectedTokenAssignment.Token.Id, true, AuthMethodEnum.AOATH.ToString(), this.OtpPin) };
                        this._authcResult = await this.VerifyAuthenticator().ConfigureAwait(true);
                        break;
                    case AuthMethodEnum.FIDO2:
                        scanResult = new ScanResult();
                        scanResult.Binds = new List<IO.Swagger.Model.Bind>() { new IO.Swagger.Model.Bind(this._selectedTokenAssignment.Token.Id, true, AuthMethodEnum.FIDO2.ToString(), this.OtpPin) };
                        this._authcResult = await this.VerifyFido().ConfigureAwait(true);
                        break;
                    case AuthMethodEnum.ACCESS_CARD:
                        scanResult = new ScanResult();
                        scanResult.Binds = new List<IO.Swagger.Model.Bind>() { new IO.Swagger.Model.Bind(this._selectedTokenAssignment.Token.Id, true, AuthMethodEnum.ACCESS_CARD.ToString(), this.OtpPin) };
                        this._authcResult = await this.VerifyAccessCard().ConfigureAwait(true);
                        break;
                    case AuthMethodEnum.PCDNA:
                        scanResult = new ScanResult();
                        scanResult.Binds = new List<IO.Swagger.Model.Bind>() { new IO.Swagger.Model.Bind(this._selectedTokenAssignment.Token.Id, true, AuthMethodEnum.PCDNA.ToString(), this.OtpPin) }; ;
                        this._authcResult = await this.VerifyPCDNA().ConfigureAwait(true);
                        break;
                    case AuthMethodEnum.HID:
                        scanResult = new ScanResult();
                        scanResult.Binds = new List<IO.Swagger.Model.Bind>() { new IO.Swagger.Model.Bind(this._selectedTokenAssignment.Token.Id, true, AuthMethodEnum.HID.ToString(), this.OtpPin) }; ;
                        this._authcResult = await this.VerifyHid().ConfigureAwait(true);
                        break;
                    case AuthMethodEnum.HARDWARE_ID:
                        scanResult = new ScanResult();
                        scanResult.Binds = new List<IO.Swagger.Model.Bind>() { new IO.Swagger.Model.Bind(this._selectedTokenAssignment.Token.Id, true, AuthMethodEnum.HARDWARE_ID.ToString(), this.OtpPin) }; ;
                        this._authcResult = await this.VerifyHardwareID().ConfigureAwait(true);
                        break;
                    case AuthMethodEnum.CHALRESP:
                        scanResult = new ScanResult();
                        scanResult.Binds = new List<IO.Swagger.Model.Bind>() { new IO.Swagger.Model.Bind(this._selectedTokenAssignment.Token.Id, true, AuthMethodEnum.CHALRESP.ToString(), this.OtpPin) }; ;
                        this._authcResult = await this.VerifyChallengeResponse().ConfigureAwait(true);
                        break;
                    default:
                        this._authcResult = null;
                        break;
                }
            }
            catch (Exception e)
            {
                this.LoggerService.Error(this.Tag, e);
            }
        }

        /// <summary>
        /// Moves on after a token is registered or chosen. For face sense, an existing face token's
        /// seal value becomes the OTP and login continues. With StatusAuth or a new method, login
        /// continues with the first matched assignment of the selected type. If there is none,
        /// nothing happens. Otherwise the view is reset and either the login view or an options
        /// alert is opened.
        /// </summary>
        private async void OpenRegisterView(bool isNewMethod, bool isFaceSense)
        {
            // Get authenticatio methods
            var assignmentsList = await this.GetAssignmentsAsync().ConfigureAwait(true);

            if (isFaceSense)
            {
                // A null assignment list gives null here, so the flow falls through to the checks
                // below.
                var faceSenseAssignment = assignmentsList?.FirstOrDefault(i => i.Token.TokenType == TokenKind.FaceToken);

                if (faceSenseAssignment != null)
                {
                    this.OtpPin = faceSenseAssignment.Token.Srp.Seal.Value;

                    this.ContinueWithLogin(faceSenseAssignment);

                    return;
                }
            }

            if (this._authcParameter.StatusAuth || isNewMethod)
            {
                // Skip straight to the login with this authentication method
                var assignment = this._matchedAssignments?.FirstOrDefault(i => i.Token.TokenType == _selectedAuthMethod.Name);

                if (assignment != null)
                {
                    this.ContinueWithLogin(assignment);
                }
            }
            else
            {
                this.LoggerService.Info(Ralmefen.DNA.Base.Entities.Log.LogSeverity.report, "", "Open Auth Method View:");
                // Logs the matched token types joined with commas, for example "Face,FIDO2", or an
                // empty string when there are none.
                this.LoggerService.Info(Ralmefen.DNA.Base.Entities.Log.LogSeverity.report, "", this._matchedAssignments == null ? "" : string.Join(",", this._matchedAssignments.Select(i => i.Token.TokenType).ToList()));

                ResetView();

                if (this.IsFaceSense)
                {
                    this.ShowSuccessVisible = false;
                    this.SetErrorMessage(GetValue("verify_token_success_message"), false);
                    this.ResultImageVisible = false;
                    this.OpenLoginView();
                }
                else
                {
                    // The alert's result is compared with the literal "Add new token" to open
                    // registration. Any other non-blank result refreshes the web view, and a blank
                    // result does nothing.
                    this.PlatformService.DisplayOptionsAlert("", "", (result) =>
                      {
                          if (result == "Add new token")
                          {
                              this.OpenRegisterTokenView();
                          }
                          else if (!string.IsNullOrWhiteSpace(result))
                          {
                              this.RefreshWebView();
                          }
                      }, GetValue("add_new_token_action"));
                }
            }
        }

        /// <summary>
        /// Refreshes the session with session id, user id and company public key. On success it
        /// replaces the stored refresh result, rebuilds the method buttons, reloads the SSO URL,
        /// resets the view and checks the authentication type again. An unsuccessful response
        /// returns silently, while an exception shows the refresh error. The finally block always
        /// invokes completeCallback, even after the early return.
        /// </summary>
        private async void DoRefresh(Action completeCallback)
        {
            var publicKey = "";

            // If _authcParameter is null, the key stays an empty string. The refresh call below
            // then throws, and the outer catch shows the refresh error.
            try { publicKey = this._authcParameter.CompanyPublicKey; }
            catch (NullReferenceException) {/*Just ignore if null*/}

            try
            {
                var result = await this._refreshApiProxy.Refresh(this._authcParameter.Sid, this._authcParameter.Uid, publicKey).ConfigureAwait(true);

                // Null data, any error message or a code other than 200 counts as failure, and the
                // method ends with no message.
                if (result?.Data == null || result.ErrorMessage != null || result.Code != 200)
                {
                    return;
                }

                // IsBusy is set only after a successful response, and the finally block clears it.
                this.IsBusy = true;

                this._authcParameter.RefreshResult = result.Data; // Replace the refresh result with new one

                this.CreateDeviceAuthenticationButtons(); // Update authmethod buttons

                this.LoadWebView(this._authcParameter.SsoUrl); // Request the SSO URL, this will not SYNC

                this.LoggerService.Trace(Service.Logging.Log.LogSeverity.report, this.Tag, $"URL Loaded2");

                this.ResetView(); // Reset the login view

                this.LoggerService.Trace(Service.Logging.Log.LogSeverity.report, this.Tag, $"Refresh Success");

                // The instant-login flag from the parameters is passed on when checking the
                // authentication type again.
                this.CheckAuthenticationType(this._authcParameter.InstantLogin);
            }
            catch
            {
                this.LoggerService.Trace(Service.Logging.Log.LogSeverity.error, this.Tag, $"Refresh Failed");

                this.SetError(TextProvider.GetValue("refresh_error_message"));
            }
            finally
            {
                this.IsBusy = false;

                completeCallback?.Invoke();
            }
        }
    }
}
