/*
 * Stores and reads each account's saved passwords and PINs in encrypted form, and turns the
 * server's verify result into UI state, navigation or the next logon step. Saved secrets live in
 * the shared _keyModelList, keyed by token id and method. UpdateKeyModelAsync fills that list, and
 * the success handler writes it to the local vault with each token id encrypted. The file also
 * handles resume refreshes, cancels device waits (FIDO, device pass, NFC, timer), signs JWTs with
 * a key built from the registration and device ids, and formats the geolocation. It finishes
 * pending policy merges after logon or cancel, and HideAuthMethods resets every method-specific
 * field and flag before another method is shown.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Exceptions;
using Ralmefen.DNA.Common.Models;
using Ralmefen.DNA.Common.Responses;
using IO.Swagger.Api;
using IO.Swagger.Model;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using AccessCardAssignment = IO.Swagger.Model.AccessCardAssignment;
using AuthMethodObj = IO.Swagger.Model.AuthMethodObj;
using AuthMethodsList = IO.Swagger.Model.AuthMethodsList;
using GeoLocationModel = Ralmefen.DNA.Common.Models.GeoLocation;
using IFidoAuthenticatorService = Ralmefen.DNA.Base.Services.IFidoAuthenticatorService;
using LogonIdentity = IO.Swagger.Model.LogonIdentity;
using OtpResponse = IO.Swagger.Model.OtpResponse;
using OTPTokenAssignment = IO.Swagger.Model.OTPTokenAssignment;
using QnATokenAssignment = IO.Swagger.Model.QnATokenAssignment;
using VerifyRequest = IO.Swagger.Model.VerifyRequest;
using FidoPreAuthRequest = Ralmefen.DNA.Base.Models.FidoPreAuthRequest;
using Fido2PreAuthResponse = IO.Swagger.Model.Fido2PreAuthResponse;
using PolicyCandidates = IO.Swagger.Model.PolicyCandidates;

namespace Ralmefen.DNA.Base.ViewModels
{
    public partial class AppAuthenticationViewModel : BaseViewModel
    {
        /// <summary>
        /// Returns the decrypted saved secret for a token and method, or null. It returns null when
        /// policy forbids saving this kind (isPassword picks SavePasswords, otherwise SavePins),
        /// when no entry matches exactly on TokenId and AuthenticationMethod, or when the stored
        /// value is empty. The first match wins.
        /// </summary>
        private async Task<string> GetKeyModelAsync(string tokenId, bool isPassword, string method)
        {
            // dont proceed with password for savepassword false policy
            if (isPassword && !_policyItem.SavePasswords) return null;
            // dont proceed with pin for savepin false policy
            if (!isPassword && !_policyItem.SavePins) return null;

            // A token id equal to the SPASS name forces the method to SPASS, matching the rule in
            // UpdateKeyModelAsync. For example, tokenId "SPASS" with method "OTP" is looked up as
            // ("SPASS", "SPASS").
            if (tokenId == IO.Swagger.Model.AuthMethodEnum.SPASS.ToString()) method = IO.Swagger.Model.AuthMethodEnum.SPASS.ToString();

            var item = _keyModelList.FirstOrDefault(i => i.TokenId == tokenId && i.AuthenticationMethod == method);
            var value = item?.Value;
            if (!string.IsNullOrEmpty(value))
            {
                // Decryption runs on a thread-pool task. Because of ConfigureAwait(false), the
                // caller's continuation is not guaranteed to resume on the UI context.
                var result = await Task.Factory.StartNew(() =>
                {
                    return  _encryptionService.DecryptString(value);
                }).ConfigureAwait(false);
                return result;
            }

            return null;
        }

        /// <summary>
        /// Encrypts the value and either overwrites the matching in-memory entry or appends a new
        /// one for the selected account, under the same policy gate as GetKeyModelAsync. Nothing is
        /// persisted here; the list is written to the vault only after a successful submit.
        /// </summary>
        private async Task UpdateKeyModelAsync(string tokenId, string value, bool isPassword, string method)
        {
            // dont proceed with password for savepassword false policy
            if (isPassword && !_policyItem.SavePasswords) return;
            // dont proceed with pin for savepin false policy
            if (!isPassword && !_policyItem.SavePins) return;

            // Uses the same SPASS normalisation as the read path, so a value stored here is found
            // again by GetKeyModelAsync.
            if (tokenId == IO.Swagger.Model.AuthMethodEnum.SPASS.ToString()) method = IO.Swagger.Model.AuthMethodEnum.SPASS.ToString();
            var encryptedValue = await Task.Factory.StartNew(() =>
            {
                return _encryptionService.EncryptString(value);
            }).ConfigureAwait(false);
            // The lookup runs after an await with ConfigureAwait(false), so the list may be
            // touched from a thread-pool thread.
            var item = _keyModelList.FirstOrDefault(i => i.TokenId == tokenId && i.AuthenticationMethod == method);

            // An existing entry is changed in place and keeps its Id and AccountId, so a
            // token/method pair never gets a second entry.
            if (item != null) item.Value = encryptedValue;
            else
                _keyModelList.Add(new KeyModel()
                {
                    AccountId = _selectedAccount.AccountId,
                    TokenId = tokenId,
                    Value = encryptedValue,
                    AuthenticationMethod = method
                });
        }

        /// <summary>
        /// Forgets the cached verified PIN of the selected method after a failed attempt, so the
        /// next submit cannot reuse it. KSBIO, PCDNA, MOBDNA and FDDNA match but clear nothing, and
        /// unlisted methods are untouched. _selectedAuthMethod must not be null.
        /// </summary>
        private void ClearFailedPin()
        {
            LoggerService.Info(LogLevel.Debug, Tag, "failed part cred clearing");
            switch (_selectedAuthMethod.Name)
            {
                //clear mobility or pc dna pin on failure
                case IO.Swagger.Model.AuthMethodEnum.KSBIO:
                    break;
                case IO.Swagger.Model.AuthMethodEnum.PCDNA:
                    break;
                case IO.Swagger.Model.AuthMethodEnum.MOBDNA:
                    break;
                case IO.Swagger.Model.AuthMethodEnum.FDDNA:
                    break;
                //clear otp pin on failure
                case IO.Swagger.Model.AuthMethodEnum.OTP:
                    _verifiedOTPPin = null;
                    break;
                //clear odotp pin on failure
                case IO.Swagger.Model.AuthMethodEnum.OTPoD:
                    _verifiedOTPODPin = null;
                    break;
                case IO.Swagger.Model.AuthMethodEnum.GRID:
                    _verifiedGridPin = null;
                    break;
                case IO.Swagger.Model.AuthMethodEnum.GRIDoS:
                    _verifiedGridOnScreenPin = null;
                    break;
                case IO.Swagger.Model.AuthMethodEnum.ACCESS_CARD:
                    _verifiedAccessCardPin = null;
                    break;
                case IO.Swagger.Model.AuthMethodEnum.U2F:
                    _verifiedFidoPin = null;
                    break;
                case IO.Swagger.Model.AuthMethodEnum.FPR:
                    _verifiedFaceSensePin = null;
                    break;
            }
        }

        /// <summary>
        /// Chooses the error text and re-enables whatever the selected method needs for a retry.
        /// Several branches overwrite ErrorMessage again after it is first set, so the last
        /// assignment is what shows. Methods not matched by any branch only get the message.
        /// </summary>
        private void OnSubmitCredentialError(string message, int errorCode, IO.Swagger.Model.VerifyResult result)
        {
            LoggerService.Info(LogLevel.Debug, Tag, "showing cred error on UI");
            // For example, errorCode 401 gives the localised invalid_credentials text, while
            // errorCode 500 with message "x" shows "x". A result detail with error 168 then
            // replaces either one with the server text for that code.
            var errorMessage = errorCode == 401 ? TextProvider.GetValue("invalid_credentials") : message;
            if (result?.Details?.Any(i => i.Error == 168) == true)
            {
                errorMessage = TextProvider.GetServerErrorMessageOnly(168);
            }
            ErrorMessage = errorMessage;
            // Access card and U2F show Try Again and fire the visibility callback. For an access
            // card, a 168 detail replaces the message once more with token_assignment_disabled.
            if (_selectedAuthMethod.Name == IO.Swagger.Model.AuthMethodEnum.ACCESS_CARD ||
                _selectedAuthMethod.Name == IO.Swagger.Model.AuthMethodEnum.U2F)
            {
                TryAgainVisible = true;
                ElementVisibilityChangeCallback(3, true);
                if (_selectedAuthMethod.Name == IO.Swagger.Model.AuthMethodEnum.ACCESS_CARD 
                    && (result?.Details?.Any(i => i.Error == 168) == true))//for Access card , product not assigned wrong pin, 
                {
                    ErrorMessage = TextProvider.GetValue("token_assignment_disabled");

                }
                LoggerService.Info(LogLevel.Debug, Tag, "enable try again");

            }
            else if (_selectedAuthMethod.Name == IO.Swagger.Model.AuthMethodEnum.QNA)
            {
                // For Q&A, only the verify button is re-enabled, so the answers can be submitted
                // again.
                IsEnabledVerifyButton = true;
                LoggerService.Info(LogLevel.Debug, Tag, "enable verify button");
            }
            else if (_selectedAuthMethod.Name == IO.Swagger.Model.AuthMethodEnum.FPR)
            {
                // Face recognition input is shown again, and a 401 gets the face-specific text
                // instead of the generic one.
                IsImageRecognitionVisible = true;
                if (errorCode == 401) { ErrorMessage = TextProvider.GetValue("facesense_invalid_crederror"); }
                if (PlatformService.IsMac())
                {
                    // The message chosen above is saved and written back after the callbacks, so
                    // it stays the visible text whatever the callbacks do to ErrorMessage.
                    var tmpErr = ErrorMessage;
                    ElementVisibilityChangeCallback(3, true);
                    ElementVisibilityChangeCallback(3, true);
                    ErrorMessage = tmpErr;
                }
            }
            else if (_selectedAuthMethod.Name == IO.Swagger.Model.AuthMethodEnum.FGP)
            {
                // Fingerprint shows Try Again, and a 401 gets the fingerprint-specific text.
                TryAgainVisible = true;
                if (errorCode == 401) { ErrorMessage = TextProvider.GetValue("fingerprint_invalid_crederror"); }
            }
            else if (_selectedAuthMethod.Name == IO.Swagger.Model.AuthMethodEnum.PCDNA && errorCode == 401)
            {
                // A PC DNA 401 is treated as a token needing update, and the user is asked to
                // register it. On Yes, the standby register request is filled with code 401, the
                // method and the token ids from the result, and the register screen opens. On No,
                // only the message remains.
                ErrorMessage = TextProvider.GetValue("token_needs_update");
                PlatformService.DisplayYesNo(
                    TextProvider.GetValue("token_update"),
                    TextProvider.GetValue("token_update_dialog_message"),
                    (bool dialogResult)
                        =>
                    {
                        if (dialogResult)
                        {
                            IsEnabledVerifyButton = true;
                            _standByTokenRegisterRequest.IsRegister = true;
                            _standByTokenRegisterRequest.ErrorCode = 401;
                            _standByTokenRegisterRequest.AuthMethod = _selectedAuthMethod.Name.Value;
                            // result may be null here, in which case both token fields become
                            // null.
                            _standByTokenRegisterRequest.TokenAssignmentId = result?.TokenAssignmentId;
                            _standByTokenRegisterRequest.TokenSerial = result?.TokenSerial;
                            PlatformService.NavigateToOnUI(typeof(RegisterLogonTokenViewModel),
                                _standByTokenRegisterRequest, true);
                        }
                    },
                    "Yes", "No");
            }
        }

        /// <summary>
        /// First persists saved keys. Every entry with a non-empty TokenId is copied with its
        /// TokenId encrypted (Value is already encrypted) and written to the vault. Copies are used
        /// so the in-memory list keeps plain token ids for later lookups. Entries without a TokenId
        /// are skipped.
        /// </summary>
        private async Task OnSubmitCredentialSuccessAsyncUI(IO.Swagger.Model.VerifyResult result)
        {
            // StartNew with an async lambda yields a Task<Task>. Unwrap makes this await last
            // until the vault write finishes, and ConfigureAwait(true) brings the UI updates below
            // back to the captured context.
            await Task.Factory.StartNew(async () =>
            {
                var tempKeyModelList = new List<KeyModel>();
                foreach(var keyModel in _keyModelList)
                {
                    if (!string.IsNullOrEmpty(keyModel.TokenId))
                    {
                        tempKeyModelList.Add(new KeyModel()
                        {
                            Id = keyModel.Id,
                            AccountId = keyModel.AccountId,
                            AuthenticationMethod = keyModel.AuthenticationMethod,
                            Value = keyModel.Value,
                            TokenId = _encryptionService.EncryptString(keyModel.TokenId)
                        });
                    } 
                }
                await _localDatabaseService.AddAccountToVault(_selectedAccount.AccountId, tempKeyModelList).ConfigureAwait(false);
            }).Unwrap().ConfigureAwait(true);


            // LogonSuccess must hold a value, because .Value on an empty nullable throws. A
            // completed logon ends here after notification cleanup and navigation.
            if (result.LogonSuccess.Value)
            {
                LoggerService.Info(LogLevel.Debug, Tag, "logon success");
                // For a logon started from a notification with a pass-back key, the stored
                // notification is removed. A positive removed id also clears the device
                // notification, and account details are refreshed either way.
                if (!string.IsNullOrEmpty(_authcParameter?.PassBack))
                {
                   var removedId = await _localDatabaseService.RemoveLoginNotificationByKey(_authcParameter.PassBack).ConfigureAwait(true);
                    if (removedId > 0)
                        _deviceService.ClearNotification(removedId, _authcParameter.PassBack);

                    await PlatformService.UpdateAccountsDetails().ConfigureAwait(true);
                }
                // On UWP and Android, the remaining device notification is cleared with id 0 and a
                // null key.
                if (PlatformService.IsUWP() || PlatformService.IsAndroid())
                {
                     _deviceService.ClearNotification(0, null);
                }
                    
                // A pending policy change goes through the merge flow, titled with the success
                // text, instead of the success screen.
                if (_policyChange)
                {
                    DisplayPolicyMerge(TextProvider.GetValue("authentication_success"));
                }
                else
                {
                    await PlatformService.NavigateToAsync(typeof(SuccessViewModel), 
                        new SuccessModel{ Title = TextProvider.GetValue("authentication_success") }, false).ConfigureAwait(true);
                }

                return;
            }

            // Without a step list there is no next step to show, so the method stops after logging
            // and the UI is left as it is.
            if (result.LogonProcedure?.LogonStepList == null)
            {
                LoggerService.Info(LogLevel.Debug, Tag,
                    "logon steps are empty");
                return;
            }
            // Stored on the authentication service so that LoadLoginMethodsAsyncUI builds the next
            // step from it.
            _authenticationService.LogonProcedure = result.LogonProcedure;
            LoggerService.Info(LogLevel.Debug, Tag, "got logon procedure");

            // An external error reported with the result sends the user to change security codes.
            // The token serial, id, error code, message and the selected account id are passed
            // along.
            if (result.ExternalError != null)
            {
                LoggerService.Info(LogLevel.Debug, Tag, "got ext error after complete logon");

                var model = new ChangeSecurityCodesRequest()
                {
                    ErrorCode = result.ExternalError.ExtError,
                    TokenSerial = result.ExternalError.TokenSerial,
                    Message = result.ExternalError.ExtMessage,
                    TokenId = result.ExternalError.TokenId,
                    AccountId = _selectedAccount.AccountId // pass the selected accountId
                };
                await PlatformService.NavigateToAsync(typeof(ChangeSecurityCodeViewModel), model, false).ConfigureAwait(true);
                return;
            
            }

            // CurrentStep is 1-based, and the guard keeps the index inside the list. With 2 steps,
            // CurrentStep 2 reads index 1 (2 > 1). CurrentStep 3 fails the check (2 > 2 is false),
            // and _challengeAndResponse keeps its previous value.
            if (_authenticationService.LogonProcedure.LogonStepList.Count >
                _authenticationService.LogonProcedure.CurrentStep.Value - 1)
            {
                // GetValueOrDefault yields the default value when the step carries no
                // challenge-response setting.
                _challengeAndResponse = _authenticationService.LogonProcedure
                    .LogonStepList[_authenticationService.LogonProcedure.CurrentStep.Value - 1]
                    .ChallengeResponse
                    .GetValueOrDefault();
            }

            // The previous credential is cleared before the next step's methods are loaded, so it
            // is not resubmitted.
            Credential = "";
            await LoadLoginMethodsAsyncUI();
            LoggerService.Info(LogLevel.Debug, Tag, "logon methods updated on UI");
        }

        /// <summary>
        /// Fire-and-forget entry point for app resume. The busy flag covers the whole refresh, and
        /// exceptions are logged rather than surfacing, since an async void caller cannot await
        /// them.
        /// </summary>
        public async void RefreshResume()
        {
            try
            {
                IsBusy = true;
                await HandleRefreshResume().ConfigureAwait(true);
            }
            catch (Exception e)
            {
                LoggerService.Error(Tag, e);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Rebinds the platform key handlers and nudges the progress view, then decides per method
        /// whether to rebuild the input UI through AuthMethodChanged. Methods that return early
        /// keep their current state across the resume.
        /// </summary>
        public async Task HandleRefreshResume()
        {
            LoggerService.Info(LogLevel.Debug, Tag, "refreshing after resume");
            // The handlers are reassigned on every resume, so this view model receives key events
            // again.
            PlatformService.KeyDownCallback = KeyDownOnPlatformCallback;
            PlatformService.KeyUpCallback = KeyUpOnPlatformCallback;
            ProgressRefresh = !ProgressRefresh; // this will trigger progresscirlce refresh in the android/UWP
            // With no method selected, only the key handlers and the progress toggle are applied.
            if (_selectedAuthMethod==null)
            {
                LoggerService.Info(LogLevel.Debug, Tag, "no auth method selected and nothing to refresh");
                return;
            }
                

            // For face recognition, Mac does nothing more. Other platforms rebuild only when
            // _fprTokenNeedsUpdate is set, then fire the visibility callback.
            if (_selectedAuthMethod.Name == IO.Swagger.Model.AuthMethodEnum.FPR)
            {
                // workaround to update the inputfields after device sleep in mac
                if (PlatformService.IsMac()) return;
                if (!_fprTokenNeedsUpdate) return;
                AuthMethodChanged();
                LoggerService.Info(LogLevel.Debug, Tag, "authmethod changed invoked from refreshresume for fpr");
                ElementVisibilityChangeCallback(3, true);
                return;
            }
            // On Mac, every method other than face recognition gets the visibility callback before
            // the per-method handling.
            if (PlatformService.IsMac()) { ElementVisibilityChangeCallback(3, true); }
            // For U2F on Android, the UI is refreshed only while waiting for a token registration;
            // other platforms always refresh. Both paths return before AuthMethodChanged.
            if (_selectedAuthMethod.Name == IO.Swagger.Model.AuthMethodEnum.U2F)
            {
                LoggerService.Info(LogLevel.Debug, Tag, "U2f is slected");
                if (PlatformService.IsAndroid())
                {
                    if(_waitingForTokenRegister)
                        await UpdateUIForU2F();
                    return;
                }
                await UpdateUIForU2F();
                return;
            }
            // FIDO2 follows the same Android rule as U2F but refreshes through
            // UpdateUIForFido2AsyncUI.
            if (_selectedAuthMethod.Name == IO.Swagger.Model.AuthMethodEnum.FIDO2)
            {
                LoggerService.Info(LogLevel.Debug, Tag, "U2f is slected");
                if (PlatformService.IsAndroid())
                {
                    if (_waitingForTokenRegister)
                        await UpdateUIForFido2AsyncUI();
                    return;
                }
                await UpdateUIForFido2AsyncUI();
                return;
            }
            // On Android, an access card that is not waiting for registration is left untouched.
            // In every other case, an access card falls through to the full rebuild.
            if (_selectedAuthMethod.Name == IO.Swagger.Model.AuthMethodEnum.ACCESS_CARD)
            {
                if (PlatformService.IsAndroid()&& !_waitingForTokenRegister)
                {
                    LoggerService.Info(LogLevel.Debug, Tag, "access card is selected and it wasn't waiting for reigster");
                    return;
                }
            }
            // OTP, on-demand OTP and local authentication are never rebuilt on resume, so their
            // current input and state stay as they are.
            if (_selectedAuthMethod.Name == IO.Swagger.Model.AuthMethodEnum.OTP ||
                _selectedAuthMethod.Name == IO.Swagger.Model.AuthMethodEnum.OTPoD)
                return;
            if (_selectedAuthMethod.Name == IO.Swagger.Model.AuthMethodEnum.LOCAL_AUTH)
                return;

            // Every other method gets its UI rebuilt from scratch.
            AuthMethodChanged();
            LoggerService.Info(LogLevel.Debug, Tag, "authmethod changed invoked from refreshresume");
        }

        /// <summary>
        /// Cancels the logon on the server first, then stops local device waits, then leaves the
        /// screen. With a pending policy change, the merge flow runs with a null title, which shows
        /// the default action_required title; otherwise it navigates home. If anything throws, the
        /// error is logged, busy is cleared and no navigation happens.
        /// </summary>
        public async void CancelRequest()
        {
            try
            {
                IsBusy = true;
                LoggerService.Info(LogLevel.Debug, Tag, "cancelling request");
                await _authenticationService.CancelLogon().ConfigureAwait(true);
                CancelDeviceWaiting();
            
                IsBusy = false;
                if (_policyChange)
                {
                    DisplayPolicyMerge(null);
                }
                else
                {
                    PlatformService.NavigateToHomeAsync();
                }
            }
            catch (Exception e)
            {
                LoggerService.Error(Tag, e);
                IsBusy = false;
            }
            

        }

        /// <summary>
        /// Stops every pending device wait. Each token source is cancelled only if it is not
        /// already cancelled, NFC listening stops for access cards, and the timer is stopped. An
        /// exception ends the remaining steps and is not rethrown.
        /// </summary>
        public void CancelDeviceWaiting(bool keepBusy=false)
        {
            try
            {
                LoggerService.Info(LogLevel.Debug, Tag, "canceling device wating");
                if (_fidoTaskCancellationTokenSource != null && !_fidoTaskCancellationTokenSource.IsCancellationRequested)
                {
                    LoggerService.Info(LogLevel.Verbose, Tag, "fidou2f is not cancelled and start cancelling");
                    _fidoTaskCancellationTokenSource.Cancel();
                }
                if (_selectedAuthMethod?.Name == AuthMethodEnum.ACCESS_CARD)
                {
                    LoggerService.Info(LogLevel.Verbose, Tag, "stoping nfc listning for accesscard");
                    _accessCardService.StopNFCListening();
                }
                if (_devicePassCancellationTokenSource != null && !_devicePassCancellationTokenSource.IsCancellationRequested)
                {
                    LoggerService.Info(LogLevel.Verbose, Tag, "device pass is not cancelled and start cancelling");
                    _devicePassCancellationTokenSource?.Cancel();
                }
                StopTimer("CancelDeviceWaiting");
                LoggerService.Info(LogLevel.Debug, Tag, "timer stopped from canceldevicewaiting");
                // keepBusy lets a caller that is about to start new work keep the busy indicator
                // on.
                if(IsBusy && !keepBusy){
                    LoggerService.Info(LogLevel.Verbose, Tag, "canceldevicewaiting updated the busy to false");
                    IsBusy = false;
                }
            }
            catch (Exception )
            {
            
            }
        }

        /// <summary>
        /// Used when the user abandons a hardware token wait. Device waiting stops, both messages
        /// are cleared, and Try Again is shown.
        /// </summary>
        public void HardwareTokenAuthenticationCancel()
        {
            LoggerService.Info(LogLevel.Debug, Tag, "Hardware token cancelling");
            CancelDeviceWaiting();
            GuideMessage = "";
            ErrorMessage = "";
            TryAgainVisible = true;
            ElementVisibilityChangeCallback(3, true);
            LoggerService.Info(LogLevel.Debug, Tag, "harware token cancelled and ui upadated");
        }

        /// <summary>
        /// Builds a compact JWT for the payload, signed with HMAC-SHA256 ("HS256"). The key is the
        /// UTF-8 bytes of the account's DNA registration id followed by the device id. It returns
        /// null when no account is selected.
        /// </summary>
        private async Task<string> CreateJWTTokenAsync(JwtPayload payload)
        {
            LoggerService.Info(LogLevel.Debug, Tag, "jwt creation started");
            if (_selectedAccount == null) return null;
            // The device id is obtained through the encryption key service, which gets the
            // platform's decrypt and encrypt delegates.
            var deviceId = await this._encryptionKeyService.GetDeviceId(PlatformService.GetDecryptDataForPlatform, PlatformService.GetEncryptDataForPlatform);
            var dnaId = _selectedAccount.DNARegistrationId;
            string key = dnaId + deviceId;
            LoggerService.Info(LogLevel.Debug, Tag, "JWT signing key prepared");
            
            // Token creation and serialisation run on a thread-pool task. This await has no
            // ConfigureAwait, so it resumes on the captured context.
            var encodedJWT =
                 await Task.Factory.StartNew(() =>
                 {
                     var jwtToken = new JwtSecurityToken(new JwtHeader(new SigningCredentials(
                         new SymmetricSecurityKey(Encoding.UTF8.GetBytes(key)),
                         "HS256")),
                         payload);

                     var handler = new JwtSecurityTokenHandler();
                     LoggerService.Info(LogLevel.Debug, Tag, "jwt token created");
                     return handler.WriteToken(jwtToken);
                 });

            return encodedJWT;

        }


        /// <summary>
        /// Formats the location as "City, Region, Country", using only the non-empty parts and
        /// joining them with ", ". For example, city "Lyon", empty region and country "France" give
        /// "Lyon, France". The result is cached; a missing GeoLocation returns null and caches
        /// nothing.
        /// </summary>
        private string GetGeoLocation()
        {
            if (_geoLocation != null) return _geoLocation;
            if (LogonDeviceInfo?.GeoLocation == null) return null;

            // Once computed, even an empty result is cached, so later changes to LogonDeviceInfo
            // are not reflected.
            _geoLocation = string.Empty;
            if (!GeoLocationModel.IsNullOrEmpty(LogonDeviceInfo.GeoLocation.CityName))
                _geoLocation = LogonDeviceInfo.GeoLocation.CityName;

            if (!GeoLocationModel.IsNullOrEmpty(LogonDeviceInfo.GeoLocation.RegionName))
                _geoLocation = _geoLocation.Length > 0
                    ? _geoLocation + ", " + LogonDeviceInfo.GeoLocation.RegionName
                    : LogonDeviceInfo.GeoLocation.RegionName;

            if (!GeoLocationModel.IsNullOrEmpty(LogonDeviceInfo.GeoLocation.CountryName))
                _geoLocation = _geoLocation.Length > 0
                    ? _geoLocation + ", " + LogonDeviceInfo.GeoLocation.CountryName
                    : LogonDeviceInfo.GeoLocation.CountryName;

            return _geoLocation;
        }

        /// <summary>
        /// Completes a pending policy change after logon or cancel. When the new policy needs no
        /// app lock, the current active policy is saved for the account and the user goes home.
        /// Otherwise PolicyHelper decides whether user action is needed.
        /// </summary>
        private async void DisplayPolicyMerge(string title)
        {
            if (!_newPolicyItem.LockAppRequired)
            {
                await _localDatabaseService.EditAccountForMergePolicy(_selectedAccount, new KeyValue()
                {
                    Key = "app_active_policy_key",
                    Value = JsonConvert.SerializeObject(PlatformService.ActivePolicy)
                });
                PlatformService.NavigateToHomeAsync();
            }
            else
            {
                // Item1 holds the list of required actions and Item2 says whether an offline step
                // is required.
                var result = await PolicyHelper.CheckIfBackgroundChangeNotPossible(
                    _localDatabaseService,
                    _localAuthenticateService,
                    PlatformService,
                    _newPolicyItem,
                    _selectedAccount.AccountName,
                    _selectedAccount.AccountId).ConfigureAwait(true);
                var policyImpromentObjectList = result.Item1;
                var isOfflineRequired = result.Item2;

                // Any required action, or an offline requirement, marks the account for a merge
                // and asks the user. Whatever the answer, the candidate policy and action list are
                // dropped before navigating home.
                if(policyImpromentObjectList.ActionObjectList.Count > 0 || isOfflineRequired)
                {
                    _selectedAccount.PolicyMergeRequired = true;
                    // A null or empty title falls back to the action_required text.
                    DisplayYesNo(
                        string.IsNullOrEmpty(title) ? TextProvider.GetValue("action_required") : title,
                        TextProvider.GetValue("policy_merge_required_next_msg"),
                        (bool response) => {
                            if (response)
                            {
                                PlatformService.NavigateToOnUI(typeof(AddOrEditAccountViewModel), _selectedAccount, false);
                            }
                            PlatformService.CandidateMergePolicy = null;
                            PlatformService.PolicyImpromentObjectList = null;
                            PlatformService.NavigateToHomeAsync();
                        }
                    );
                }
                else
                {
                    // With no user action needed, the candidate policy is saved for the account
                    // and becomes the active policy. The candidate is cleared only after that
                    // assignment, since clearing it first would make the active policy null.
                    await _localDatabaseService.EditAccountForMergePolicy(_selectedAccount, new KeyValue()
                    {
                        Key = "app_active_policy_key",
                        Value = JsonConvert.SerializeObject(PlatformService.CandidateMergePolicy)
                    });
                    PlatformService.ActivePolicy = PlatformService.CandidateMergePolicy;

                    PlatformService.CandidateMergePolicy = null;
                    PlatformService.PolicyImpromentObjectList = null;
                    PlatformService.NavigateToHomeAsync();
                }
                    
            }

        }

        #region ui_data_members

        public bool IsOTPVisible { get; private set; }
        public bool IsTokenPinVisible { get; private set; }
        public bool IsTokensVisible { get; private set; }
        public bool IsMessageIconsVisible { get; private set; }
        public bool ButtonBelowCredentialVisible { get; private set; }
        public string ButtonBelowCredentialText { get; private set; }
        public bool IsPasswordVisible { get; private set; }
        public bool IsODOTPPin { get; private set; }
        public bool IsKeyStorke { get; private set; }
        public bool IsSitestampVisible { get; private set; }
        public bool IsWinAuth { get; private set; }
        public bool IsGridPocketIdVisible { get; private set; }
        public bool IsQandAVisible { get; private set; }
        public bool IsPasswordKeystroke { get; private set; }

        

        /// <summary>
        /// Raises change notification on every set, even when the value is unchanged.
        /// </summary>
        public string ImageCardTitle
        {
            get => _imageCardTitle;
            private set
            {
                _imageCardTitle = value;
                OnPropertyChanged(nameof(ImageCardTitle));
            }
        }

        public string HardwareCardImage { get; private set; }
        public string InputItemLabelString { get; set; }

        public string GuideMessage
        {
            get => _guideMessage;
            set
            {
                _guideMessage = value;
                OnPropertyChanged("GuideMessage");
            }
        }
        public string GuideMessage2
        {
            get => _guideMessage2;
            set
            {
                _guideMessage2 = value;
                OnPropertyChanged("GuideMessage2");
            }
        }

        
        /// <summary>
        /// Null is stored as "". When IsControlVerifyButton allows it, the verify button is enabled
        /// exactly when the PIN is non-empty; for example, setting null leaves "" and disables the
        /// button.
        /// </summary>
        public String OtpPin
        {
            get { return _otpPin; }
            set
            {
                _otpPin = value ?? "";
                OnPropertyChanged(nameof(OtpPin));
                if (IsControlVerifyButton())
                {
                    IsEnabledVerifyButton = !String.IsNullOrEmpty(value);
                }
            }
        }

        /// <summary>
        /// Supplied by the view. This file invokes it without a null check, so it must be set
        /// before the error, resume and cancel paths run.
        /// </summary>
        public Action<int, bool> ElementVisibilityChangeCallback { get; set; }
        public Action ListUpdateCallback { get; set; }

        public bool IsImageRecognitionVisible
        {
            get => _isImageRecognitionVisible;
            set
            {
                _isImageRecognitionVisible = value;
                OnPropertyChanged(nameof(IsImageRecognitionVisible));
            }
        }

        

        /// <summary>
        /// Returns every method-specific field, flag, message and selection to its baseline before
        /// another method is shown. It also cancels FIDO and device-pass waits, stops NFC listening
        /// and any pending fingerprint scan, and stops the timer. callingMethodName is used only
        /// for logging.
        /// </summary>
        private void HideAuthMethods(string callingMethodName)
        {
            LoggerService.Info(LogLevel.Debug, Tag, "HideAuthMethods called :" + callingMethodName);
            IsBusy = false;
            // reset all views
            ContinueBtnText = TextProvider.GetValue("continue");
            PinInputLabelText = TextProvider.GetValue("enter_pin");
            ErrorMessage = "";
            GridCardMessage = "";
            ChallengeMessage = "";
            ImageCardTitle = "";
            // The backing field is cleared directly, and the Credential change notification is
            // raised by hand a few lines below.
            _credential = "";
            HardwareCardImage = "";
            GuideMessage = "";
            GuideMessage2 = "";
            InputItemLabelString = "";
            OtpPin = "";
            SitestampSignature = "";
            ButtonBelowCredentialText = "";
            AuthenticationTokensLabelText = TextProvider.GetValue("select_authentication_token");
            _selectedProduct = null;
            OnPropertyChanged(nameof(Credential));
            _locallyAuthenticated = false;
            // set all false
            IsTokensVisible = false;
            IsMessageIconsVisible = false;
            IsPasswordVisible = false;
            IsGridCardOnScreenVisible = false;
            IsGridPocketIdVisible = false;
            IsQandAVisible = false;
            IsSitestampVisible = false;
            HardwareResultSuccess = false;
            IsEnabledVerifyButton = false;
            SiteStampEnlargeMode = false;
            IsImageRecognitionVisible = false;
            IsFaceSense = false;
            ButtonBelowCredentialVisible = false;
            ChallengeResponseAuthMethodSetuped = false;
            TryAgainVisible = false;
            VerifyPinCardVisible = false;
            IsODOTPPin = false;
            IsKeyStorke = false;
            IsWinAuth = false;
            IsHardwareAuthentication = false;
            IsOTPVisible = false;
            IsTokenPinVisible = false;
            IsFingerprint = false;
            IsFido2 = false;
            _matchingAccessCardToken = null;
            _fidoU2FPolicy = null;
            _fido2PreAuthServerResponse = null;
            _fido2Policy = null;
            _fido2ResponseData = null;
            _fido2RequestId = null;
            _fido2PinIsMandatory = false;
            
            _verifingWithOnDemandOTP = false;
            GridOptions = null;
            _devicePrint = null;
            SitestampUrl = null;
            // TokenAssignments must be non-null here, while ChannelTypesForOnDemand may be null.
            TokenAssignments.Clear();
            ChannelTypesForOnDemand?.Clear();
            _selectedTokenAssignment = null;
            _selectedTokenChannel = null;
            _fidoTaskCancellationTokenSource?.Cancel();
            _devicePassCancellationTokenSource?.Cancel();
            _accessCardService?.StopNFCListening();
            // The fingerprint scan is cancelled only while a scan is pending, and the flag is
            // reset so later code sees no active scan.
            if (_waitingForFingerprint)
            {
                _fingerprintService.CancelFingerprintScan();
                _waitingForFingerprint = false;
            }
            if (_fidoTaskCancellationTokenSource != null)
            {
                try
                {
                    _fidoTaskCancellationTokenSource.Cancel();
                }
                catch (Exception) { }
            }
            _fingerprintPolicyOptions = null;
            StopTimer("HideAuthMethods");
        }
        #endregion
    }
}
