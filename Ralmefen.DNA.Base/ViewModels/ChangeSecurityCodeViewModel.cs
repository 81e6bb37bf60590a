/*
 * Drives a screen that changes a password, PIN or path after the server has reported that one must
 * be changed, with the kind of change chosen from the error code in the
 * ChangeSecurityCodesRequest. The constructor calls SetupView to pick the labels, messages, event
 * type and fresh validated fields. Init then fetches the token policy, adds its rules to the
 * new-code field and appends the product name to the serial shown. ChangeCodeCommand validates the
 * fields and sends the change. It then rewrites the matching encrypted entry in the local vault
 * and either goes back, opens a success page or reconfigures itself for a follow-up error code.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Base.Validations;
using Ralmefen.DNA.Common.Interfaces;
using Newtonsoft.Json.Linq;

namespace Ralmefen.DNA.Base.ViewModels
{
    public class ChangeSecurityCodeViewModel : BaseViewModel
    {
        ValidatableObject _currentCode;
        ValidatableObject _newCode;
        ValidatableObject _confirmCode;
        /// <summary>
        /// Not readonly: ChangeCodeAsyncUI replaces it when the server asks for a further change,
        /// and SetupView writes EventType into it.
        /// </summary>
        ChangeSecurityCodesRequest _changeSecurityCodesRequest;
        readonly IAuthenticationService _authenticationService;
        readonly ILocalDatabaseService _localDatabaseService;
        readonly IEncryptionService _encryptionService;
        readonly IAsyncTaskErrorHandler _asyncTaskErrorHandler;
        /// <summary>
        /// Product name read from the cached token by GetTokenPoliciesAsyncUI.
        /// UpdateKeyVaultAsyncUI reuses it to decide whether to update the vault entry whose
        /// TokenId is "OTP".
        /// </summary>
        string _productName;

        #region Properties
        /// <summary>
        /// Set by SetupView; as auto-properties these labels raise no PropertyChanged of their own.
        /// </summary>
        public string CurrentCodeMessage { get; set; }
        public string NewCodeMessage { get; set; }
        public string ConfirmCodeMessage { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Token serial from the request, later extended with the product name by
        /// GetTokenPoliciesAsyncUI, which raises the change itself.
        /// </summary>
        public string SerialNumber { get; set; }

        public ValidatableObject CurrentCode
        {
            get => _currentCode;
            set
            {
                _currentCode = value;
                OnPropertyChanged("CurrentCode");
            }
        }
        public ValidatableObject NewCode
        {
            get => _newCode;
            set
            {
                _newCode = value;
                OnPropertyChanged("NewCode");
            }
        }
        public ValidatableObject ConfirmCode
        {
            get => _confirmCode;
            set
            {
                _confirmCode = value;
                OnPropertyChanged("ConfirmCode");
            }
        }
        #endregion

        #region Commands
        public IAsyncCommand ChangeCodeCommand { get; set; }
        public ICommand ConfirmCodeValidationCommand { get; set; }
        public ICommand NewCodeValidationCommand { get; set; }
        public ICommand CurrentCodeValidationCommand { get; set; }
        #endregion
        public ChangeSecurityCodeViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, IEncryptionService encryptionService, ILocalDatabaseService localDatabaseService, IAuthenticationService authenticationService,
        IAsyncTaskErrorHandler asyncTaskErrorHandle, ChangeSecurityCodesRequest changeSecurityCodesRequest) : base(loggerService, appStyles, platformService, "ResetLogonMethodVM")
        {
            _encryptionService = encryptionService;
            _localDatabaseService = localDatabaseService;
            _authenticationService = authenticationService;
            _asyncTaskErrorHandler = asyncTaskErrorHandle;
            // Exceptions that the handler reports go to TaskException, which logs them and shows a
            // generic error text.
            _asyncTaskErrorHandler.ExceptionCallback = TaskException;
            _changeSecurityCodesRequest = changeSecurityCodesRequest;
            // Needs _changeSecurityCodesRequest assigned first, because SetupView writes its
            // EventType.
            SetupView(changeSecurityCodesRequest.ErrorCode);
            SerialNumber = changeSecurityCodesRequest.TokenSerial;
            // Each field command clears the shared error message and re-runs only that field's
            // rules, which gives per-field feedback before submit.
            CurrentCodeValidationCommand = new ActionCommand(() =>
            {
                ErrorMessage = "";
                _currentCode.Validate();
            });

            NewCodeValidationCommand = new ActionCommand(() =>
            {
                ErrorMessage = "";
                _newCode.Validate();
            });
            ConfirmCodeValidationCommand = new ActionCommand(() =>
            {
                ErrorMessage = "";
                _confirmCode.Validate();
            });

            ChangeCodeCommand = new AsyncCommand(ChangeCodeAsyncUI);
        }
        void TaskException(Exception ex)
        {
            ErrorMessage = TextProvider.GetValue("error_occured");
            LoggerService.Error(Tag, ex);
        }
        /// <summary>
        /// Maps the server error code to a kind of change: 405, 406 and 497 mean password, 145, 143
        /// and 142 mean PIN, and 463 means path. For example, 406 gives password labels, EventType
        /// "changePassword" and the expired-password message. Any other code shows "NA" labels and
        /// a not-supported message and leaves EventType as the request had it. It then builds new
        /// empty fields, so any rules that UpdatePinRules added earlier are dropped with the old
        /// objects.
        /// </summary>
        private void SetupView(int errorCode)
        {
            string currentCodeError;
            string newCodeError;
            string confirmCodeError;
            string errorMessage;
            if (errorCode == 405 || errorCode == 406 || errorCode == 497)
            {
                CurrentCodeMessage = TextProvider.GetValue("current_pass");
                NewCodeMessage = TextProvider.GetValue("new_pass");
                ConfirmCodeMessage = TextProvider.GetValue("confirm_new_pass");
                currentCodeError = TextProvider.GetValue("current_pass_required");
                newCodeError = TextProvider.GetValue("new_pass_required");
                confirmCodeError = TextProvider.GetValue("confirm_pass_validation_error");
                _changeSecurityCodesRequest.EventType = "changePassword";
                if (errorCode == 406)
                    errorMessage = TextProvider.GetValue("current_pass_expired_message");
                else if (errorCode == 405)
                    errorMessage = TextProvider.GetValue("current_pass_must_reset");
                else
                    errorMessage = TextProvider.GetValue("current_pass_expire_soon_message");

            }
            else if (errorCode == 145 || errorCode == 143 || errorCode == 142)
            {
                CurrentCodeMessage = TextProvider.GetValue("current_pin");
                NewCodeMessage = TextProvider.GetValue("new_pin");
                ConfirmCodeMessage = TextProvider.GetValue("confirmpin");
                currentCodeError = TextProvider.GetValue("current_pin_required");
                newCodeError = TextProvider.GetValue("new_pin_required");
                confirmCodeError = TextProvider.GetValue("confirm_pin_validation_error");
                _changeSecurityCodesRequest.EventType = "changePin";
                if (errorCode == 145)
                    errorMessage = TextProvider.GetValue("current_pin_must_reset");
                else if (errorCode == 143)
                    errorMessage = TextProvider.GetValue("current_pin_expired_message");
                else
                    errorMessage = TextProvider.GetValue("current_pin_expire_soon_message");
            }
            else if (errorCode == 463)
            {
                CurrentCodeMessage = TextProvider.GetValue("current_path");
                NewCodeMessage = TextProvider.GetValue("new_path");
                ConfirmCodeMessage = TextProvider.GetValue("confirm_new_path");
                currentCodeError = TextProvider.GetValue("current_path_required");
                newCodeError = TextProvider.GetValue("new_path_required");
                confirmCodeError = TextProvider.GetValue("confirm_path_validation_error");
                _changeSecurityCodesRequest.EventType = "changePath";
                errorMessage = TextProvider.GetValue("current_path_expired_message");
            }
            else
            {
                CurrentCodeMessage = "NA";
                NewCodeMessage = "NA";
                ConfirmCodeMessage = "NA";
                currentCodeError = "NA";
                newCodeError = "NA";
                confirmCodeError = "NA";
                errorMessage = TextProvider.GetValue("given_change_event_not_supported");
            }

            Message = errorMessage;

            // The current and new codes only need to be non-empty here; the token policy may add
            // more rules to the new code later.
            CurrentCode = new ValidatableObject
            {
                Value = "",
            };
            _currentCode.Validations.Add(new StringNullOrEmptyValidationRule
            {
                ValidationMessage = currentCodeError
            });
            NewCode = new ValidatableObject()
            {
                Value = ""
            };
            _newCode.Validations.Add(new StringNullOrEmptyValidationRule
            {
                ValidationMessage = newCodeError
            });
            ConfirmCode = new ValidatableObject()
            {
                Value = ""
            };
            // The lambda reads _newCode.Value when validation runs, so the confirmation is
            // compared against whatever the new code holds at that moment.
            _confirmCode.Validations.Add(new ConfirmPinValidationRule(() => _newCode.Value)
            {
                ValidationMessage = confirmCodeError
            });
        }

        /// <summary>
        /// async void, so the caller cannot await it; policy rules and the product name may arrive
        /// after the view is already shown.
        /// </summary>
        public async void Init()
        {
            await GetTokenPoliciesAsyncUI();
        }

        /// <summary>
        /// Without a TokenId nothing is fetched, and the new code keeps only its non-empty rule.
        /// </summary>
        private async Task GetTokenPoliciesAsyncUI()
        {
            if (String.IsNullOrEmpty(_changeSecurityCodesRequest.TokenId))
                return;

            var tokenPolicyResult = await _authenticationService.GetPolicyByTokenAsync(_changeSecurityCodesRequest.TokenId).ConfigureAwait(true);

            // A non-200 code is reported as a network failure. A 200 with no data or a non-zero
            // Error is reported as a server failure with a fallback text.
            if (tokenPolicyResult.Code != 200 || tokenPolicyResult.Data == null || tokenPolicyResult.Data.Error != 0)
            {
                if (tokenPolicyResult.Code != 200)
                    ErrorMessage = TextProvider.GetNetworkErrorMessage(tokenPolicyResult.Code, tokenPolicyResult.ErrorMessage);
                else
                    ErrorMessage = TextProvider.GetServerErrorMessage(tokenPolicyResult.Data?.Error, TextProvider.GetValue("failed_to_get_correct_data"));
                return;
            }
            // Result is treated as a JSON token and converted to GeneralPolicy; a null result or
            // missing Options stops here before any rule is added.
            var data = ((JToken)tokenPolicyResult.Data.Result)?.ToObject<GeneralPolicy>();
            if (data?.Options == null)
            {
                ErrorMessage = "Error when extracting token policy";
                return;
            }
            UpdatePinRules(data.Options);
            // The product-name suffix needs the cached token assignment; without it the serial
            // stays as it is.
            var token = _authenticationService.GetTokenAssignmentFromCache(_changeSecurityCodesRequest.TokenId);
            if (token == null)
                return;
            // Description takes precedence over the product name. Any exception while reading the
            // product name is ignored, which leaves productName empty.
            string productName = "";
            if (!string.IsNullOrEmpty(token.Description))
            {
                productName = token.Description;
            }
            else
            {
                try
                {
                    // Also stored in the field so that UpdateKeyVaultAsyncUI can reuse it.
                    _productName = token.Token.Product?.GetValue("name").ToString();
                    if (!string.IsNullOrEmpty(_productName))
                        productName = _productName;
                }
                catch (Exception)
                {
                    /// Do nothing.   
                }
            }

            if (string.IsNullOrEmpty(productName))
                return;
            // For example, serial ABC123 with description Mobile becomes "ABC123 - Mobile". On a
            // reconfigure, ChangeCodeAsyncUI resets SerialNumber first, so the suffix is not
            // appended twice.
            SerialNumber = $"{SerialNumber} - {productName}";


            // SerialNumber is an auto-property, so the change notification is raised by hand.
            OnPropertyChanged("SerialNumber");

        }

        /// <summary>
        /// Adds policy rules to the new-code field only. PinCharacters is a comma list matched
        /// exactly against N, U, S and L with no trimming. So "N,U" adds the numeric and upper-case
        /// rules, while "N, U" adds only the numeric one. Unknown entries are ignored, and a
        /// repeated entry adds its rule again. Each numeric limit below is applied only when it is
        /// above zero.
        /// </summary>
        void UpdatePinRules(GeneralPolicyOptions options)
        {
            if (!string.IsNullOrEmpty(options.PinCharacters))
            {
                var charList = options.PinCharacters.Split(',');
                foreach (var charItem in charList)
                {
                    // Numeric (1234567890)
                    if (charItem == "N")
                    {
                        var numericRule = new NumericRule()
                        {
                            ValidationMessage = TextProvider.GetValue("must_contain_numbers"),
                        };
                        _newCode.Validations.Add(numericRule);
                    }
                    // Upper Case (A-Z)
                    else if (charItem == "U")
                    {
                        var upperCaseRule = new UpperCharacterRule()
                        {
                            ValidationMessage = TextProvider.GetValue("must_contain_upper"),
                        };
                        _newCode.Validations.Add(upperCaseRule);
                    }

                    // Special Case (!@#$)
                    else if (charItem == "S")
                    {
                        var specialCaseRule = new SpecialCharactorRule()
                        {
                            ValidationMessage = TextProvider.GetValue("must_contain_special"),
                        };
                        _newCode.Validations.Add(specialCaseRule);
                    }



                    // Lower Case (a-z)
                    else if (charItem == "L")
                    {
                        var lowerCaseRule = new LowerCharacterRule()
                        {
                            ValidationMessage = TextProvider.GetValue("must_contain_lower"),
                        };
                        _newCode.Validations.Add(lowerCaseRule);
                    }


                }
            }
            if (options.PinSequence > 0)
            {
                var maxSequenceRule = new SequenceCharactersRule(options.PinSequence)
                {
                    ValidationMessage = $"{TextProvider.GetValue("max_seq_length")}: {options.PinSequence}"
                };
                _newCode.Validations.Add(maxSequenceRule);
            }

            if (options.Similarity > 0)
            {
                var maxSimilarRule = new AdjecentCharactersRule(options.Similarity)
                {
                    ValidationMessage = $"{TextProvider.GetValue("max_similar_adj_length")}: {options.Similarity}"
                };
                _newCode.Validations.Add(maxSimilarRule);
            }

            // PinLength is passed as the format argument of the localized message; for example, 6
            // fills the text's first placeholder with 6.
            if (options.PinLength > 0)
            {
                var charLengthRule = new PinValidationRule(options.PinLength)
                {
                    ValidationMessage = string.Format(TextProvider.GetValue("valid_length_error"), options.PinLength)
                };
                _newCode.Validations.Add(charLengthRule);
            }
        }


        /// <summary>
        /// Sends the change only when the fields pass. It updates the vault before any navigation,
        /// so the stored secret matches the new code.
        /// </summary>
        private async Task ChangeCodeAsyncUI()
        {

            // && short-circuits: once a field fails, the later fields are not validated on this
            // press.
            bool res = _currentCode.Validate() && _newCode.Validate() && _confirmCode.Validate();
            if (!res)
                return;

            // IsBusy is cleared in finally on every path, including the early returns and
            // exceptions.
            IsBusy = true;
            try
            {
                // ConfigureAwait(true) keeps the continuation on the captured context, since the
                // code after it sets bound properties and navigates.
                var changeResult = await _authenticationService.ChangeEventAsync(_currentCode.Value, _newCode.Value, _changeSecurityCodesRequest.EventType, _changeSecurityCodesRequest.TokenId).ConfigureAwait(true);
                if (changeResult.Code != 200 || changeResult.Data == null || changeResult.Data.Error != 0)
                {
                    if (changeResult.Code != 200)
                        ErrorMessage = TextProvider.GetNetworkErrorMessage(changeResult.Code, changeResult.ErrorMessage);
                    else
                        ErrorMessage = TextProvider.GetServerErrorMessage(changeResult.Data?.Error, TextProvider.GetValue("action_failed"));
                    return;
                }
                await UpdateKeyVaultAsyncUI();

                if (_changeSecurityCodesRequest.IsBackAfterComplete)
                {
                    await PlatformService.NavigateFromAsync();
                    return;
                }
                // An ExternalError with LogonSuccess false means another change is required. A new
                // request is built from that error, keeping the AccountId, and this same view is
                // reset and reconfigured for its code instead of navigating away.
                if (changeResult.Data.Result.ExternalError != null)
                {
                    if (!changeResult.Data.Result.LogonSuccess.Value)
                    {
                        var ChangeSecurityCodesRequest = new ChangeSecurityCodesRequest
                        {
                            ErrorCode = changeResult.Data.Result.ExternalError.ExtError,
                            TokenSerial = changeResult.Data.Result.ExternalError.TokenSerial,
                            Message = changeResult.Data.Result.ExternalError.ExtMessage,
                            TokenId = changeResult.Data.Result.ExternalError.TokenId,
                            AccountId = _changeSecurityCodesRequest.AccountId
                        };
                        _changeSecurityCodesRequest = ChangeSecurityCodesRequest;
                        CurrentCode.Reset();
                        NewCode.Reset();
                        ConfirmCode.Reset();
                        SerialNumber = _changeSecurityCodesRequest.TokenSerial;
                        // SetupView replaces the fields, so the token policy is fetched again to
                        // restore the new-code rules.
                        SetupView(_changeSecurityCodesRequest.ErrorCode);
                        await GetTokenPoliciesAsyncUI();
                        return;
                    }
                }
                PlatformService.NavigateToOnUI(typeof(SuccessViewModel), new SuccessModel
                {
                    Title = TextProvider.GetValue("authentication_success"),
                    DetailMessage = TextProvider.GetValue("authentication_success_message"),
                });
                return;
            }
            catch (Exception ex)
            {
                // Any exception in the change, the vault update or the navigation is logged and
                // shown as a dialog rather than in ErrorMessage.
                LoggerService.Error(Tag, ex);
                PlatformService.ShowInformationMessage(TextProvider.GetValue("action_failed"), TextProvider.GetValue("change_pin_failed"));
            }
            finally
            {
                IsBusy = false;
            }
        }
        /// <summary>
        /// Rewrites the stored secret for the changed code among the account's vault entries.
        /// TokenIds are stored encrypted: they are decrypted on a worker thread to find the entry,
        /// then encrypted again before the whole list is saved. Entries whose TokenId is empty are
        /// left out of the list that gets written back.
        /// </summary>
        private async Task UpdateKeyVaultAsyncUI()
        {
            var keyItems = await _localDatabaseService.GetAccountFromVault(_changeSecurityCodesRequest.AccountId).ConfigureAwait(true);
            if (keyItems == null || keyItems.Count == 0)
                return;
            await Task.Factory.StartNew(() =>
            {
                foreach (var item in keyItems)
                {
                    if (!string.IsNullOrEmpty(item.TokenId))
                    {
                        item.TokenId = _encryptionService.DecryptString(item.TokenId);
                    }
                }
                // Reassigns the captured variable; because the task is awaited, the filtered list
                // is what the code below sees.
                keyItems = keyItems.Where(i => !string.IsNullOrEmpty(i.TokenId)).ToList();
            }).ConfigureAwait(true);
            if (keyItems == null || keyItems.Count == 0)
                return;
            //for path we don't need to update the local database
            if (_changeSecurityCodesRequest.EventType == "changePath")
                return;


            KeyModel obj = null;
            // A password change targets the fixed entry "SPASS". Other changes target the cached
            // token's Id and fall back to the "OTP" entry when the product name is "OTP".
            if (_changeSecurityCodesRequest.EventType == "changePassword")
            {
                obj = keyItems.FirstOrDefault(i => i.TokenId == "SPASS");
            }
            else
            {
                var tokenAssingment = _authenticationService.GetTokenAssignmentFromCache(_changeSecurityCodesRequest.TokenId);

                if (tokenAssingment == null)
                    return;
                obj = keyItems.FirstOrDefault(i => i.TokenId == tokenAssingment.Token?.Id);
                if (obj == null)
                {
                    // Reads the product name only if GetTokenPoliciesAsyncUI has not already
                    // stored it.
                    if (string.IsNullOrEmpty(_productName))
                    {
                        try
                        {
                            _productName = tokenAssingment.Token.Product?.GetValue("name").ToString();
                        }
                        catch (Exception)
                        {
                            /// Do nothing.
                        }
                    }
                    if (!string.IsNullOrEmpty(_productName) && _productName == "OTP")
                        obj = keyItems.FirstOrDefault(i => i.TokenId == "OTP");

                }
            }

            // With no matching entry nothing is saved, and the decrypted TokenIds exist only in
            // memory.
            if (obj == null)
                return;
            // The new code is encrypted off the UI thread before it replaces the entry's value.
            obj.Value = await Task.Factory.StartNew(() => _encryptionService.EncryptString(_newCode.Value)).ConfigureAwait(true);
            // StartNew with an async lambda returns Task<Task>; Unwrap makes the await wait for
            // the database write to finish.
            await Task.Factory.StartNew(async () =>
            {
                foreach (var item in keyItems)
                {
                    if (!string.IsNullOrEmpty(item.TokenId))
                    {
                        item.TokenId = _encryptionService.EncryptString(item.TokenId);
                    }
                }
                await _localDatabaseService.AddAccountToVault(_changeSecurityCodesRequest.AccountId, keyItems).ConfigureAwait(false);
            }).Unwrap().ConfigureAwait(true);

        }
    }
}
