// Left out of the build (see README): second copies of jobs that AppAuthenticationViewModel.DevicePass.cs builds
// (device print: SetUpDevicePassAsync; face capture finished: DoVerifyTrain).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Exceptions;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ralmefen.DNA.Base.ViewModels
{
    using Ralmefen.DNA.Base.Interfaces;
    using global::IO.Swagger.Model;

    public partial class AppAuthenticationViewModel : BaseViewModel
    {
        /// <summary>
        /// Prepares the device-print method in one pass: it reads the device print, resolves the
        /// device id, and picks a token assignment. It then either reveals the password entry
        /// (master or SSL master) or sends the print to the server at once. IsBusy stays true for
        /// the whole run, and the finally block clears it on every exit, including the early
        /// returns.
        /// </summary>
        private async Task UpdateUIForDevicePrintAsyncUI()
        {
            ElementVisibilityChangeCallback?.Invoke(2, true);
            try
            {
                LoggerService.Info(Tag, $"Updating UI for DevicePrint {_selectedAuthMethod.Name}");
                IsBusy = true;
                bool hardwareResult;
                // Only the returned print is kept, in _devicePrint; the hardware outcome reported
                // through hardwareResult is not read later in this method.
                _devicePrint = PlatformService.TryDevicePrint(out hardwareResult);

                var runtimeSettingsService = ServiceContainer.Resolve<IRuntimeSettingService>();
                // The setting is lowered before it is compared, so "True" and "TRUE" also choose
                // the DROID99 id source. A missing setting gives null, which falls back to
                // GetDeviceId.
                _deviceId = runtimeSettingsService.GetSettingsByName(DnaArgsConstants.IS_DROID99)?.ToLower() == "true"
                    ? PlatformService.GetDROID99DeviceId()
                    : PlatformService.GetDeviceId();

                if (string.IsNullOrEmpty(_deviceId))
                {
                    LoggerService.Error(Tag, $"DEVICEID is NULL");
                    // A placeholder text replaces an empty id, so later steps never see a null or
                    // empty _deviceId.
                    _deviceId = TextProvider.GetValue("device_id_not_available");
                }

                var tokenToUse = _selectedTokenAssignment;
                // With no assignment chosen yet, the first assignment whose token product equals
                // the selected method's name string is used, and assignments with a null product
                // are skipped. For example, with products A and B and a method name of B, the B
                // assignment is taken.
                if (_selectedTokenAssignment == null && TokenAssignments.Count > 0 &&
                    TokenAssignments.Any(i => i.Token.Product != null && i.Token.Product == GetSelectedAuthmethodNameString()))
                {
                    tokenToUse = TokenAssignments.FirstOrDefault(i => i.Token.Product != null && i.Token.Product == GetSelectedAuthmethodNameString());
                    LoggerService.Info(Tag, $"_selectedTokenAssignment is NULL but found a mobile token {tokenToUse?.Id} so will use that");
                }
                // With no assignment at all, the flow stops here and shows the token-not-found
                // text. Nothing is sent to the server.
                if (tokenToUse == null)
                {
                    ErrorMessage=TextProvider.GetValue("token_assignment_not_found");
                    LoggerService.Error(Tag, $"_selectedTokenAssignment is NULL");
                    DisplayErrorForAuthMethodInitiate(2,ErrorMessage);
                    return;
                }

                // In master or SSL master mode this method only reveals the password entry and
                // sends nothing. Verification then waits for user input, and the verify button is
                // enabled below.
                if (_requiresMaster || IsSslMaster)
                {
                    IsPasswordVisible = true;
                }
                else // PCDNA
                {
                    var credentials = GetDevicePrintCredentials();
                    if (credentials == null)
                    {
                        LoggerService.Error(Tag, $"Device print credential Cannot be null");
                        DisplayErrorForAuthMethodInitiate(2, ErrorMessage);
                        return;
                    }

                    // The method's enum name is sent as text together with the device-print
                    // credentials.
                    var response = await _authenticationService.VerifyDevicePrintAsync(_selectedAuthMethod.Name.ToString(), credentials).ConfigureAwait(true);
                    // Only HTTP 200 counts as success. A ClientMessage from the server is shown
                    // instead of the installation-done text. Either way, the view then closes
                    // through CloseOnVerificationSuccess.
                    if (response?.Code == (int)HttpStatusCode.OK)
                    {
                        if (!string.IsNullOrEmpty(response.Data?.ClientMessage))
                        {
                            DisplayMessage(response.Data.ClientMessage);
                        }
                        else
                        {
                            DisplayMessage(TextProvider.GetValue("dna_installation_done"));
                            // The earlier error text is cleared only on the default-message path.
                            ErrorMessage = string.Empty; 
                            ElementVisibilityChangeCallback?.Invoke(9, false);
                        }
                        LoggerService.Info(Tag, string.Format("devicePrint result is {0} ", response.Data));
                        LoggerService.Info(Tag, string.Format("devicePrint authentication request id {0} ", _authcParameter.Sid));
                        CloseOnVerificationSuccess?.Invoke();
                    }
                    else
                    {
                        LoggerService.DebugDna(Tag, "response code not 200. On error");
                        DisplayErrorForAuthMethodInitiate(2, TextProvider.GetServerErrorMessage(response.Data.Error, TextProvider.GetValue("verification_failed")));
                    }
                }
                // enable verifying choice, api call will hanlde the parameter later
                IsEnabledVerifyButton = true;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the service call, is logged and its message
                // shown through the same initiate-error display; the verify button is then not
                // enabled.
                LoggerService.DebugDna(Tag, ex.ToString());
                DisplayErrorForAuthMethodInitiate(2, ex.Message);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Runs once face photos are captured. In training mode the photos are registered to the
        /// FPR token; otherwise they authenticate the user, and a check-in confirms the result. The
        /// camera is stopped and IsBusy cleared whatever happens. The callback, if one is given,
        /// runs on the UI thread after the long-running work returns.
        /// </summary>
        private async void PhotosCompleted(Action callback)
        {
            // Without authentication parameters there is no session id for either path, so nothing
            // runs and the callback is not invoked.
            if (_authcParameter == null)
            {
                this.LoggerService.Error(this.Tag, "photoscompleted, _authcParameters == null");
                return;
            }
            await LongEventHandlerAsync(
                async () => {
                    try
                    {
                        var proveIdentityResult = false;
                        if (_isTrainingMode)
                        {
                            // If device is used for user registration, checkin call needs to called by the client to notify AIR server device is no longer in the phase of taining
                            await _authenticationService.CheckInProgressUsingAsync(_authcParameter.Sid).ConfigureAwait(true);
                            // A null credential ends the work with no message, but the finally
                            // block still stops the camera.
                            var credential = await GetFaceSenseRegisterCredentialAsync().ConfigureAwait(true);
                            if (credential == null)
                            {
                                return;
                            }
                            // autopass=true 
                            // no call to proveIdentity after update the token training
                            var result = await _authenticationService.UpdateFprTokenAsync(credential, _selectedAuthMethod.Name.ToString(), autopass: true).ConfigureAwait(true);
                            // A non-200 code gives a network message, a 200 with error data gives
                            // the server's error and message, and a 200 with no data gives a
                            // generic update error. In every case proveIdentityResult stays false,
                            // and the return skips the success and failure displays.
                            if (result.Data == null || result.Data.Error != null)
                            {
                                if (result.Code != (int)HttpStatusCode.OK)
                                {
                                    ErrorMessage = TextProvider.GetNetworkErrorMessage(result.Code, result.ErrorMessage);
                                }
                                else if (result.Data != null)
                                {
                                    ErrorMessage = TextProvider.GetServerErrorMessage(result.Data.Error, result.Data.Message);
                                }
                                else
                                {
                                    ErrorMessage = TextProvider.GetValue("error_in_updating_FPRtoken_on_server");
                                }
                                LoggerService.Error(Tag, ErrorMessage);
                                return;
                            }
                            // Because autopass is set, the token update itself counts as proof of
                            // identity. Token refreshing starts only after a successful update.
                            proveIdentityResult = true;
                            StartTokenRefreshingProcess();
                        }
                        else
                        {
                            var credential = await GetFaceSenseCredentialAsync().ConfigureAwait(true);
                            if (credential == null)
                            {
                                return;
                            }
                            // Success takes two steps: authentication must return true, and then
                            // the check-in must return true as well. If either returns false, the
                            // user-not-identified message is shown.
                            proveIdentityResult = await _authenticationService.AuthenticateAsync(_authcParameter, credential).ConfigureAwait(true);
                            // call proveIdentityCheckin right after proveIdentity to determine authentication performed successfully via FPR
                            // proveIdentity -> authc_result true
                            // proveIdentityCheckin - > pass = true
                            if (proveIdentityResult)
                            {
                                proveIdentityResult = await _authenticationService.ProveIdentityCheckinAsync(_authcParameter.Sid).ConfigureAwait(true);
                                if (proveIdentityResult)
                                {
                                    _completionCallbackReceived = true;
                                }
                            }
                        }
                        if (proveIdentityResult)
                        {
                            CloseOnVerificationSuccess?.Invoke();
                        }
                        else
                        {
                            DisplayMessage(TextProvider.GetValue("user_not_identified"));
                        }
                    }
                    catch (Exception e)
                    {
                        // An exception is only logged: no message is shown, the finally block
                        // still runs, and the callback is still invoked afterwards.
                        LoggerService.Error(Tag, e);
                    }
                    finally
                    {
                        StopCamera();
                        IsBusy = false;
                    }
                }).ConfigureAwait(true);

            if (callback != null)
            {
                this.PlatformService.CallToUiThread(callback);
            }
        }

    }
}
