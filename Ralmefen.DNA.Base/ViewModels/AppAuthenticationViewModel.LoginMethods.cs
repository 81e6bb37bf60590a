/*
 * Runs the logon screen for one authentication request. SetupWithParam seeds per-request state
 * from a LoginRequest. InitAsyncUI loads and decrypts stored accounts, picks one and may start the
 * server logon, and ContinueWithLogonTaskAysncUI sends each later button press to the first server
 * call, an on-demand OTP send, or verification of the current step. Once a logon procedure exists,
 * the step's methods are pushed into bindable properties and the chosen method is turned into a
 * Credential. The VerifyAsync result then leads to token registration, a server error, or saved
 * preferences and PINs followed by the success handler. State is shared through fields such as
 * _authcParameter, _accountPreference, _selectedAuthMethod and _credential, so SetupWithParam must
 * run before InitAsyncUI.
 */
using Ralmefen.DNA.Base.Database;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Models;
using IO.Swagger.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Ralmefen.DNA.Base.ViewModels
{
    public partial class AppAuthenticationViewModel : BaseViewModel
    {
        /// <summary>
        /// Resets all per-request state from the given request; it must run before InitAsyncUI,
        /// which reads _authcParameter.SsoUrl and LoginRequest.ShowLogonRequest.
        /// </summary>
        public void SetupWithParam(LoginRequest loginRequest)
        {
            LoginRequest = loginRequest;

            // Preferences start with empty lists; UpdateUIWithLoginMethodsAsyncUI reads
            // AuthMethodPreferences from this object and UpdatePreferencesAsync writes the whole
            // object back as JSON for the selected account.
            _accountPreference = new AccountPreference
            {
                TokenPreferences = new List<TokenPreference>(),
                AuthMethodPreferences = new List<AuthMethodPreference>(),
                GeneralPreferences = new List<GeneralPreference>()
            };

            _authcParameter = new AuthcParameter
            {
                ApplicationName = loginRequest.AppName,
                Url = loginRequest.Url,
                DomainId = loginRequest.DomainId,
                SsoUrl = loginRequest.SsoUrl,
                Sid = loginRequest.Sid,
                UserId = loginRequest.UserId,
                PassBack = loginRequest.PassBack
            };

            _authcParameter.OriginalSsoUrl = _authcParameter.SsoUrl;
            if (!_authcParameter.SsoUrl.Contains("/sso/v1"))
                _authcParameter.SsoUrl += "/sso/v1";

            // These collections and the stand-by registration request are recreated on each call,
            // so values gathered for an earlier request on the same instance are dropped.
            _passwordKeyItemsList = new List<KeyStorkeItem>();
            _openTextKeyItemsList = new List<KeyStorkeItem>();
            _standByTokenRegisterRequest = new TokenRegisterRequest();
            ContinueBtnText = TextProvider.GetValue("continue");
            _keyModelList = new List<KeyModel>();

            try
            {
                // DeviceInfo is JSON text; if deserialization throws, the exception is logged,
                // LogonDeviceInfo keeps its previous value and setup still completes.
                LogonDeviceInfo info = JsonConvert.DeserializeObject<LogonDeviceInfo>(LoginRequest.DeviceInfo);
                LogonDeviceInfo = info;
            }
            catch (Exception ex)
            {
                LoggerService.Error(Tag, ex);
            }
        }

        /// <summary>
        /// Only sets a generic localized error and logs the exception; it does not touch IsBusy or
        /// the verification flags.
        /// </summary>
        void TaskException(Exception ex)
        {
            ErrorMessage = TextProvider.GetValue("error_occured");
            LoggerService.Error(Tag, ex);
        }

        /// <summary>
        /// Handler for the continue action: a missing logon procedure starts the server logon,
        /// otherwise the press either sends an on-demand OTP or verifies the current step.
        /// </summary>
        async Task ContinueWithLogonTaskAysncUI()
        {
            // defence against multiple clicks
            lock (this)
            {
                // Debounce: a call arriving less than half a second after the last accepted one
                // returns at once, and the timestamp moves only when a call is accepted; clicks at
                // 0.0s and 0.3s run once, a third at 0.6s runs again.
                if ((DateTime.Now - _lastLogonInvokeTime).TotalSeconds < 0.5)
                {
                    return;
                }

                _lastLogonInvokeTime = DateTime.Now;
            }

            // A null service or a null LogonProcedure both mean no server logon has been started
            // yet.
            if (_authenticationService?.LogonProcedure == null)
            {
                // this is the first time
                await StartServerLogonAsync();
            }
            else
            {
                // While the on-demand OTP flag is set, the press goes to SendOtpAsyncUI instead of
                // verifying a credential.
                if (_verifingWithOnDemandOTP)
                {
                    await SendOtpAsyncUI(false);
                }
                else
                {
                    await LoginVerifyAsyncUI();
                }
            }
        }

        /// <summary>
        /// Loads accounts, decrypts their identifiers, narrows them to the request's SSO base URL,
        /// preselects one and, when the choice is unambiguous, starts the server logon without
        /// waiting for a press.
        /// </summary>
        public async Task InitAsyncUI()
        {
            IsBusy = true;

            LoggerService.Info(LogLevel.Info, Tag, "getting accounts from database");
            // ConfigureAwait(true) keeps the continuation on the captured context, which the bound
            // property updates below rely on.
            List<AccountItem> baseAccounts = await _localDatabaseService.GetAccounts().ConfigureAwait(true);

            // With no stored accounts, IsBusy is cleared, AccountList is left as it was and no
            // logon starts.
            if (baseAccounts == null || baseAccounts.Count == 0)
            {
                LoggerService.Info(LogLevel.Info, Tag, "no accounts found in database");

                IsBusy = false;
                return;
            }

            foreach (AccountItem accountItem in baseAccounts)
            {
                // Identifiers are replaced in place with the platform-decrypted values, so the
                // later comparison of ServerUserId with _authcParameter.UserId works on the
                // returned values.
                accountItem.ServerUserId = PlatformService.GetDecryptDataForPlatform(accountItem.ServerUserId);
                accountItem.DomainId = PlatformService.GetDecryptDataForPlatform(accountItem.DomainId);
                accountItem.DNARegistrationId = PlatformService.GetDecryptDataForPlatform(accountItem.DNARegistrationId);
            }

            // If no account matches the base URL, all accounts are kept; for example with 3 stored
            // accounts and 0 matches the list shows all 3 while the log reports 0.
            var accounts = baseAccounts.Where(i => i.IsSameBaseUrl(_authcParameter.SsoUrl)).ToList();
            if (accounts.Count > 0)
            {
                baseAccounts = accounts;
            }

            LoggerService.Info(LogLevel.Info, Tag, $"{accounts.Count} accounts found with baseurl matched");

            AccountList = new ObservableCollection<AccountItem>(baseAccounts);

            // pre select
            bool log = false;

            // No user id came with the request, so the account is chosen locally.
            if (string.IsNullOrEmpty(_authcParameter.UserId))
            {
                // When the request asks to show the logon request but names no user, an alert is
                // shown and the screen navigates away without setting a selection.
                if (LoginRequest.ShowLogonRequest)
                {
                    await PlatformService.DisplayAlert(TextProvider.GetValue("account_not_found"),
                        TextProvider.GetValue("account_not_found_with_matching_user"));
                    await PlatformService.NavigateFromAsync();
                    return;
                }

                // Prefers the platform's default account when it is in the list, otherwise the
                // first entry; AccountList is non-empty here because of the earlier empty check,
                // and SingleOrDefault throws if two entries share that AccountId.
                _selectedAccount = AccountList.Where(i => i.AccountId == PlatformService.DefaultAccount?.AccountId)
                    .SingleOrDefault() ?? AccountList[0];

                // Logon starts on its own only when exactly one account is listed; with several,
                // the user must pick one and press continue.
                log = AccountList.Count == 1;

                LoggerService.Info(LogLevel.Info, Tag, log ? "can continue with login with first account" : "no valid account found");
            }
            else
            {

                // The first account, from the filtered or fallback list, whose decrypted
                // ServerUserId equals the requested user id is chosen.
                AccountItem item = baseAccounts.FirstOrDefault(i => i.ServerUserId == _authcParameter.UserId);
                if (item == null)
                {
                    LoggerService.Info(LogLevel.Info, Tag, "didn't find a matching account with userid");

                    await PlatformService.DisplayAlert(TextProvider.GetValue("account_not_found"), TextProvider.GetValue("account_not_found_with_matching_user"));
                    await PlatformService.NavigateFromAsync();
                    return;
                }

                LoggerService.Info(LogLevel.Info, Tag, "found a matching account with userid");
                _selectedAccount = item;

                // A matched user id always starts the logon at once.
                log = true;
            }

            IsBusy = false;

            // The selection was written to the field, not the property, so both change
            // notifications are raised by hand after IsBusy is cleared.
            OnPropertyChanged("AccountList");
            OnPropertyChanged("SelectedAccount");

            if (SelectedAccount != null)
            {
                IsEnabledVerifyButton = true;
            }

            if (log)
            {
                await StartServerLogonAsync();
            }
        }

        /// <summary>
        /// Requires the procedure, its step list and the first method list; if any is null, it
        /// logs, sets a localized error and returns without changing the method UI.
        /// </summary>
        private async Task LoadLoginMethodsAsyncUI()
        {
            if (_authenticationService.LogonProcedure == null || _authenticationService.LogonProcedure.LogonStepList == null || _authenticationService.FirstAuthMethodList == null)
            {
                LoggerService.Error(Tag, "error invoking auth process null data");
                ErrorMessage = TextProvider.GetValue("error_invoking_auth_process_null_data");
                return;
            }

            LoggerService.Info(LogLevel.Info, Tag, "ready to update UI with logon methods");
            await UpdateUIWithLoginMethodsAsyncUI();
        }

        /// <summary>
        /// FirstAuthMethodList is read without its own null check here, so callers must make sure
        /// it is set, as LoadLoginMethodsAsyncUI does.
        /// </summary>
        private async Task UpdateUIWithLoginMethodsAsyncUI()
        {
            if (_authenticationService?.LogonProcedure?.LogonStepList == null)
            {
                return;
            }

            // An empty step list or an empty method list hides the method controls, sets the error
            // text, updates the progress to the server's current step and shows an alert.
            if (_authenticationService.LogonProcedure.LogonStepList.Count == 0 || _authenticationService.FirstAuthMethodList.Count == 0)
            {
                HideAuthMethods("UpdateUIWithLoginMethods");
                ErrorMessage = TextProvider.GetValue("no_login_methods");
                ElementVisibilityChangeCallback.Invoke(1, false);
                CurrentStep = _authenticationService.LogonProcedure.CurrentStep.GetValueOrDefault();
                ProgressRefresh = true;
                // generate a error and display a message
                await DisplayAlert(TextProvider.GetValue("error"), TextProvider.GetValue("no_login_methods")).ConfigureAwait(true);
                LoggerService.Error(Tag, "Logon method list is empty");
            }
            else
            {
                // With methods available, the account list is locked and the method controls are
                // shown before the list is filled.
                AccountListEnabled = false;

                IsAuthMethodsVisible = true;

                LoggerService.Info(LogLevel.Info, Tag, "logon method list is valid");

                // The challenge-response flag is taken from the first step in the list only.
                _challengeAndResponse = _authenticationService.LogonProcedure.LogonStepList[0].ChallengeResponse
                    .GetValueOrDefault();
                AuthenticationTypes =
                    new ObservableCollection<AuthMethodObj>(_authenticationService.FirstAuthMethodList);
                LoggerService.Info(LogLevel.Info, Tag, "getting the first method list");

                IsAuthMethodEnabled = true;

                // The count check below runs after this call, so it sees AuthenticationTypes as
                // this call leaves it.
                ClearLogonMethodsForPlatfrom();

                LoggerService.Info(LogLevel.Info, Tag, "logon method filtered");

                AuthMethodObj selectedStoredLogonMethod = null;

                // A stored preference for the current step is matched by method name against the
                // server's first method list; if that method is no longer offered, the result is
                // null and the first listed type is used instead.
                if (_accountPreference.AuthMethodPreferences.Any(i =>
                    i.StepNumber == _authenticationService.LogonProcedure.CurrentStep))
                {
                    AuthMethodPreference localPref = _accountPreference.AuthMethodPreferences.FirstOrDefault(i =>
                        i.StepNumber == _authenticationService.LogonProcedure.CurrentStep);
                    selectedStoredLogonMethod = _authenticationService.FirstAuthMethodList.FirstOrDefault(i => i.Name.ToString() == localPref.AuthMethodName);
                    LoggerService.Info(LogLevel.Info, Tag, "load selected from preferences");
                }

                // Both branches update the step progress, but only a non-empty list raises the
                // collection notification and sets SelectedAuthMethod.
                if (AuthenticationTypes.Count > 0)
                {
                    OnPropertyChanged("AuthenticationTypes");
                    LoggerService.Info(LogLevel.Info, Tag, "auth method list loaded to UI");

                    SelectedAuthMethod = selectedStoredLogonMethod ?? AuthenticationTypes[0];

                    CurrentStep = _authenticationService.LogonProcedure.CurrentStep.GetValueOrDefault();
                    TotalSteps = _authenticationService.LogonProcedure.TotalSteps.GetValueOrDefault();
                    ProgressRefresh = true;
                }
                else
                {
                    CurrentStep = _authenticationService.LogonProcedure.CurrentStep.GetValueOrDefault();
                    TotalSteps = _authenticationService.LogonProcedure.TotalSteps.GetValueOrDefault();
                    ProgressRefresh = true;
                }
            }
        }


        /// <summary>
        /// Builds the credential for the selected method. Each named method has its own builder,
        /// and any other method falls through to a generic credential carrying the typed text. A
        /// null result makes LoginVerifyAsyncUI stop without calling the server.
        /// </summary>
        async Task<Credential> GetCredentialForAuthMethodAsyncUI()
        {
            LoggerService.Info(LogLevel.Info, Tag, "getting credentials for selected method");

            if (_selectedAuthMethod == null)
            {
                LoggerService.Error(Tag, "Selected auth method is null");
                return null;
            }

            if (_selectedAuthMethod.Name == AuthMethodEnum.QNA)
            {
                return GetQnACredentials();
            }

            if (_selectedAuthMethod.Name == AuthMethodEnum.PCDNA || _selectedAuthMethod.Name == AuthMethodEnum.MOBDNA)
            {
                return GetDevicePrintCredentials();
            }
            else if (_selectedAuthMethod.Name == AuthMethodEnum.KSBIO)
            {
                return GetKeystrokeCredentials();
            }
            else if (_selectedAuthMethod.Name == AuthMethodEnum.GRIDoS)
            {
                return GetGridGoCredentials();
            }
            else if (_selectedAuthMethod.Name == AuthMethodEnum.GRID)
            {
                return GetGridCardCredentials();
            }
            else if (_selectedAuthMethod.Name == AuthMethodEnum.U2F)
            {
                return GetU2FCredentials();
            }
            else if (_selectedAuthMethod.Name == AuthMethodEnum.FIDO2)
            {
                return await GetFido2Credentials();
            }
            else if (_selectedAuthMethod.Name == AuthMethodEnum.OTP || _selectedAuthMethod.Name == AuthMethodEnum.OTPoD || _selectedAuthMethod.Name == AuthMethodEnum.ECODE)
            {
                return GetOtpCredentials();
            }
            else if (_selectedAuthMethod.Name == AuthMethodEnum.ACCESS_CARD)
            {
                return GetAccessCardCredentials();
            }
            else if (_selectedAuthMethod.Name == AuthMethodEnum.CONFIRM)
            {
                return GetSimpleConfirmCredentials();
            }
            else if (_selectedAuthMethod.Name == AuthMethodEnum.LOCAL_AUTH)
            {
                return GetLocalAuthCredentials();
            }
            else if (_selectedAuthMethod.Name == AuthMethodEnum.FPR)
            {
                // In training mode, face verification runs DoVerifyTrain with an empty callback
                // and returns null, so no server verification follows from this press.
                if (_isTrainingMode)
                {
                    DoVerifyTrain(() =>
                    {
                    });

                    return null;
                }
                else
                    return await GetFaceSenseCredentialAsync().ConfigureAwait(true);
            }
            else if (_selectedAuthMethod.Name == AuthMethodEnum.CNR)
            {
                return GetCnRCredentials();
            }
            else if (_selectedAuthMethod.Name == AuthMethodEnum.FGP)
            {
                return GetFingerprintCredentialAsync();
            }

            LoggerService.Info(LogLevel.Info, Tag, "getting with generic credentials");

            // Generic credential: the token assignment id is taken only when an assignment is
            // selected, and the typed text is sent as Otp.
            Credential creds = new Credential
            {
                TokenAssignmentId = _selectedTokenAssignment?.Id,
                AuthMethod = _selectedAuthMethod.Name
            };

            // SPASS is flagged so LoginVerifyAsyncUI can keep the static password on success or
            // clear it on failure.
            if(_selectedAuthMethod.Name == AuthMethodEnum.SPASS)
            {
                _verifingStaticPass = true;
            }

            creds.Otp = _credential;

            return creds;
        }

        /// <summary>
        /// Verifies the current step with one credential; _verifing blocks re-entry, and every
        /// early return before the try block resets it by hand.
        /// </summary>
        private async Task LoginVerifyAsyncUI()
        {
            if (_verifing)
            {
                return;
            }

            _verifing = true;

            LoggerService.Info(LogLevel.Info, Tag, "login verification start");
            ErrorMessage = "";

            // The empty-input check applies only while the password field is visible; methods
            // without that field go straight to building a credential.
            if (IsPasswordVisible && string.IsNullOrEmpty(_credential))
            {
                ErrorMessage = TextProvider.GetValue("credentials_not_entered");
                LoggerService.Info(LogLevel.Info, Tag, "credentials not enterted");
                _verifing = false;
                return;
            }

            // Cleared before the credential is built, so only the generic SPASS path can set it
            // for this attempt.
            _verifingStaticPass = false;

            IsEnabledVerifyButton = false;

            List<Credential> credentials = new List<Credential>();
            Credential credential = await GetCredentialForAuthMethodAsyncUI();
            if (credential == null)
            {
                LoggerService.Error(Tag, "credentials is null");
                _verifing = false;
                return;
            }

            // The JWT is attached to the single credential; the list sent to VerifyAsync always
            // holds exactly one element.
            credential.Jwt = _jwtToken;
            credentials.Add(credential);

            IsBusy = true;

            try
            {
                LoggerService.Info(LogLevel.Info, Tag, "got credentials and starting verify");
                var result = await _authenticationService.VerifyAsync(credentials).ConfigureAwait(true);

                // Treated as failure when Data is null, Error is anything but 0, or Result is
                // null; with Data null, the lifted comparison null != 0 is true, so that case
                // enters here too.
                if (result.Data?.Error != 0 || result.Data?.Result == null)
                {
                    LoggerService.Error(Tag, result.Data?.Message ?? null);

                    // No response body, so the message comes from the transport result code.
                    if (result.Data == null)
                    {
                        LoggerService.Info(LogLevel.Info, Tag, string.Format("VerifyAsync data empty {0}", result.Code));

                        ErrorMessage = TextProvider.GetNetworkErrorMessage(result.Code, result.ErrorMessage);
                        DisplayTryAgainOnServerError();
                        IsBusy = false;
                        return;
                    }

                    // cleaning partial details on spass verification fail
                    if (_verifingStaticPass)
                    {
                        _verifingStaticPass = false;
                        _verifiedStaticPass = null;

                        LoggerService.Info(LogLevel.Info, Tag, "cleaning spass");
                    }

                    // this is inactive token error so flow changes to token registration
                    if (result.Data.Error == 170 || result.Data.Error == 160)
                    {
                        LoggerService.Info(LogLevel.Info, Tag, "inactive token or new token");

                        PlatformService.DisplayYesNo(TextProvider.GetValue(result.Data.Error == 160 ? "token_not_found" : "token_inactive"), TextProvider.GetValue(result.Data.Error == 160 ? "new_token_message" : "token_inactive_dialog_message"), (bool dialogResult) =>
                        {
                            if (!dialogResult)
                                return;

                            IsEnabledVerifyButton = true;

                            _standByTokenRegisterRequest.IsRegister = result.Data.Error == 160;
                            _standByTokenRegisterRequest.AuthMethod = _selectedAuthMethod.Name.Value;
                            _standByTokenRegisterRequest.TokenAssignmentId = result.Data.Result?.TokenAssignmentId;
                            PlatformService.NavigateToOnUI(typeof(RegisterLogonTokenViewModel), _standByTokenRegisterRequest, true);
                        }, "Yes", "No");
                    }
                    else
                    {
                        Debug(result.Data.Message);
                        string serverErrorMessage = TextProvider.GetServerErrorMessage(result.Data.Error, result.Data.Message);

                        // Any other server error goes to OnSubmitCredentialError with a localized
                        // message built from the code and the server text, plus any partial
                        // result.
                        OnSubmitCredentialError(serverErrorMessage, result.Data.Error.GetValueOrDefault(), result.Data.Result);

                        DisplayTryAgainOnServerError();
                    }

                    IsBusy = false;
                    return;
                }

                LoggerService.Info(LogLevel.Info, Tag, "step verify complete");

                // spass verification done
                if (_verifingStaticPass)
                {
                    _verifingStaticPass = false;
                    _verifiedStaticPass = _credential;
                    await UpdateKeyModelAsync("SPASS", _credential, true, AuthMethodEnum.SPASS.ToString()).ConfigureAwait(true);
                }

                // Order matters: the PIN and preferences are saved before the success handler
                // moves on, while the current step and selected method still describe the step
                // just verified.
                await SaveVerifiedPinAsync().ConfigureAwait(true);
                await UpdatePreferencesAsync().ConfigureAwait(true);

                LoggerService.Info(LogLevel.Info, Tag, "perf updated");

                await OnSubmitCredentialSuccessAsyncUI(result.Data.Result);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and passed to OnExceptionAsyncUI; the finally block
                // re-enables verification and clears IsBusy on every path through the try block.
                LoggerService.Error(Tag, ExceptionUtil.GetMessage(ex));
                await OnExceptionAsyncUI(ex);
            }
            finally
            {
                // enable everything
                _verifing = false;
                IsBusy = false;
            }
        }

        /// <summary>
        /// Keeps one method preference per step number: exactly one entry is updated in place,
        /// while zero or duplicate entries are all removed and replaced by one new entry. For
        /// example, two entries for step 2 become a single entry with the current method.
        /// CurrentStep must have a value when a new entry is added.
        /// </summary>
        private async Task UpdatePreferencesAsync()
        {
            LoggerService.Info(LogLevel.Info, Tag, "updating prefs");

            if (_accountPreference.AuthMethodPreferences.Count(i => i.StepNumber == _authenticationService.LogonProcedure.CurrentStep) == 1)
            {
                AuthMethodPreference pref = _accountPreference.AuthMethodPreferences.Single(i =>
                    i.StepNumber == _authenticationService.LogonProcedure.CurrentStep);
                if (pref.AuthMethodName != _selectedAuthMethod.Name.ToString())
                {
                    pref.AuthMethodName = _selectedAuthMethod.Name.ToString();
                    LoggerService.Info(LogLevel.Info, Tag, "changed prefs");
                }
            }
            else
            {
                _accountPreference.AuthMethodPreferences.RemoveAll(i =>
                    i.StepNumber == _authenticationService.LogonProcedure.CurrentStep);
                _accountPreference.AuthMethodPreferences.Add(new AuthMethodPreference
                {
                    AuthMethodName = _selectedAuthMethod.Name.ToString(),
                    StepNumber = _authenticationService.LogonProcedure.CurrentStep.Value,
                });

                LoggerService.Info(LogLevel.Info, Tag, "new prefs");
            }

            // Token preferences follow the same one-entry rule, keyed by method name instead of
            // step, and only when a token assignment is selected.
            if (_selectedTokenAssignment != null)
            {
                LoggerService.Info(LogLevel.Info, Tag, "got a token id to save");

                if (_accountPreference.TokenPreferences.Count(i => i.AuthMethodName == _selectedAuthMethod.Name.ToString()) == 1)
                {
                    TokenPreference item = _accountPreference.TokenPreferences.Single(i => i.AuthMethodName == _selectedAuthMethod.Name.ToString());
                    if (item.TokenId != _selectedTokenAssignment.TokenAssignmentId)
                    {
                        item.TokenId = _selectedTokenAssignment.TokenAssignmentId;
                        LoggerService.Info(LogLevel.Info, Tag, "changed token prefs");
                    }
                }
                else
                {
                    _accountPreference.TokenPreferences.RemoveAll(i => i.AuthMethodName == _selectedAuthMethod.Name.ToString());
                    _accountPreference.TokenPreferences.Add(new TokenPreference
                    {
                        AuthMethodName = _selectedAuthMethod.Name.ToString(),
                        TokenId = _selectedTokenAssignment.TokenAssignmentId,
                    });

                    LoggerService.Info(LogLevel.Info, Tag, "new token prefs");
                }
            }

            // The whole preference object is serialized and stored against the selected account's
            // id, so _selectedAccount must be set by now.
            await _localDatabaseService.UpdatePreferenceItem(new PreferenceItem
            {
                AccountId = _selectedAccount.AccountId,
                DefaultValues = JsonConvert.SerializeObject(_accountPreference)
            });
        }

        /// <summary>
        /// Stores the verified PIN under a per-method key and keeps a copy in the matching field.
        /// With no PIN, only FIDO2 records anything, and it does so with a null value.
        /// </summary>
        private async Task SaveVerifiedPinAsync()
        {
            LoggerService.Info(LogLevel.Info, Tag, "saving part creds");

            if (string.IsNullOrEmpty(OtpPin))
            {

                if (_selectedAuthMethod.Name == AuthMethodEnum.FIDO2)
                {
                    await UpdateKeyModelAsync("FIDO2", null, false, AuthMethodEnum.FIDO2.ToString());
                }

                return;
            }

            AuthMethodEnum? authType = _selectedAuthMethod.Name;

            // For CNR, the product picks which case below runs, but the method name passed to
            // UpdateKeyModelAsync stays CNR; any other product leaves CNR, which matches no case,
            // so nothing is saved.
            if (authType == AuthMethodEnum.CNR)
            {
                switch (_selectedProduct)
                {
                    case "MobileID": authType = AuthMethodEnum.OTP;
                        break;
                    case "GridGo": authType = AuthMethodEnum.GRIDoS;
                        break;
                }
            }

            if(authType.HasValue)
            {
                switch (authType.GetValueOrDefault())
                {
                    case AuthMethodEnum.GRID:
                        // The GRID and GRIDoS cases dereference _selectedTokenAssignment without a
                        // null check, so a selected assignment is required; only a missing Token
                        // falls back to the literal id.
                        string tokenid = _selectedTokenAssignment.Token?.Id ?? "GRID";
                        string value = OtpPin;
                        bool v = false;
                        await UpdateKeyModelAsync(tokenid, value, v, _selectedAuthMethod.Name.ToString());
                        _verifiedGridPin = OtpPin;
                        break;
                    case AuthMethodEnum.GRIDoS:
                        tokenid = _selectedTokenAssignment.Token?.Id ?? "GRIDGO";
                        value = OtpPin;
                        v = false;
                        await UpdateKeyModelAsync(tokenid, value, v, _selectedAuthMethod.Name.ToString());
                        _verifiedGridOnScreenPin = OtpPin;
                        break;
                    case AuthMethodEnum.OTP:
                        tokenid = _selectedTokenAssignment?.Token?.Id ?? "OTP";
                        value = OtpPin;
                        v = false;
                        await UpdateKeyModelAsync(tokenid, value, v, _selectedAuthMethod.Name.ToString());
                        _verifiedOTPPin = OtpPin;
                        break;
                    case AuthMethodEnum.OTPoD:
                        // The OTPoD key id is taken from the selected channel's assignment first,
                        // then the token id from the last logon, then the literal "OTPOD".
                        tokenid = _selectedTokenChannel?.TokenAssignment?.Id ?? _otpODLastLogonUsedTokenId ?? "OTPOD";
                        value = OtpPin;
                        v = false;
                        await UpdateKeyModelAsync(tokenid, value, v, _selectedAuthMethod.Name.ToString());
                        _verifiedOTPODPin = OtpPin;
                        break;
                    case AuthMethodEnum.ACCESS_CARD:
                        tokenid = _matchingAccessCardToken?.Id ?? "ACARD";
                        value = OtpPin;
                        v = false;
                        await UpdateKeyModelAsync(tokenid, value, v, _selectedAuthMethod.Name.ToString());
                        _verifiedAccessCardPin = OtpPin;
                        break;
                    case AuthMethodEnum.U2F:
                        // U2F and FIDO2 share the _verifiedFidoPin field but are stored under
                        // different key ids.
                        tokenid = "FIDO";
                        value = OtpPin;
                        v = false;
                        await UpdateKeyModelAsync(tokenid, value, v, _selectedAuthMethod.Name.ToString());
                        _verifiedFidoPin = OtpPin;
                        break;
                    case AuthMethodEnum.FIDO2:
                        tokenid = "FIDO2";
                        value = OtpPin;
                        v = false;
                        await UpdateKeyModelAsync(tokenid, value, v, _selectedAuthMethod.Name.ToString());
                        _verifiedFidoPin = OtpPin;
                        break;
                    case AuthMethodEnum.FPR:
                        tokenid = _selectedTokenAssignment?.Token?.Id ?? "FPR";
                        value = OtpPin;
                        v = false;
                        await UpdateKeyModelAsync(tokenid, value, v, _selectedAuthMethod.Name.ToString());
                        _verifiedFaceSensePin = OtpPin;
                        break;
                    case AuthMethodEnum.FGP:
                        tokenid = _selectedTokenAssignment?.Token?.Id ?? "FGP";
                        value = OtpPin;
                        v = false;
                        await UpdateKeyModelAsync(tokenid, value, v, _selectedAuthMethod.Name.ToString());
                        _verifiedFingerprintPin = OtpPin;
                        break;
                }
            }
        }
    }
}
