/*
 * Sets up the authentication screen for whichever method the user selects. AuthMethodChanged hides
 * the previous method's elements, then dispatches on the method name to a setup routine. Each
 * routine loads token assignments and policy options through _authenticationService, then sets
 * visibility flags, ErrorMessage and ElementVisibilityChangeCallback levels. The shared fetch
 * helpers report every failed service result through ErrorMessage and return null, so callers only
 * have to stop on null. The C&R path stores _cnRCategory in CnRTokenSelected for GetCnRCredentials
 * to read later, and the face path fills the face detection service's action list, whose photos
 * the credential builders read back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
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
        /// Being async void, this returns to its caller at the first await, so the caller cannot
        /// wait for a method's setup to finish; ChallengeResponseAuthMethodSetuped exists so the
        /// C&amp;R setup can still be waited on.
        /// </summary>
        private async void AuthMethodChanged()
        {
            // Hides the previous method's elements before the new setup turns its own on, so the
            // two sets of elements never show together.
            HideAuthMethods("AuthMethodChanged");
            // Each case with its own setup returns from the method. The grouped cases below break
            // out of the switch, as does any name without a case, and fall through to the
            // unsupported-method message at the end.
            switch (_selectedAuthMethod.Name)
            {
                case AuthMethodEnum.MOBDNA:
                case AuthMethodEnum.FDDNA:
                case AuthMethodEnum.VPR:
                case AuthMethodEnum.CERT:
                case AuthMethodEnum.OOBA:
                case AuthMethodEnum.OOBA_SMS:
                case AuthMethodEnum.OOBA_CALL:
                case AuthMethodEnum.WINAUTH:
                case AuthMethodEnum.DEVICE_CERT:
                    // Breaking here, not returning, is what routes these methods to the
                    // unsupported message after the switch.
                    break;
                case AuthMethodEnum.GRID:
                    await UpdateUIForGridCardAsyncUI();
                    return;
                case AuthMethodEnum.ACCESS_CARD:
                    await UpdateUIForAccessCardAsyncUI();
                    return;
                case AuthMethodEnum.GRIDoS:
                    await UpdateUIForGridOnScreenAsyncUI();
                    return;
                case AuthMethodEnum.OTP:
                    await UpdateUIForOTPAsyncUI();
                    return;
                case AuthMethodEnum.KSBIO:
                    await UpdateUIForKeystrokeAsyncUI();
                    return;
                case AuthMethodEnum.OTPoD:
                    await UpdateUIForOtpOnDemandAsyncUI();
                    return;
                case AuthMethodEnum.SPASS:
                    {
                        IsPasswordVisible = true;
                        // Fetches the stored value keyed by the method name and assigns it to
                        // Credential; the setter turns a null result into "" and may toggle the
                        // verify button.
                        var pin = await GetKeyModelAsync(AuthMethodEnum.SPASS.ToString(), true, _selectedAuthMethod.Name.ToString()).ConfigureAwait(true);
                        Credential = pin;
                        ElementVisibilityChangeCallback?.Invoke(2, true);
                        return;
                    }
                case AuthMethodEnum.PCDNA:
                    await SetUpDevicePassAsync();
                    return;
                case AuthMethodEnum.QNA:
                    await UpdateUIForQandAAsyncUI();
                    return;
                case AuthMethodEnum.SSTP:
                    await UpdateUIForSitestampAsyncUI();
                    return;

                case AuthMethodEnum.U2F:
                    await UpdateUIForU2F();
                    return;

                case AuthMethodEnum.FIDO2:
                    await UpdateUIForFido2AsyncUI();
                    return;
                    
                case AuthMethodEnum.CONFIRM:
                    {
                        // Runs synchronously with no server call, so there is nothing to await.
                        UpdateUIForSimpleConfirmation();
                        return;
                    }
                case AuthMethodEnum.LOCAL_AUTH:
                    // Called without await, so AuthMethodChanged returns without waiting for the
                    // local auth setup to finish.
                    UpdateUIForLocalAuthAsyncUI();
                    return;
                case AuthMethodEnum.FGP:
                    {
                        await UpdateUIForFingerprint();  
                        return;
                    }
                case AuthMethodEnum.FPR:
                    {
                        await UpdateUIForFaceSenseAsyncUI().ConfigureAwait(true);
                        return;
                    }
                case AuthMethodEnum.CNR:
                    {
                        await UpdateUIForCnRAsyncUI();
                        return;
                    }
                case AuthMethodEnum.ECODE:
                    {
                        UpdateUIForEcode();
                        return;
                    }
            }
           
            // Reached only for methods that break out of the switch or have no case of their own.
            ErrorMessage = TextProvider.GetValue("dna_not_support_for_authmethod");
            ElementVisibilityChangeCallback?.Invoke(2, true);
        }

        /// <summary>
        /// Signals the given UI level before setting the message. Every helper in this class passes
        /// level 2.
        /// </summary>
        private void DisplayErrorForAuthMethodInitiate(int uILevel, string message)
        {
            ElementVisibilityChangeCallback?.Invoke(uILevel, true);
            ErrorMessage = message;
        }

       

        /// <summary>
        /// flag indicate when AuthMethod (C&R) setuped done
        /// used for when CnR is singed authmethod we need to wait for it to be done before trying to verify.
        /// </summary>
        public bool ChallengeResponseAuthMethodSetuped { get; set; }

        /// <summary>
        /// Clears the flag before fetching and sets it only on the last line. On a failed fetch or
        /// an empty list it stays false, so code waiting on it never proceeds with stale
        /// assignments.
        /// </summary>
        public async Task UpdateUIForCnRAsyncUI()
        {
            ChallengeResponseAuthMethodSetuped = false;  // clean before try to fetch data.
            var assignments =
                await GetTokenAssignmentListAsyncUI(null, null, "C&R").ConfigureAwait(true);
            // Null means GetTokenAssignmentListAsyncUI has already set and displayed ErrorMessage,
            // so nothing more is reported here.
            if (assignments == null)
            {
                return;
            }

            if (assignments.Count == 0)
            {
                ErrorMessage = "No tokens available";
                ElementVisibilityChangeCallback?.Invoke(2, true);
                return;
            }

            // Rewrites each description in place as displayName plus "/" plus the old description.
            // For example, displayName "Card" with description "Desk" gives "Card/Desk", and an
            // empty description gives just "Card". A product without displayName contributes
            // nothing, giving "/Desk".
            foreach (TokenAssignment be in assignments)
            {
                be.Token.Description = ((JToken)be.Token.Product).Value<string>("displayName") +  // append displayName and Description for displaying in the ui.
                                       (string.IsNullOrEmpty(be.Token.Description) ? "" : "/" + be.Token.Description);
            }

            TokenAssignments = assignments;

            // The token picker is shown only when there is a choice. SingleOrDefault expects at
            // most one stored preference per method name and throws if two match.
            if (assignments.Count > 1)
            {

                IsTokensVisible = true;
                // this token are processed before and indicate user+device support multiple token, 
                // reset default value to previous value which user selected
                var tokenPref = _accountPreference.TokenPreferences.SingleOrDefault(i => i.AuthMethodName == _selectedAuthMethod.Name.ToString());
                if (tokenPref != null)
                {
                    // The stored TokenId is compared with TokenAssignmentId, not with the token's
                    // own Id.
                    if (TokenAssignments.Any(i => i.TokenAssignmentId == tokenPref.TokenId))
                    {
                        SelectedTokenAssignment = TokenAssignments.First(i => i.TokenAssignmentId == tokenPref.TokenId);
                    }
                    else
                    {
                        //user (or administrator) may have revoked, so just select the first option
                        SelectedTokenAssignment = TokenAssignments[0];
                    }
                }
                else
                {
                    //the user has no token preferences stored at all, so just select the first option
                    SelectedTokenAssignment = TokenAssignments[0];
                }
            }
            else
            {
                // A single assignment is selected directly, and IsTokensVisible is left as it was.
                SelectedTokenAssignment = TokenAssignments[0];
            }

            // Level 2 is signalled only after SelectedTokenAssignment is set, so the UI shows a
            // chosen token.
            ElementVisibilityChangeCallback?.Invoke(2, true);

            // Set last, so it marks a complete setup with assignments and a selection in place.
            ChallengeResponseAuthMethodSetuped = true; 
        }

        private async void CnRTokenSelected()
        {
            // Clearing the category first means any early return below leaves it null.
            // GetCnRCredentials then fails at Enum.TryParse and returns null, instead of reusing
            // an earlier token's category.
            _cnRCategory = null;
            // GridGo /OtpGo
            if (_selectedTokenAssignment.Token?.Product == null ||
                string.IsNullOrEmpty(((JToken)_selectedTokenAssignment.Token.Product).Value<string>("policyCategoryName")))
            {
                // The product must exist and carry a non-empty policyCategoryName, because that
                // name selects the policy fetched further down.
                DisplayErrorForAuthMethodInitiate(2, TextProvider.GetValue("get_token_failed_msg"));
                LoggerService.Error(Tag, "Product is null in a token");
                return;
            }

            // The product's method object is deserialized into ProductMethod, whose Name becomes
            // the category. A malformed product sets ErrorMessage but does not signal any UI
            // level.
            try
            {
                var jobj = ((JToken)_selectedTokenAssignment.Token.Product).Value<JObject>("method");
                _selectedProduct = ((JToken)_selectedTokenAssignment.Token.Product).Value<string>("name"); // "GridGo";

                var method = ((JToken)jobj).ToObject<ProductMethod>();
                _cnRCategory = method.Name;
            }
            catch (Exception e)
            {
                LoggerService.Error(Tag, e);
                ErrorMessage = "Invalid product in Token";
                return;
            }

            // A null result means GetPolicyAsyncUI has already reported the error and disabled the
            // verify button.
            var model = await GetPolicyAsyncUI<CommonPolicyOption>(((JToken)_selectedTokenAssignment.Token.Product).Value<string>("policyCategoryName")).ConfigureAwait(true);
            if (model == null)
            {
                return;
            }

            // Activation settings are copied into the standby register request so that the
            // inactive-token dialog below can navigate with them. _pinReqired is true for every
            // PinUsage value other than 'I'.
            _standByTokenRegisterRequest.RequestActivationCode = model.RequestActivationCode;
            _standByTokenRegisterRequest.ActivationCodeContactInfo = model.ContactInfo;
            _pinReqired = model.PinUsage != 'I';

            // For an inactive token, a Yes answer fills the register request with IsRegister false
            // and navigates to RegisterLogonTokenViewModel, while No does nothing. Either way the
            // return skips the field resets below.
            if (_selectedTokenAssignment.Status == "INACTIVE")
            {
                PlatformService.DisplayYesNo(TextProvider.GetValue("token_inactive"),
                    TextProvider.GetValue("token_inactive_dialog_message"),
                     dialogResult =>
                     {
                         if (!dialogResult)
                         {
                             return;
                         }
                         IsEnabledVerifyButton = true;
                         _standByTokenRegisterRequest.IsRegister = false;
                         _standByTokenRegisterRequest.AuthMethod = _selectedAuthMethod.Name.Value;
                         _standByTokenRegisterRequest.TokenAssignmentId = _selectedTokenAssignment.TokenAssignmentId;
                         PlatformService.NavigateToOnUI(typeof(RegisterLogonTokenViewModel), _standByTokenRegisterRequest, true);
                        }, "Yes", "No");
                return;
            }

            // Resets the grid, OTP, challenge and credential fields before branching, so values
            // entered for a previously selected token do not carry over.
            IsTokenPinVisible = _pinReqired;
            GridOptions = null;
            IsGridCardOnScreenVisible = false;
            OtpPin = "";
            IsOTPVisible = false;
            _challengeCode = "";
            Credential = "";
            // The category is compared as a string taken from the product JSON. For this category
            // the policy object itself becomes the grid options.
            if (_cnRCategory == "GRIDoS")
            {
                GridOptions = model;
                IsGridCardOnScreenVisible = true;
                // The PIN is fetched once and cached in _verifiedGridOnScreenPin, then reused on
                // later token changes.
                if (string.IsNullOrEmpty(_verifiedGridOnScreenPin))
                {
                    var pin = await GetKeyModelAsync(_selectedTokenAssignment.Token.Id, false, _selectedAuthMethod.Name.ToString()).ConfigureAwait(true);
                    _verifiedGridOnScreenPin = pin;
                }
                OtpPin = _verifiedGridOnScreenPin;
            }
            else
            {
                // Every other category shows the OTP entry and requests a fresh challenge for the
                // selected token.
                IsOTPVisible = true;
                _challengeCode = "";
                await GetAndSetupChallengeCodeAsyncUI();
            }

            // Both levels 2 and 3 are signalled once a token is fully set up.
            ElementVisibilityChangeCallback?.Invoke(2, true);
            ElementVisibilityChangeCallback?.Invoke(3, true);
        }

        /// <summary>
        /// Picks the builder from the category set by CnRTokenSelected, then overwrites AuthMethod
        /// by parsing the category name. For example, "GRIDoS" parses to AuthMethodEnum.GRIDoS. A
        /// name matching no member (case-sensitive by default), or a null category, makes this
        /// return null even when a credential was built.
        /// </summary>
        private Credential GetCnRCredentials()
        {
            Credential credential = null;
            if (_cnRCategory == "GRIDoS")
            {
                credential = GetGridGoCredentials();
            }
           else
            {
                credential = GetOtpCredentials();
            }

            if (credential == null) return null;

            if (!Enum.TryParse(_cnRCategory, out AuthMethodEnum method2))
            {
                return null;
            }
            credential.AuthMethod = method2;

            return credential;
        }

        // OTP Challenge
        public string ChallengeMessage { get; private set; }
        /// <summary>
        /// Stores null as "" so readers never see null. The verify button follows whether the text
        /// is non-empty, but only for methods where IsControlVerifyButton allows it.
        /// </summary>
        public string Credential
        {
            get => _credential;
            set
            {
                _credential = value ?? "";
                OnPropertyChanged("Credential");
                if (IsControlVerifyButton())
                {
                    IsEnabledVerifyButton = !String.IsNullOrEmpty(_credential);
                }
            }
        }

        /// <summary>
        /// Returns false when no method is selected, and false for CONFIRM, LOCAL_AUTH, PCDNA and
        /// SSTP, so for those methods the typed credential never changes the verify button. It logs
        /// on every call, including every Credential assignment.
        /// </summary>
        private bool IsControlVerifyButton()
        {

            LoggerService.Info(LogLevel.Info, Tag, "IsControlVerifyButton called");

            if (_selectedAuthMethod == null)
            {
                return false;
            }

            return !(_selectedAuthMethod.Name == AuthMethodEnum.CONFIRM || _selectedAuthMethod.Name == AuthMethodEnum.LOCAL_AUTH 
                                                                        || _selectedAuthMethod.Name == AuthMethodEnum.PCDNA
                                                                        || _selectedAuthMethod.Name == AuthMethodEnum.SSTP);
        }

        /// <summary>
        /// Null is the only failure signal, and an empty list counts as success for callers to
        /// handle. The message is chosen in order: any non-200 code gives a network message; a 200
        /// with a body but no Result gives the server's error and message; a 200 without a body
        /// gives fixed text.
        /// </summary>
        private async Task<List<TokenAssignment>> GetTokenAssignmentListAsyncUI(string authMethod,
            string software = null, string authFunction = null)
        {
            var result = await _authenticationService.GetTokenAssignmentListAsync(authMethod, software, authFunction).ConfigureAwait(true);
            if (result.Data?.Result == null)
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
                    ErrorMessage = TextProvider.GetValue("get_token_failed_msg");
                }
                DisplayErrorForAuthMethodInitiate(2, ErrorMessage);
                // Logs with _selectedAuthMethod.Name, so a method is expected to be selected
                // before this runs.
                LoggerService.Error(Tag, $"Get {_selectedAuthMethod.Name} tokens failed. {ErrorMessage}");
                return null;
            }
            return result.Data.Result;
        }

        /// <summary>
        /// The raw Result is converted with ToObject into Policy&lt;T&gt;, and a missing Options
        /// object counts as failure. HardwareResultSuccess and the verify button are cleared before
        /// the error is reported. On a 200 the server error is paired with fixed fallback text
        /// instead of the server's message.
        /// </summary>
        private async Task<T> GetPolicyAsyncUI<T>(string policyType) where T : class
        {
            var result = await _authenticationService.GetPolicyAsync(policyType).ConfigureAwait(true);

            var policy = result.Data?.Result?.ToObject<Policy<T>>();
            if (policy?.Options == null)
            {
                HardwareResultSuccess = false;
                IsEnabledVerifyButton = false;
                if (result.Code != (int)HttpStatusCode.OK)
                {
                    ErrorMessage = TextProvider.GetNetworkErrorMessage(result.Code, result.ErrorMessage);
                }
                else
                {
                    ErrorMessage = TextProvider.GetServerErrorMessage(result.Data?.Error, TextProvider.GetValue("failed_to_get_correct_data"));
                }
                DisplayErrorForAuthMethodInitiate(2, ErrorMessage);
                LoggerService.Error(Tag, $"getting {_selectedAuthMethod.Name} policy failed: {ErrorMessage}");
                return null;
            }
            return policy.Options;
        }

        /// <summary>
        /// Validity depends on T's type name. TypeSense needs Training to be non-null, and
        /// TypeImgRecSense needs Questions to be non-null. Any other T is always treated as a bad
        /// token and yields null.
        /// </summary>
        public async Task<T> CheckTokenAsyncUI<T>(string tokenId) where T : class
        {
            var r = await _authenticationService.CheckTokenAsync<T>(tokenId);
            var result = r.Data?.Result;
            var isGoodToken = typeof(T).Name switch
            {
                nameof(TypeSense) => (result as TypeSense)?.Training != null,
                nameof(TypeImgRecSense) => (result as TypeImgRecSense)?.Questions != null,
                _ => false,
            };

            if (!isGoodToken)
            {
                IsEnabledVerifyButton = false;
                if (r.Code != (int)HttpStatusCode.OK)
                {
                    ErrorMessage = TextProvider.GetNetworkErrorMessage(r.Code, r.ErrorMessage);
                }
                else if (r.Data != null)
                {
                    ErrorMessage = TextProvider.GetServerErrorMessage(r.Data.Error, r.Data.Message);
                }
                else
                {
                    ErrorMessage = TextProvider.GetValue("get_token_failed_msg");
                }
                DisplayErrorForAuthMethodInitiate(2, ErrorMessage);

                LoggerService.Error(Tag, string.Format("getting {0} token failed {1}", _selectedAuthMethod.Name, ErrorMessage));


                return null;
            }

            return result;
        }

        /// <summary>
        /// A challenge with an empty Code counts as failure just like a missing result, so callers
        /// get either null or a usable code.
        /// </summary>
        public async Task<Challenge> GetChallengeAsyncUI(string tokenAssignmentId)
        {
            var result = await _authenticationService.GetChallengeAsync(tokenAssignmentId).ConfigureAwait(true);
            if (result.Data?.Result == null || string.IsNullOrEmpty(result.Data.Result.Code))
            {
                if (result.Code != (int) HttpStatusCode.OK)
                {
                    ErrorMessage = TextProvider.GetNetworkErrorMessage(result.Code, result.ErrorMessage);
                }
                else if (result.Data != null)
                {
                    ErrorMessage = TextProvider.GetServerErrorMessage(result.Data.Error, result.Data.Message);
                }
                else
                {
                    ErrorMessage = TextProvider.GetValue("error_in_getting_challange_data_from_server");
                }
                DisplayErrorForAuthMethodInitiate(2, ErrorMessage);
                LoggerService.Error(Tag, $"getting {_selectedAuthMethod.Name} challenge failed {ErrorMessage}");
                return null;
            }

            return result.Data.Result;
        }

        
        public bool IsHardwareAuthentication { get; private set; }
        public bool HardwareResultSuccess { get; private set; }

       
        /// <summary>
        /// Returns null with an error message when there is no device print, so no credential is
        /// built without one. AuthMethod goes through the MOBDNA-to-PCDNA mapping, and the typed
        /// credential is sent as Otp.
        /// </summary>
        private Credential GetDevicePrintCredentials()
        {
            LoggerService.Info(LogLevel.Info, Tag, "making devicepass credentials");
            if (string.IsNullOrEmpty(_devicePrint?.DevicePrint))
            {
                ErrorMessage = TextProvider.GetValue("getting_deviceid_failed");
                return null; //do not let create an invalid token
            }

            return new DevicePrintCredential
            {
                TokenAssignmentId = _selectedTokenAssignment?.Id,
                AuthMethod = GetSelectedAuthmethodName(),
                Otp = _credential,
                DevicePrint = _devicePrint.DevicePrint,
                Session = _authcParameter.Sid,
                DeviceId = _deviceId,
            };
        }

        /// <summary>
        /// String twin of GetSelectedAuthmethodName; both map MOBDNA to PCDNA and must be changed
        /// together.
        /// </summary>
        private string GetSelectedAuthmethodNameString()
        {
            if ((_selectedAuthMethod.Name == AuthMethodEnum.MOBDNA) ||
                (_selectedAuthMethod.Name == AuthMethodEnum.PCDNA))
            {
                return AuthMethodEnum.PCDNA.ToString();// we may not have a DEVICEPASS token type, we will be using the MOBILE or PCDNA type
            }
            return _selectedAuthMethod.Name.ToString();
        }

        /// <summary>
        /// Returns PCDNA for both MOBDNA and PCDNA and the selected name unchanged for every other
        /// method.
        /// </summary>
        private AuthMethodEnum GetSelectedAuthmethodName()
        {
            if ((_selectedAuthMethod.Name == AuthMethodEnum.MOBDNA) ||
                (_selectedAuthMethod.Name == AuthMethodEnum.PCDNA))
            {
                return AuthMethodEnum.PCDNA;// we may not have a DEVICEPASS token type, we will be using the MOBILE or PCDNA type
            }
            return _selectedAuthMethod.Name.Value;
        }


        /// <summary>
        /// Shows the OTP entry with the PIN switched off and makes no server call.
        /// </summary>
        private void UpdateUIForEcode()
        {
            IsOTPVisible = true;
            _pinReqired = false;
            ElementVisibilityChangeCallback?.Invoke(2, true);
        }

        public bool IsFaceSense { get; set; }

        /// <summary>
        /// Fetches tokens, then the "FaceSense" policy, and only then checks for an empty list. A
        /// policy failure also signals level 3. IsBusy is cleared in finally on every path,
        /// including exceptions, which are logged and shown as a token error.
        /// </summary>
        private async Task UpdateUIForFaceSenseAsyncUI()
        {
            IsBusy = true;
            try
            {
                var tokenList = await GetTokenAssignmentListAsyncUI(_selectedAuthMethod.Name.ToString()).ConfigureAwait(true);
                if (tokenList == null)
                {
                    return;
                }

                var policyCategory = await GetPolicyAsyncUI<CommonPolicyOption>($"FaceSense").ConfigureAwait(true);
                if (policyCategory == null)
                {
                    ElementVisibilityChangeCallback?.Invoke(3, true);
                    return;
                }

                if (tokenList.Count == 0)
                {
                    DisplayErrorForAuthMethodInitiate(2,TextProvider.GetValue("token_assignment_not_found"));
                    return;
                }


                // AutoMode is kept for StartCamera, which copies it into each camera action's
                // AutomaticallyTake.
                _autoCapture = policyCategory.AutoMode;
                _standByTokenRegisterRequest.RequestActivationCode = policyCategory.RequestActivationCode;
                _standByTokenRegisterRequest.ActivationCodeContactInfo = policyCategory.ContactInfo;
                _pinReqired = policyCategory.PinUsage != 'I';
                IsTokenPinVisible = _pinReqired;

                // Clearing files and actions here keeps the credential builders from reading
                // photos taken for an earlier token.
                _faceDetectionService.ClearFiles();
                _faceDetectionService.ActionList?.Clear();
                TokenAssignments = tokenList;
                IsFaceSense = true;
                SelectDefaultTokenAssignment(tokenList);
                ElementVisibilityChangeCallback?.Invoke(2, true);
            }
            catch (Exception e)
            {
                LoggerService.Error(Tag, e);
                DisplayErrorForAuthMethodInitiate(2, TextProvider.GetValue("get_token_failed_msg"));
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Resets the picture count to 1 and the update flag on each change. An inactive token gets
        /// the same register dialog as the C&amp;R path, but a No answer here sets an error
        /// message.
        /// </summary>
        public async void FaceSenseTokenChanged(TokenAssignment selectedTokenAssignment)
        {
            try
            {
                
                IsBusy = true;
                _requiredPictureCount = 1; // ImageRecognition: for authenticate mobile user only requires one image. other numbers reserved for the register scenario
                _fprTokenNeedsUpdate = false;
                if (selectedTokenAssignment.Status == "INACTIVE")
                {
                    PlatformService.DisplayYesNoOnUI(TextProvider.GetValue("token_inactive"),
                        TextProvider.GetValue("token_inactive_dialog_message"),
                        dialogResult =>
                        {
                            if (!dialogResult)
                            {
                                ErrorMessage = TextProvider.GetValue("token_inactive");
                                return;
                            }
                            IsEnabledVerifyButton = true;
                            _standByTokenRegisterRequest.IsRegister = false;
                            _standByTokenRegisterRequest.AuthMethod = _selectedAuthMethod.Name.Value;
                            _standByTokenRegisterRequest.TokenAssignmentId = _selectedTokenAssignment.TokenAssignmentId;
                            _fprTokenNeedsUpdate = true;

                            PlatformService.NavigateToOnUI(typeof(RegisterLogonTokenViewModel), _standByTokenRegisterRequest, true);
                        }, 
                        "Yes", "No");
                    return;
                }

                // decide whether the image recognition fprtoken is trained....
                var checkedToken = await CheckTokenAsyncUI<TypeSense>(selectedTokenAssignment.Token.Id);
                if (checkedToken == null)
                {
                    return;
                }
                _isTrainingMode = false;

              
                // A token with fewer samples than its training target enters training mode with
                // that target. For example, Progress 2 and Training 5 set _requiredPictureCount to
                // 5. Yes starts the camera in registration mode for 5 pictures, and No shows the
                // image recognition area with a start-training prompt.
                if (checkedToken.Progress < checkedToken.Training)
                {
                    PlatformService.DisplayYesNo(TextProvider.GetValue("token_not_trained"),
                        TextProvider.GetValue("train_token_message"),
                        dialogResult =>
                        {
                            _isTrainingMode = true;
                            _requiredPictureCount = checkedToken.Training;
                            if (!dialogResult)
                            {
                                IsImageRecognitionVisible = true;
                                DisplayMessage(TextProvider.GetValue("token_not_trained") + ". " + TextProvider.GetValue("click_button_for_training"), false);
                                return;
                            }
                            _fprTokenNeedsUpdate = true;
                            StartCamera(checkedToken.Training, false);
                        }, 
                        "Yes", "No");
                    return;
                }

                // The PIN is fetched once and cached in _verifiedFaceSensePin; "FPR" is the key
                // when the token has no Id.
                if (string.IsNullOrEmpty(_verifiedFaceSensePin))
                {
                    var pin = await GetKeyModelAsync(selectedTokenAssignment.Token?.Id ?? "FPR", false, _selectedAuthMethod.Name.ToString()).ConfigureAwait(true);
                    _verifiedFaceSensePin = pin;
                }
                OtpPin = _verifiedFaceSensePin;

                ElementVisibilityChangeCallback?.Invoke(3, true);
                IsImageRecognitionVisible = true;
                return;
            }
            catch (Exception e)
            {
                LoggerService.Error(Tag, ExceptionUtil.GetMessage(e));
                return;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// In registration mode (auth false) it queues pictureCount actions, each waiting 500 ms,
        /// with index-based messages; for example, 3 gives look directly, tilt right, tilt left. In
        /// auth mode pictureCount is ignored and two look-directly actions are queued, waiting 500
        /// ms and 0 ms. The completion callback is reset and assigned before the camera starts.
        /// </summary>
        private void StartCamera(int pictureCount, bool auth = true)
        {
            IsBusy = true;
            IsImageRecognitionVisible = false;
            _completionCallbackReceived = false;

            if (!auth)
            {
                _faceDetectionService.ActionList = new List<CameraAction>();
                for (var i = 0; i < pictureCount; i++)
                {
                    _faceDetectionService.ActionList.Add(new CameraAction { Id = Guid.NewGuid(), Message = GetMessageForIndex(i), MilliSecondsWaiting = 500, AutomaticallyTake = _autoCapture });
                }
            }
            else
            {
                var initialWaitAction = new CameraAction { Id = Guid.NewGuid(), Message = GetMessageForIndex(0), MilliSecondsWaiting = 500, AutomaticallyTake = _autoCapture };
                var finalAction = new CameraAction { Id = Guid.NewGuid(), Message = GetMessageForIndex(0), MilliSecondsWaiting = 0, AutomaticallyTake = _autoCapture };
                _faceDetectionService.ActionList = new List<CameraAction> { initialWaitAction, finalAction };
            }

            // The completion callback and file cleanup are set before the camera starts, so the
            // first result goes to DoVerifyTrain.
            _faceDetectionService.CallbackWhenCompleted = DoVerifyTrain;
            _faceDetectionService.ClearFiles();
            _faceDetectionService.StartCamera();
        }

        /// <summary>
        /// Indexes 1 to 4 have their own prompt; 0, negatives and 5 or more all get the
        /// look-directly prompt.
        /// </summary>
        private string GetMessageForIndex(int index)
        {
            switch (index)
            {
                case 1:
                    return "Tilt right and take a picture";
                case 2:
                    return "Tilt left and take a picture";
                case 3:
                    return "Look down and take a picture";
                case 4:
                    return "Look up and take a picture";
                default:
                    return "Look directly and take a picture";
            }
        }

        /// <summary>
        /// Sends only the last action's photo, which in auth mode is the second capture. Any
        /// exception while reading the file yields null without setting ErrorMessage. The PIN is
        /// included only when the policy requires it.
        /// </summary>
        private async Task<FaceSenseCredential> GetFaceSenseCredentialAsync()
        {
            if (_faceDetectionService.ActionList == null || _faceDetectionService.ActionList.Count == 0)
            {
                ErrorMessage = TextProvider.GetValue("get_images_failed_press_start");
                return null;
            }

            return await Task.Factory.StartNew(() =>
            {
                try
                {
                    var imageData = Convert.ToBase64String(File.ReadAllBytes(_faceDetectionService.ActionList.Last().PhotoPath));
                    var credential = new FaceSenseCredential
                    {
                        AuthMethod = _selectedAuthMethod.Name,
                        DetectFace = true,
                        Data = imageData,
                        Pin = _pinReqired ? OtpPin : null,
                    };
                    return credential;
                }
                catch (Exception)
                {
                }
                return null;
            });
        }

        /// <summary>
        /// Sends every action's photo in queue order. One unreadable photo discards the whole
        /// credential and returns null, without setting an error message.
        /// </summary>
        private async Task<FaceSenseRegisterCredential> GetFaceSenseRegisterCredentialAsync()
        {
            if (_faceDetectionService.ActionList == null || _faceDetectionService.ActionList.Count == 0)
            {
                ErrorMessage = TextProvider.GetValue("get_images_failed_press_start");
                return null;
            }

            return await Task.Factory.StartNew(() =>
            {
                var credential = new FaceSenseRegisterCredential
                {
                    AuthMethod = _selectedAuthMethod.Name,
                    DetectFace = true,
                    Images = new List<FaceSenseImage>(),
                    Pin = _pinReqired ? OtpPin : null,
                };
                try
                {
                    foreach (var action in _faceDetectionService.ActionList)
                    {
                        var imageData = Convert.ToBase64String(File.ReadAllBytes(action.PhotoPath));
                        credential.Images.Add(new FaceSenseImage { Data = imageData });
                    }
                    return credential;
                }
                catch (Exception)
                {
                }
                return null;
            });
        }

        /// <summary>
        /// Like the face setup, but with no policy fetch. The token picker is shown whenever any
        /// FIDO2 tokens exist, and IsBusy is cleared in finally.
        /// </summary>
        private async Task UpdateUIForFido2AsyncUI()
        {
            IsBusy = true;
            try
            {
                var tokenList = await GetTokenAssignmentListAsyncUI(_selectedAuthMethod.Name.ToString()).ConfigureAwait(true);
                if (tokenList == null)
                {
                    return;
                }

                if (tokenList.Count == 0)
                {
                    DisplayErrorForAuthMethodInitiate(2, TextProvider.GetValue("no_fido2_tokens_found_for_user")); 
                    return;
                }

                TokenAssignments = tokenList;
                IsFido2 = true;
                IsTokensVisible = true;
                SelectDefaultTokenAssignment(tokenList);
                ElementVisibilityChangeCallback?.Invoke(2, true);
            }
            catch (Exception e)
            {
                LoggerService.Error(Tag, e);
                DisplayErrorForAuthMethodInitiate(2, TextProvider.GetValue("error_in_getting_token_on_server"));
            }
            finally
            {
                IsBusy = false;
            }
        }
        
    }
}
