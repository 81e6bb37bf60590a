/*
 * Runs the server-side logon for the selected account in a fixed order. It first checks that an
 * account is chosen and that no policy merge is pending, then loads vault keys and the stored
 * policy. It builds a signed JWT only once per view model, then calls the authentication service's
 * start-logon and user-logon-procedure steps. Finally it compares the remote policy with the
 * stored one, loads account preferences, fills the standby token request and loads the login
 * methods. The fields _jwtToken, _iceCheked, _policyItem and _authcParameter carry state between
 * calls, and every failure path reports through ErrorMessage or an alert and disables the verify
 * button.
 */
using Ralmefen.DNA.Base.Database;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Threading.Tasks;

namespace Ralmefen.DNA.Base.ViewModels
{
    public partial class AppAuthenticationViewModel : BaseViewModel
    {
        /// <summary>
        /// The emergency flag is passed unchanged to both StartLogonAsync and
        /// UserLogonProcedureAsync. The method sets state and UI properties and returns nothing.
        /// </summary>
        public async Task StartServerLogonAsync(bool emergency = false)
        {
            try
            {
                ErrorMessage = "";

                // With no account chosen, the method stops before IsBusy is set, so no busy state
                // needs resetting here.
                if (_selectedAccount == null)
                {
                    LoggerService.Info(LogLevel.Info, Tag, "selected account is empty");
                    ErrorMessage = TextProvider.GetValue("account_not_selected");
                    IsEnabledVerifyButton = false;
                    return;
                }

                
                // A pending policy merge blocks logon whatever the user answers. Answering yes
                // opens the account editor for this account, so logon must be started again after
                // the merge.
                if (_selectedAccount.PolicyMergeRequired)
                {
                    DisplayYesNo(TextProvider.GetValue("action_required"), TextProvider.GetValue("policy_merge_required_msg"), (response) => 
                    {
                        if (response)
                            PlatformService.NavigateToOnUI(typeof(AddOrEditAccountViewModel), _selectedAccount, false);

                    }, null, null);

                    return;
                }

                var keyItems = await _localDatabaseService.GetAccountFromVault(_selectedAccount.AccountId).ConfigureAwait(true);

                if (keyItems?.Count > 0)
                {
                    // The async lambda makes StartNew return a nested task, and this await
                    // finishes with the outer one. Key loading errors are caught and logged inside
                    // the lambda, so a vault failure does not stop the logon.
                    await System.Threading.Tasks.Task.Factory.StartNew(async () =>
                    {
                        try
                        {
                            if (keyItems != null)
                            {
                                await InitKeysFromDBAsync(keyItems).ConfigureAwait(true);
                            }

                        }
                        catch (Exception)
                        {
                            LoggerService.Error(Tag, "local vault keys initializing failed");
                        }
                    }).ConfigureAwait(true);
                }

                // If no policy record exists, dbItem is null and the next line throws into the
                // outer catch. The record is kept so it can be rewritten at the merge step below.
                var dbItem = await _localDatabaseService.GetPolicyItem(_selectedAccount.AccountId).ConfigureAwait(true);
                // The stored policy is kept in _policyItem so it can be compared with the remote
                // policy after logon.
                _policyItem = JsonConvert.DeserializeObject<DNAPolicy>(dbItem.PolicyString);

                // IsBusy stays true from here, and each failure return below sets it back to
                // false.
                IsBusy = true;
                _authcParameter.DomainId = _selectedAccount.DomainId;
                _authcParameter.LoginName = _selectedAccount.LoginId;
                _authcParameter.DnaRegistrationId = _selectedAccount.DNARegistrationId;

                // The previous attempt's logon procedure is cleared and is only set again after
                // UserLogonProcedureAsync succeeds.
                _authenticationService.LogonProcedure = null;
                LoggerService.Info(LogLevel.Info, Tag, "cleaning logon procedure");

                // Token creation and service initialization run only while _jwtToken is empty, so
                // later calls reuse the first token. The payload carries the server user id as
                // sub, a fixed issuer, and sid only when the parameter has one.
                if (string.IsNullOrEmpty(_jwtToken))
                {
                    var payload = new JwtPayload
                    {
                        {"sub",_selectedAccount.ServerUserId },
                        {"iss", "ralmefen.authenticator" }
                    };
                    if (!string.IsNullOrEmpty(_authcParameter.Sid))
                        payload.Add("sid", _authcParameter.Sid);

                    string tokenString = await CreateJWTTokenAsync(payload).ConfigureAwait(true);
                    _jwtToken = tokenString;

                    LoggerService.Info(LogLevel.Info, Tag, "token created");

                    // Initialize runs on a worker thread and is awaited before StartLogonAsync
                    // uses the service.
                    await System.Threading.Tasks.Task.Factory.StartNew(() => _authenticationService.Initialize(_authcParameter)).ConfigureAwait(true);
                    LoggerService.Info(LogLevel.Info, Tag, "service initialized");
                }

                LoggerService.Info(LogLevel.Info, Tag, "Calling StartLogonAsync: " + _authcParameter.Sid +
                    "," + _authcParameter.ApplicationName +
                    "," + _authcParameter.DnaRegistrationId);

                var dnaResponse = await _authenticationService.StartLogonAsync(emergency).ConfigureAwait(true);
                // A response with no Data, for example a network failure, or any nonzero server
                // error ends the logon here.
                if (dnaResponse.Data == null || dnaResponse.Data.Error != 0)
                {
                    IsBusy = false;

                    // These three token errors mean the pending request is no longer usable. Its
                    // notification entry, keyed by PassBack, is removed, and the account details
                    // are refreshed.
                    if (dnaResponse.Data != null && (dnaResponse.Data.Error == ServerErrorHelper.TokenAssignmentNotFound || dnaResponse.Data.Error == ServerErrorHelper.TokenAlreadyActivated || dnaResponse.Data.Error == ServerErrorHelper.TokenAlreadyRenewed))
                    {
                        if (!string.IsNullOrEmpty(_authcParameter?.PassBack))
                        {
                            //reset remote notification setting
                            var id = await _localDatabaseService.RemoveLoginNotificationByKey(_authcParameter.PassBack).ConfigureAwait(true);
                            // A positive id means a stored notification was removed, so the
                            // matching device notification is cleared too.
                            if (id > 0)
                                _deviceService.ClearNotification(id, _authcParameter.PassBack);

                            await PlatformService.UpdateAccountsDetails().ConfigureAwait(true);
                        }

                        // Already activated or already renewed tokens show an alert and leave the
                        // page. Assignment-not-found falls through to the generic error message
                        // below.
                        if (dnaResponse.Data.Error != ServerErrorHelper.TokenAssignmentNotFound)
                        {
                            await PlatformService.DisplayAlert(TextProvider.GetValue("action_already_taken"),
                                TextProvider.GetValue(dnaResponse.Data.Error == ServerErrorHelper.TokenAlreadyActivated ? "token_already_activated" : "token_already_renewed")).ConfigureAwait(true);

                            await PlatformService.NavigateFromAsync().ConfigureAwait(true);
                            return;
                        }
                    }

                    // When there is no Data, a network message is built from the HTTP code.
                    // Otherwise the server's own message is used, and only when it is null is a
                    // text looked up by error code.
                    var msg = dnaResponse.Data == null
                        ? TextProvider.GetNetworkErrorMessage(dnaResponse.Code, dnaResponse.ErrorMessage)
                        : dnaResponse.Data.Message ?? TextProvider.GetServerErrorMessage(dnaResponse.Data.Error, dnaResponse.Data.Message);
                    LoggerService.Error(Tag, msg);
                    IsEnabledVerifyButton = false;
                    ErrorMessage = msg;
                    return;
                }

                // The icon is fetched only when the request has none. A failure here is logged and
                // does not stop the logon.
                if (string.IsNullOrEmpty(LoginRequest.AppIcon))
                {
                    try
                    {
                        //getting remote application details
                        var remoteAppResponse = await _authenticationService.GetApplicationByName(_authcParameter.ApplicationName).ConfigureAwait(true);
                        if (!string.IsNullOrEmpty(remoteAppResponse.Data?.LogoUrl))
                        {
                            LoginRequest.AppIcon = remoteAppResponse.Data.LogoUrl;
                            OnPropertyChanged("LoginRequest");
                        }
                    }
                    catch (Exception)
                    {
                        LoggerService.Error(Tag, "getting application data failed");
                    }
                }

                LoggerService.Info(LogLevel.Info, Tag, "start logon completed");

                // The ICE check runs once per view model. When the server reports ICE steps, the
                // callback switches the UI logon mode.
                if (!_iceCheked)
                {
                    //getting ice logon methods
                    var apiRespinse = await _authenticationService.HasIceLogonStepsAsync(_authcParameter.ApplicationName).ConfigureAwait(true);
                    if (apiRespinse.Data?.Result != null && apiRespinse.Data.Result.Value)
                    {
                        if (ChangeLogonModeUIUpdateCallback != null)
                            ChangeLogonModeUIUpdateCallback?.Invoke();
                    }
                    _iceCheked = true;
                    LoggerService.Info(LogLevel.Info, Tag, "ice logon checked");
                }

                //calling user logon procedure

                var dnaResponseLogin = await _authenticationService.UserLogonProcedureAsync(_authcParameter.LoginName, _authcParameter.DomainId, emergency).ConfigureAwait(true);
                // If Data is null, Data?.Error is null, which is not equal to 0, so a missing body
                // also counts as failure.
                if (dnaResponseLogin.Data?.Result == null || dnaResponseLogin.Data?.Error != 0)
                {
                    IsBusy = false;
                    // A non-200 code gives a network message. A 200 response without a result
                    // gives a server message, with a fixed fallback text.
                    if (dnaResponseLogin.Code != 200)
                        ErrorMessage = TextProvider.GetNetworkErrorMessage(dnaResponseLogin.Code, dnaResponseLogin.ErrorMessage);
                    else
                        ErrorMessage = TextProvider.GetServerErrorMessage(dnaResponseLogin.Data?.Error, dnaResponseLogin.Data?.Message ?? "Cannot get the login details");

                    IsEnabledVerifyButton = false;
                    return;
                }
                LoggerService.Info(LogLevel.Info, Tag, "user logon procedure get completed");

                // The policy is requested under a fixed application name, not
                // _authcParameter.ApplicationName.
                var result = await _authenticationService.GetPolicyAsync("Ralmefen Authenticator").ConfigureAwait(true);

                try
                {
                    //updating policy
                    var policyOptions = result.Data?.Result?.ToObject<DNAPolicyContainer>();
                    if (policyOptions?.Options != null)
                    {
                        var newPolicy = DNAPolicy.GetFromRemoteObject(policyOptions.Options);

                        // A true result is treated as a policy change. The new policy is written
                        // to the stored record, and _policyChange is set only if that database
                        // update succeeded.
                        if (DNAPolicy.CompareTwoPolicies(newPolicy, _policyItem))
                        {
                            //merge required
                            _newPolicyItem = newPolicy;
                            dbItem.PolicyString = JsonConvert.SerializeObject(newPolicy);
                            var status = await _localDatabaseService.UpdatePolicyForMergeRequired(dbItem).ConfigureAwait(true);
                            if (!status)
                                LoggerService.Error(Tag, "remote policy is changed but update in db failed");
                            else
                                _policyChange = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Policy parsing errors are logged and the logon continues with the stored
                    // policy.
                    LoggerService.Error(Tag, "DNA policy deserialize failed. " + ExceptionUtil.GetMessage(ex));
                }

                // Data.Result is non-null here because the failure check above returned otherwise.
                _authenticationService.LogonProcedure = dnaResponseLogin.Data.Result.LogonProcedure;


                // If no preference record exists or it has no default values, _accountPreference
                // keeps whatever value it already held.
                var dbPolicyItem = await _localDatabaseService.GetPreferenceItem(_selectedAccount.AccountId).ConfigureAwait(true);
                if (dbPolicyItem != null && !string.IsNullOrEmpty(dbPolicyItem.DefaultValues))
                {
                    var accountPreference = JsonConvert.DeserializeObject<AccountPreference>(dbPolicyItem.DefaultValues);
                    if (accountPreference != null)
                    {
                        _accountPreference = accountPreference;
                        // Missing auth or token preferences throw into the outer catch and end the
                        // logon. Missing general preferences are replaced with an empty list
                        // instead.
                        if (_accountPreference.AuthMethodPreferences == null ||
                            _accountPreference.TokenPreferences == null)
                            throw new InvalidOperationException($"Auth method and token preferences cannot be null. What got is AuthPref:{_accountPreference.AuthMethodPreferences != null} and TokenPref:{_accountPreference.TokenPreferences != null}");
                        
                        else if (_accountPreference.GeneralPreferences == null)
                            _accountPreference.GeneralPreferences = new List<GeneralPreference>();
                        


                        LoggerService.Info(LogLevel.Info, Tag, "preference data found");
                    }
                }
                // The standby token request takes the login name, preferences and account id
                // gathered above.
                _standByTokenRegisterRequest.Username = _authcParameter.LoginName;
                _standByTokenRegisterRequest.AccountPreference = _accountPreference;
                _standByTokenRegisterRequest.AccountId = _selectedAccount.AccountId;

                await LoadLoginMethodsAsyncUI().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // Any exception, including a missing policy record or invalid preferences, is
                // logged. It disables verify, clears busy and is passed to the shared exception
                // handler.
                LoggerService.Error(Tag, ex);
                IsEnabledVerifyButton = false;
                IsBusy = false;
                await OnExceptionAsyncUI(ex).ConfigureAwait(true);
            }
        }

    }
}
