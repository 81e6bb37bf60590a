/*
 * Sets up the authentication screen for each sign-in method, collects what the user or a device
 * supplies, and turns it into the credential object that is sent for verification. The token-based
 * setups load the user's token assignments and preselect one from the stored account preferences.
 * Token-change handlers then read the token's policy to decide whether a PIN is needed and fetch a
 * saved PIN once per method. Device steps (fingerprint scan, local check, key answers) leave their
 * results in fields that the Get…Credentials builders check, returning null with ErrorMessage set
 * when something is missing. On-demand OTP moves from channel choice through SendOtpAsyncUI to the
 * code-entry screen, and flows needing a token registered or trained fill
 * _standByTokenRegisterRequest before OpenRegisterTokenView.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IO.Swagger.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Common;
using TokenChannel = Ralmefen.DNA.Client.dualshieldswaggerclient.Model.TokenChannel;

namespace Ralmefen.DNA.Base.ViewModels
{
    /// <summary>
    /// The members the other parts call and the views bind that no part defined: the per-method
    /// screen setups, the credential builders, the on-demand OTP block, timers and key callbacks.
    /// </summary>
    public partial class AppAuthenticationViewModel : BaseViewModel
    {
        /// <summary>
        /// Only REGISTER_HARDWARE_UI starts a registration in the AuthenticationUIState setter; any
        /// other value, DEFAULT_VIEW_UI included, keeps the method and shows the try-again button.
        /// </summary>
        public enum AuthenticationUIStateEnum
        {
            DEFAULT_VIEW_UI,
            REGISTER_HARDWARE_UI
        }

        /// <summary>
        /// Backing field of AuthenticationUIState; writing it directly skips the registration or
        /// try-again side effects of the setter.
        /// </summary>
        private AuthenticationUIStateEnum _authenticationUIState;

        #region commands and callbacks
        /// <summary>
        /// Every command has a private setter, so only this class assigns them; views can bind them
        /// but not replace them.
        /// </summary>
        public IAsyncCommand OpenGridCardCommand { get; private set; }

        public ICommand ClosePopupCommand { get; private set; }

        public IAsyncCommand VerifyPinCommand { get; private set; }

        public ICommand TryHarwareAuthenticationAgainCommand { get; private set; }

        public ICommand KeyStrokeItemTappedCommand { get; private set; }

        public ICommand ReSendOTPCommand { get; private set; }

        /// <summary>
        /// Set by the view: opens the on-screen grid for a grid code.
        /// </summary>
        public Action<GridCode> OpenGridCardViewCallback { get; set; }
        #endregion

        #region properties
        /// <summary>
        /// The setter raises PropertyChanged on every assignment, even when the value is unchanged.
        /// </summary>
        public bool TryAgainVisible
        {
            get => _tryAgainVisible;
            set
            {
                _tryAgainVisible = value;
                OnPropertyChanged(nameof(TryAgainVisible));
            }
        }

        /// <summary>
        /// Plain auto-property: assigning it raises no PropertyChanged, unlike TryAgainVisible
        /// above.
        /// </summary>
        public bool TryAgainVisibleFido { get; set; }

        /// <summary>
        /// Set to true only by the grid-on-screen setup below; like the properties that follow, it
        /// raises no change notification when set.
        /// </summary>
        public bool IsGridCardOnScreenVisible { get; private set; }

        public bool IsFingerprint { get; private set; }

        public bool IsFido2 { get; private set; }

        public bool IsPasswordSettingOn { get; set; }

        /// <summary>
        /// Policy of the grid-on-screen token as returned by GetTokenPolicyAsyncUI; null when the
        /// token's product names no policy category.
        /// </summary>
        public CommonPolicyOption GridOptions { get; private set; }

        public string NativeDeviceName { get; private set; }

        public string GridCardMessage
        {
            get => _gridCardMessage;
            set
            {
                _gridCardMessage = value;
                OnPropertyChanged(nameof(GridCardMessage));
            }
        }

        public string AuthenticationTokensLabelText
        {
            get => _authenticationTokensLabelText;
            set
            {
                _authenticationTokensLabelText = value;
                OnPropertyChanged(nameof(AuthenticationTokensLabelText));
            }
        }

        /// <summary>
        /// Rebuilt by OnChannelSelected for the chosen channel, one entry per token assignment of
        /// that channel; its setter does not notify, so OnChannelSelected raises the change itself.
        /// </summary>
        public List<TokenChannel> ChannelTypesForOnDemand { get; set; }

        /// <summary>
        /// The answer to a hardware key's "token not found" prompt: register a new key, or stay on
        /// the method with the try-again button.
        /// </summary>
        public AuthenticationUIStateEnum AuthenticationUIState
        {
            get => _authenticationUIState;
            set
            {
                _authenticationUIState = value;
                OnPropertyChanged(nameof(AuthenticationUIState));
                // Every assignment acts, even one of the current value: setting
                // REGISTER_HARDWARE_UI twice opens the token view twice.
                if (value == AuthenticationUIStateEnum.REGISTER_HARDWARE_UI)
                {
                    RegisterFidoToken();
                }
                else
                {
                    // Any other value leaves the user on the method and shows the retry control
                    // through the visibility callback.
                    TryAgainVisible = true;
                    ElementVisibilityChangeCallback?.Invoke(3, true);
                }
            }
        }

        public bool VerifyPinCardVisible
        {
            get => _verifyPinCardVisible;
            set
            {
                _verifyPinCardVisible = value;
                OnPropertyChanged(nameof(VerifyPinCardVisible));
            }
        }

        public string AppPin
        {
            get => _appPin;
            set
            {
                _appPin = value;
                OnPropertyChanged(nameof(AppPin));
            }
        }

        public string KeyStrokeOpenText
        {
            get => _keyStrokeOpenText;
            set
            {
                // Null is stored as an empty string, so the += in KeyFromPlatform and the
                // IsNullOrEmpty test in GetKeystrokeCredentials always see a string.
                _keyStrokeOpenText = value ?? "";
                OnPropertyChanged(nameof(KeyStrokeOpenText));
            }
        }

        public string KeyStrokePasswordText
        {
            get => _keyStrokePasswordText;
            set
            {
                _keyStrokePasswordText = value ?? "";
                // The display text is one asterisk per character, e.g. "abc" becomes "***"; it has
                // no setter, so its change is raised here with the real text.
                _keyStrokePasswordDisplayText = new string('*', _keyStrokePasswordText.Length);
                OnPropertyChanged(nameof(KeyStrokePasswordText));
                OnPropertyChanged(nameof(KeyStrokePasswordDisplayText));
            }
        }

        public string KeyStrokePasswordDisplayText => _keyStrokePasswordDisplayText;
        #endregion

        #region on demand OTP
        /// <summary>
        /// The four IsEnabled flags come from the service's channel availability when the send
        /// screen is built and decide which channel buttons can be pressed.
        /// </summary>
        public bool IsEnabledSMS
        {
            get => _isEnabledSMS;
            set
            {
                _isEnabledSMS = value;
                OnPropertyChanged(nameof(IsEnabledSMS));
            }
        }

        public bool IsEnabledEmail
        {
            get => _isEnabledEmail;
            set
            {
                _isEnabledEmail = value;
                OnPropertyChanged(nameof(IsEnabledEmail));
            }
        }

        public bool IsEnabledTwitter
        {
            get => _isEnabledTwitter;
            set
            {
                _isEnabledTwitter = value;
                OnPropertyChanged(nameof(IsEnabledTwitter));
            }
        }

        public bool IsEnabledVoice
        {
            get => _isEnabledVoice;
            set
            {
                _isEnabledVoice = value;
                OnPropertyChanged(nameof(IsEnabledVoice));
            }
        }

        public bool IsSelectedSMS
        {
            get => _isSelectedSMS;
            set
            {
                // The equality guard ends the chain started by OnChannelSelected: clearing a flag
                // that is already false does nothing, and a flag set to false never calls
                // OnChannelSelected, so only a change to true rebuilds the recipients.
                if (_isSelectedSMS == value)
                    return;
                _isSelectedSMS = value;
                OnPropertyChanged(nameof(IsSelectedSMS));
                if (value)
                    OnChannelSelected(MessageChannelEnum.SMS);
            }
        }

        public bool IsSelectedEmail
        {
            get => _isSelectedEmail;
            set
            {
                if (_isSelectedEmail == value)
                    return;
                _isSelectedEmail = value;
                OnPropertyChanged(nameof(IsSelectedEmail));
                if (value)
                    OnChannelSelected(MessageChannelEnum.EMAIL);
            }
        }

        public bool IsSelectedTwitter
        {
            get => _isSelectedTwitter;
            set
            {
                if (_isSelectedTwitter == value)
                    return;
                _isSelectedTwitter = value;
                OnPropertyChanged(nameof(IsSelectedTwitter));
                if (value)
                    OnChannelSelected(MessageChannelEnum.TWITTER);
            }
        }

        public bool IsSelectedVoice
        {
            get => _isSelectedVoice;
            set
            {
                if (_isSelectedVoice == value)
                    return;
                _isSelectedVoice = value;
                OnPropertyChanged(nameof(IsSelectedVoice));
                if (value)
                    OnChannelSelected(MessageChannelEnum.VOICE);
            }
        }

        /// <summary>
        /// SendOtpAsyncUI switches this off while a send is running and back on in its finally
        /// block, so a second tap cannot start a parallel send.
        /// </summary>
        public bool EnableSendCode
        {
            get => _enableSendCode;
            set
            {
                _enableSendCode = value;
                OnPropertyChanged(nameof(EnableSendCode));
            }
        }

        /// <summary>
        /// Asks the server which message channels can deliver a code, then shows the send screen.
        /// </summary>
        private async Task UpdateUIForOtpOnDemandAsyncUI()
        {
            // IsBusy stays on across the server call and is cleared in finally on every exit,
            // including the early returns and the catch.
            IsBusy = true;
            try
            {
                var response = await _authenticationService.HasAvailableChannelForODAsync().ConfigureAwait(true);
                // A non-200 answer shows the server's error text when it has one, otherwise the
                // generic channel-failure text.
                if (response.Code != 200)
                {
                    DisplayErrorForAuthMethodInitiate(2, string.IsNullOrEmpty(response.ErrorMessage)
                        ? TextProvider.GetValue("getting_message_channels_failed")
                        : response.ErrorMessage);
                    return;
                }

                // A successful call whose Data is false means the server offers no channel for
                // this user, so the send screen is never shown.
                if (!response.Data)
                {
                    DisplayErrorForAuthMethodInitiate(2, TextProvider.GetValue("no_msg_channels"));
                    return;
                }

                // ConfigureAwait(true) is used throughout so that the continuations, which set
                // bound properties, resume on the captured UI context.
                await ShowUIForOTPODSendAsyncUI().ConfigureAwait(true);
            }
            catch (Exception e)
            {
                LoggerService.Error(Tag, e);
                DisplayErrorForAuthMethodInitiate(2, TextProvider.GetValue("getting_message_channels_failed"));
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Send screen: the channel buttons and the recipients of the selected channel; the continue
        /// button sends the code.
        /// </summary>
        private Task ShowUIForOTPODSendAsyncUI()
        {
            // The flag is true from here until ShowUIForOTPODVerifyAsyncUI clears it; the code
            // entry and the below-credential button are hidden while channels are chosen.
            _verifingWithOnDemandOTP = true;
            IsODOTPPin = false;
            IsOTPVisible = false;
            ButtonBelowCredentialVisible = false;
            IsMessageIconsVisible = true;
            IsTokensVisible = true;
            ContinueBtnText = TextProvider.GetValue("send_code");
            GuideMessage = "";

            // Which channel buttons are usable depends only on what the authentication service
            // reports as available.
            IsEnabledSMS = _authenticationService.IsSMSChannelAvailable;
            IsEnabledEmail = _authenticationService.IsEmailChannelAvailable;
            IsEnabledTwitter = _authenticationService.IsTwitterChannelAvailable;
            IsEnabledVoice = _authenticationService.IsVoiceChannelAvailable;

            // All selections are cleared first because the IsSelected setters ignore unchanged
            // values: if SMS were still true, setting it true again would not call
            // OnChannelSelected and the recipient list would not be rebuilt.
            IsSelectedSMS = false;
            IsSelectedEmail = false;
            IsSelectedTwitter = false;
            IsSelectedVoice = false;

            // The channel used last time is preselected when the server still offers it.
            var channels = _authenticationService.AvailableMsgChannels ?? new List<AvailableMsgChannel>();
            // The on-demand preference is found by the method name string; the same key is written
            // back by SendOtpAsyncUI after a successful send.
            var preference = _accountPreference?.TokenPreferences?.FirstOrDefault(i => i.AuthMethodName == AuthMethodEnum.OTPoD.ToString());
            // The stored ChannelId is the channel enum's name (SendOtpAsyncUI saves
            // channelEnum.ToString()), e.g. "EMAIL" selects the email channel; with no match the
            // first offered channel is used, and with none at all no case below matches and no
            // channel is selected.
            var channel = channels.FirstOrDefault(i => i.MessageChannel?.ToString() == preference?.ChannelId) ?? channels.FirstOrDefault();
            switch (channel?.MessageChannel)
            {
                case MessageChannelEnum.SMS:
                    IsSelectedSMS = true;
                    break;
                case MessageChannelEnum.EMAIL:
                    IsSelectedEmail = true;
                    break;
                case MessageChannelEnum.TWITTER:
                    IsSelectedTwitter = true;
                    break;
                case MessageChannelEnum.VOICE:
                    IsSelectedVoice = true;
                    break;
            }

            // The visibility callback is only invoked when it is set; the send screen is then
            // displayed.
            ElementVisibilityChangeCallback?.Invoke(2, true);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Verify screen: the code entry with a resend button and a button back to the channels.
        /// </summary>
        private Task ShowUIForOTPODVerifyAsyncUI(string recipient)
        {
            _verifingWithOnDemandOTP = false;
            IsMessageIconsVisible = false;
            IsTokensVisible = false;
            IsODOTPPin = true;
            IsOTPVisible = true;
            // A code sent on demand carries no token PIN, so clearing the flag stops
            // GetOtpCredentials from asking for OtpPin.
            _pinReqired = false;
            ContinueBtnText = TextProvider.GetValue("continue");
            InputItemLabelString = TextProvider.GetValue("enter_otp_code");
            ButtonBelowCredentialText = TextProvider.GetValue("select_message_channel");
            ButtonBelowCredentialVisible = true;
            // The entry is cleared so a code typed for an earlier send is not submitted with the
            // new one.
            Credential = "";
            ElementVisibilityChangeCallback?.Invoke(2, true);
            if (!string.IsNullOrEmpty(recipient))
            {
                DisplayMessage(TextProvider.GetValue("otp_message_sent") + " " + recipient, true);
            }

            return Task.CompletedTask;
        }

        private void OnChannelSelected(MessageChannelEnum channelEnum)
        {
            // Each cleared flag goes through its setter with false, which raises its change but
            // never calls back into this method, so there is no recursion.
            if (channelEnum != MessageChannelEnum.SMS)
                IsSelectedSMS = false;
            if (channelEnum != MessageChannelEnum.EMAIL)
                IsSelectedEmail = false;
            if (channelEnum != MessageChannelEnum.TWITTER)
                IsSelectedTwitter = false;
            if (channelEnum != MessageChannelEnum.VOICE)
                IsSelectedVoice = false;

            // Recipients come from the service's channel list; a missing channel or a null list
            // gives an empty list rather than an exception.
            var assignments = _authenticationService.AvailableMsgChannels?
                .FirstOrDefault(i => i.MessageChannel == channelEnum)?.TokenAssignmentList ?? new List<TokenAssignment>();
            // The cleaned recipient is for display only; SendOtpAsyncUI sends to
            // TokenAssignment.Recipient, the unaltered value.
            ChannelTypesForOnDemand = assignments.Select(t => new TokenChannel
            {
                TokenAssignment = t,
                Recipient = TextHelper.GetCleanRecipient(t.Recipient),
                MessageChannel = channelEnum.ToString()
            }).ToList();

            var preference = _accountPreference?.TokenPreferences?.FirstOrDefault(i => i.AuthMethodName == AuthMethodEnum.OTPoD.ToString());
            // The assignment used last time (preference TokenId matched against
            // TokenAssignment.Id) is preselected, else the first; an empty list leaves null.
            _selectedTokenChannel = ChannelTypesForOnDemand.FirstOrDefault(i => i.TokenAssignment?.Id == preference?.TokenId)
                                    ?? ChannelTypesForOnDemand.FirstOrDefault();
            // With no recipient both sending and verifying are disabled until another channel is
            // picked.
            EnableSendCode = _selectedTokenChannel != null;
            IsEnabledVerifyButton = _selectedTokenChannel != null;

            // _selectedTokenChannel was written directly, bypassing the SelectedTokenChannel
            // setter, so both changes are raised by hand before the list callback refreshes the
            // view.
            OnPropertyChanged(nameof(ChannelTypesForOnDemand));
            OnPropertyChanged(nameof(SelectedTokenChannel));
            ListUpdateCallback?.Invoke();
        }

        /// <summary>
        /// Sends a code to the selected recipient; a resend uses the recipient the last code went to.
        /// On success the verify screen is shown and the channel is kept as the preference.
        /// </summary>
        private async Task SendOtpAsyncUI(bool resend)
        {
            // The selection is copied once so that a channel change during the await cannot mix
            // recipients within this send.
            var tokenChannel = _selectedTokenChannel;
            if (tokenChannel?.TokenAssignment == null)
            {
                ErrorMessage = TextProvider.GetValue("no_msg_channels");
                return;
            }

            IsBusy = true;
            EnableSendCode = false;
            try
            {
                // The raw recipient, the assignment id, the method name, the verified static
                // password and the channel name are passed to the service.
                var response = await _authenticationService.SendOTPAsync(tokenChannel.TokenAssignment.Recipient,
                    tokenChannel.TokenAssignment.Id, _selectedAuthMethod.Name.ToString(), _verifiedStaticPass,
                    tokenChannel.MessageChannel).ConfigureAwait(true);
                // A null Data counts as failure as well, since null != 0 is true.
                if (response.Data?.Error != 0)
                {
                    // A transport failure (code other than 200) gets a network message; otherwise
                    // the server's error number is turned into text with send_message_failed as
                    // fallback.
                    ErrorMessage = response.Code != 200
                        ? TextProvider.GetNetworkErrorMessage(response.Code, response.ErrorMessage)
                        : TextProvider.GetServerErrorMessage(response.Data?.Error, TextProvider.GetValue("send_message_failed"));
                    LoggerService.Error(Tag, "SendOTPAsync failed: " + ErrorMessage);
                    return;
                }

                // Remembered so GetOtpCredentials still has an assignment id when no channel is
                // selected at submit time.
                _otpODLastLogonUsedTokenId = tokenChannel.TokenAssignment.Id;
                // Removing before adding keeps at most one on-demand preference, so the next send
                // screen preselects this channel and recipient.
                _accountPreference.TokenPreferences.RemoveAll(i => i.AuthMethodName == AuthMethodEnum.OTPoD.ToString());
                _accountPreference.TokenPreferences.Add(new TokenPreference
                {
                    AuthMethodName = AuthMethodEnum.OTPoD.ToString(),
                    TokenId = tokenChannel.TokenAssignment.Id,
                    ChannelId = tokenChannel.MessageChannel
                });
                _accountPreference.AddGeneralPreference(new GeneralPreference { Id = "OTPOD_UI_MODE", Value = "VERIFY" });

                // A first send switches to the code entry; a resend stays there and only reports
                // where the code went.
                if (!resend)
                {
                    await ShowUIForOTPODVerifyAsyncUI(tokenChannel.Recipient).ConfigureAwait(true);
                }
                else
                {
                    DisplayMessage(TextProvider.GetValue("otp_message_sent") + " " + tokenChannel.Recipient, true);
                }
            }
            catch (Exception e)
            {
                LoggerService.Error(Tag, e);
                ErrorMessage = TextProvider.GetValue("send_message_failed");
            }
            finally
            {
                // Re-enabled in finally so the user can send again after a failure or an
                // exception.
                EnableSendCode = true;
                IsBusy = false;
            }
        }

        /// <summary>
        /// The button below the code entry goes back to the channels to send another code.
        /// </summary>
        private async Task ButtonBellowCredentialAction()
        {
            // Only on-demand OTP uses this button; for any other method the call does nothing.
            if (_selectedAuthMethod?.Name == AuthMethodEnum.OTPoD)
            {
                ErrorMessage = "";
                await ShowUIForOTPODSendAsyncUI().ConfigureAwait(true);
            }
        }
        #endregion

        #region token based methods
        /// <summary>
        /// Preselects the token used last time with this method, else the first one. Back from the
        /// token view (a key was registered) the selection runs again even for the same token.
        /// </summary>
        private void SelectDefaultTokenAssignment(List<TokenAssignment> tokenAssignments)
        {
            // A null or empty list leaves the current selection untouched.
            if (tokenAssignments == null || tokenAssignments.Count == 0)
                return;

            // Clearing the field first means the setter below is never handed the value it already
            // holds, even when the same token is picked again.
            if (_waitingForTokenRegister)
                _selectedTokenAssignment = null;

            var tokenPref = _accountPreference?.TokenPreferences?.FirstOrDefault(i => i.AuthMethodName == _selectedAuthMethod.Name.ToString());
            // With no preference the predicate is false for every item, so the first token is
            // used; e.g. preference TokenId "t2" and tokens t1, t2 selects t2.
            SelectedTokenAssignment = tokenAssignments.FirstOrDefault(i => tokenPref != null && i.TokenAssignmentId == tokenPref.TokenId)
                                      ?? tokenAssignments[0];
        }

        /// <summary>
        /// Loads the user's tokens for the selected method; null (with the error shown) when there is
        /// none to use.
        /// </summary>
        private async Task<List<TokenAssignment>> LoadTokensForMethodAsyncUI()
        {
            var tokenList = await GetTokenAssignmentListAsyncUI(_selectedAuthMethod.Name.ToString()).ConfigureAwait(true);
            // A null list returns null without another message here; only an empty list gets the
            // token-not-found error.
            if (tokenList == null)
                return null;

            if (tokenList.Count == 0)
            {
                DisplayErrorForAuthMethodInitiate(2, TextProvider.GetValue("token_assignment_not_found"));
                return null;
            }

            TokenAssignments = tokenList;
            // The token picker is shown only when there is more than one token to choose from.
            IsTokensVisible = tokenList.Count > 1;
            return tokenList;
        }

        private async Task UpdateUIForOTPAsyncUI()
        {
            IsBusy = true;
            try
            {
                var tokenList = await LoadTokensForMethodAsyncUI().ConfigureAwait(true);
                if (tokenList == null)
                    return;

                // The code entry is made visible before the selection so that it is shown when the
                // selected token changes.
                IsOTPVisible = true;
                SelectDefaultTokenAssignment(tokenList);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task UpdateUIForGridCardAsyncUI()
        {
            IsBusy = true;
            try
            {
                var tokenList = await LoadTokensForMethodAsyncUI().ConfigureAwait(true);
                if (tokenList == null)
                    return;

                IsGridPocketIdVisible = true;
                SelectDefaultTokenAssignment(tokenList);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Grid on screen: the grid button opens the grid of the selected token.
        /// </summary>
        private async Task UpdateUIForGridOnScreenAsyncUI()
        {
            IsBusy = true;
            try
            {
                var tokenList = await LoadTokensForMethodAsyncUI().ConfigureAwait(true);
                if (tokenList == null)
                    return;

                SelectDefaultTokenAssignment(tokenList);
                // The token's policy decides whether a PIN is needed and fills the activation
                // settings of the waiting register request.
                GridOptions = await GetTokenPolicyAsyncUI().ConfigureAwait(true);
                SetupTokenPin(GridOptions);
                // The PIN is fetched once and cached in _verifiedGridOnScreenPin; the token id is
                // the lookup key, with "GRIDGO" used when the token has no id.
                if (_pinReqired && string.IsNullOrEmpty(_verifiedGridOnScreenPin))
                {
                    _verifiedGridOnScreenPin = await GetKeyModelAsync(_selectedTokenAssignment.Token?.Id ?? "GRIDGO", false, _selectedAuthMethod.Name.ToString()).ConfigureAwait(true);
                }
                // OtpPin is null when the policy needs no PIN, so the credential builders send
                // none.
                OtpPin = _pinReqired ? _verifiedGridOnScreenPin : null;
                IsGridCardOnScreenVisible = true;
                ElementVisibilityChangeCallback?.Invoke(2, true);
                ElementVisibilityChangeCallback?.Invoke(3, true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async void TokenChangedForOtp()
        {
            // Same PIN handling as the grid setups, cached per method in _verifiedOTPPin with
            // "OTP" as fallback key.
            SetupTokenPin(await GetTokenPolicyAsyncUI().ConfigureAwait(true));
            if (_pinReqired && string.IsNullOrEmpty(_verifiedOTPPin))
            {
                _verifiedOTPPin = await GetKeyModelAsync(_selectedTokenAssignment.Token?.Id ?? "OTP", false, _selectedAuthMethod.Name.ToString()).ConfigureAwait(true);
            }
            OtpPin = _pinReqired ? _verifiedOTPPin : null;
            // A code typed for the previous token is cleared.
            Credential = "";
            ElementVisibilityChangeCallback?.Invoke(2, true);
        }

        /// <summary>
        /// Grid card in the pocket: the server's challenge names the cells to type.
        /// </summary>
        private async void TokenChangedForGridId()
        {
            // The PIN is resolved before the challenge is fetched, and the entry is cleared so an
            // old answer is not paired with the new challenge.
            SetupTokenPin(await GetTokenPolicyAsyncUI().ConfigureAwait(true));
            if (_pinReqired && string.IsNullOrEmpty(_verifiedGridPin))
            {
                _verifiedGridPin = await GetKeyModelAsync(_selectedTokenAssignment.Token?.Id ?? "GRID", false, _selectedAuthMethod.Name.ToString()).ConfigureAwait(true);
            }
            OtpPin = _pinReqired ? _verifiedGridPin : null;
            Credential = "";
            ElementVisibilityChangeCallback?.Invoke(2, true);
            // The challenge is requested for the newly selected assignment; its code is what the
            // user answers from the card.
            await GetAndSetupChallengeCodeAsyncUI().ConfigureAwait(true);
        }

        /// <summary>
        /// The policy named by the selected token's product, or null when the product names none.
        /// </summary>
        private async Task<CommonPolicyOption> GetTokenPolicyAsyncUI()
        {
            // The product is read as JSON; a null selection, token or product, or a missing
            // policyCategoryName, all give null.
            var policyName = ((JToken)_selectedTokenAssignment?.Token?.Product)?.Value<string>("policyCategoryName");
            if (string.IsNullOrEmpty(policyName))
                return null;

            return await GetPolicyAsyncUI<CommonPolicyOption>(policyName).ConfigureAwait(true);
        }

        /// <summary>
        /// A PIN goes with the code unless the policy says the PIN is not used ('I').
        /// </summary>
        private void SetupTokenPin(CommonPolicyOption policy)
        {
            // Null policy gives no PIN; PinUsage 'I' gives no PIN; any other character, e.g. 'M',
            // makes the PIN required and visible.
            _pinReqired = policy != null && policy.PinUsage != 'I';
            IsTokenPinVisible = _pinReqired;
            // Without a policy the activation settings of the waiting register request keep their
            // previous values.
            if (policy != null)
            {
                _standByTokenRegisterRequest.RequestActivationCode = policy.RequestActivationCode;
                _standByTokenRegisterRequest.ActivationCodeContactInfo = policy.ContactInfo;
            }
        }

        private async Task GetAndSetupChallengeCodeAsyncUI()
        {
            var challenge = await GetChallengeAsyncUI(_selectedTokenAssignment.Id).ConfigureAwait(true);
            if (challenge == null)
                return;

            // The code is kept in _challengeCode, which GetGridGoCredentials sends as Secret, and
            // shown as ChallengeMessage, whose change is raised manually.
            _challengeCode = challenge.Code;
            ChallengeMessage = challenge.Code;
            OnPropertyChanged(nameof(ChallengeMessage));
            ElementVisibilityChangeCallback?.Invoke(3, true);
        }

        /// <summary>
        /// Fetches the grid of the selected token and hands it to the view's on-screen grid. The grid
        /// comes as JSON in the challenge code ("grid"/"indiecs" as the server writes it, or the
        /// GridCode names).
        /// </summary>
        private async Task GetAndShowGridCodeAsyncUI()
        {
            if (_selectedTokenAssignment == null)
            {
                ErrorMessage = TextProvider.GetValue("token_assignment_not_found");
                return;
            }

            IsBusy = true;
            try
            {
                _gridChallange = await GetChallengeAsyncUI(_selectedTokenAssignment.Id).ConfigureAwait(true);
                if (_gridChallange == null)
                    return;

                // Text that is not a JSON object makes Parse throw, which lands in the catch and
                // shows the data error.
                var json = JObject.Parse(_gridChallange.Code);
                var gridCode = json.ToObject<GridCode>();
                // Each GridCode field falls back to the raw keys only when the direct mapping left
                // it null.
                gridCode.Codes = gridCode.Codes ?? json["grid"]?.ToObject<string[]>();
                gridCode.Indices = gridCode.Indices ?? json.Value<string>("indiecs");
                // The whole challenge JSON, not just the cells, becomes the Secret sent by
                // GetGridGoCredentials.
                _challengeCode = _gridChallange.Code;
                GridCardMessage = "";
                OpenGridCardViewCallback?.Invoke(gridCode);
            }
            catch (Exception e)
            {
                LoggerService.Error(Tag, e);
                DisplayErrorForAuthMethodInitiate(3, TextProvider.GetValue("failed_to_get_correct_data"));
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task UpdateUIForKeystrokeAsyncUI()
        {
            IsBusy = true;
            try
            {
                var tokenList = await LoadTokensForMethodAsyncUI().ConfigureAwait(true);
                if (tokenList == null)
                    return;

                // IsKeyStorke also gates KeyFromPlatform, so platform key events are recorded only
                // once this method is set up.
                IsKeyStorke = true;
                SelectDefaultTokenAssignment(tokenList);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// An inactive or untrained keystroke token leads to the token view; a trained one shows the
        /// keystroke entries (login name and password, or the given phrase, as the product says).
        /// </summary>
        private async void KeyStrokeTokenChanged(TokenAssignment tokenAssignment)
        {
            try
            {
                IsBusy = true;
                // New lists and empty fields drop any keys typed for the previous token; the first
                // key of the open-text field is expected next.
                _passwordKeyItemsList = new List<KeyStorkeItem>();
                _openTextKeyItemsList = new List<KeyStorkeItem>();
                KeyStrokeOpenText = "";
                KeyStrokePasswordText = "";
                // The open-text field receives platform keys until a tap on the password field
                // switches them.
                _openTextMode = true;

                // An inactive token is not checked on the server; for an active one a failed check
                // gives null.
                var checkedToken = tokenAssignment.Status == "INACTIVE"
                    ? null
                    : await CheckTokenAsyncUI<TypeSense>(tokenAssignment.Token?.Id).ConfigureAwait(true);
                // The comparisons are lifted to nullable: with checkedToken null they are false,
                // so only an inactive token or, e.g., Progress 3 below Training 5 leads to the
                // prompt.
                if (tokenAssignment.Status == "INACTIVE" || checkedToken?.Progress < checkedToken?.Training)
                {
                    var inactive = tokenAssignment.Status == "INACTIVE";
                    PlatformService.DisplayYesNo(TextProvider.GetValue(inactive ? "token_inactive" : "token_not_trained"),
                        TextProvider.GetValue(inactive ? "token_inactive_dialog_message" : "train_token_message"),
                        dialogResult =>
                        {
                            // Only a Yes fills the waiting request for activation or training of
                            // this assignment and opens the token view; No leaves the screen as it
                            // is.
                            if (!dialogResult)
                                return;
                            _standByTokenRegisterRequest.IsRegister = false;
                            _standByTokenRegisterRequest.AuthMethod = _selectedAuthMethod.Name.Value;
                            _standByTokenRegisterRequest.TokenAssignmentId = tokenAssignment.TokenAssignmentId;
                            OpenRegisterTokenView();
                        }, "Yes", "No");
                    return;
                }

                // An active token whose check failed stays without keystroke entries and with
                // verify not enabled here.
                if (checkedToken == null)
                    return;

                var product = tokenAssignment.Token?.Product?.ToObject<KeystrokeTokenProduct>();
                // The product's method name decides the mode, compared case-insensitively, so
                // "Password" and "PASSWORD" both select password keystroke.
                IsPasswordKeystroke = string.Equals(product?.Method?.Name, "password", StringComparison.OrdinalIgnoreCase);
                TypeSenseFreeText = IsPasswordKeystroke ? null : TextProvider.GetValue("typesense_free_text");
                // _typeText is the expected text: the login name in password mode, the localized
                // phrase otherwise; GetKeystrokeCredentials uses it when the open-text field is
                // empty.
                _typeText = IsPasswordKeystroke ? _authcParameter.LoginName : TypeSenseFreeText;
                ElementVisibilityChangeCallback?.Invoke(2, true);
                ElementVisibilityChangeCallback?.Invoke(3, true);
                IsEnabledVerifyButton = true;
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
        /// Key callback of the open-text entry: mode 1 is key down, 2 key up.
        /// </summary>
        public void AddOpenTextKeyItem(int mode, int key)
        {
            AddKeyItem(_openTextKeyItemsList, ref _firstOpenTextKeystrokeTime, mode, key);
        }

        public void AddPasswordKeyItem(int mode, int key)
        {
            AddKeyItem(_passwordKeyItemsList, ref _firstPasswordKeystrokeTime, mode, key);
        }

        /// <summary>
        /// Keys that produce no input are left out; times are milliseconds from the first key of the
        /// field.
        /// </summary>
        private static void AddKeyItem(List<KeyStorkeItem> list, ref DateTime firstTime, int mode, int key)
        {
            // A key for which KeyHelper gives no number is not recorded, nor is anything recorded
            // when the list is null.
            var keyNumber = KeyHelper.GetKey(key);
            if (list == null || keyNumber == null)
                return;
            // The first recorded key of a list sets the time origin, passed by ref so each field
            // keeps its own.
            if (list.Count == 0)
                firstTime = DateTime.Now;
            // Time is whole milliseconds since the first key: a key 250.7 ms after it is stored as
            // 250, the first key as 0.
            list.Add(new KeyStorkeItem { Time = (int)(DateTime.Now - firstTime).TotalMilliseconds, Mode = mode, Key = keyNumber.Value });
        }

        /// <summary>
        /// Where the keystroke fields are labels (Mac), the platform reports the keys: they go to the
        /// field last tapped.
        /// </summary>
        private void KeyDownOnPlatformCallback(int key)
        {
            KeyFromPlatform(1, key);
        }

        private void KeyUpOnPlatformCallback(int key)
        {
            KeyFromPlatform(2, key);
        }

        private void KeyFromPlatform(int mode, int key)
        {
            // Platform keys are ignored unless the keystroke method has been set up.
            if (!IsKeyStorke)
                return;

            if (_openTextMode)
            {
                AddOpenTextKeyItem(mode, key);
                // Only key-down adds a character, and only for keys KeyHelper knows, so the text
                // matches the recorded presses; the key code is cast straight to a char.
                if (mode == 1 && KeyHelper.GetKey(key) != null)
                    KeyStrokeOpenText += (char)key;
            }
            else
            {
                AddPasswordKeyItem(mode, key);
                if (mode == 1 && KeyHelper.GetKey(key) != null)
                    KeyStrokePasswordText += (char)key;
            }
        }

        /// <summary>
        /// The tapped keystroke field ("uname" or "pwd") receives the platform's keys.
        /// </summary>
        private void KeystrokeInputTapped(object mode)
        {
            // Anything other than the string "pwd", including null or a non-string, routes keys to
            // the open-text field.
            _openTextMode = (mode as string) != "pwd";
        }
        #endregion

        #region local authentication and fingerprint
        /// <summary>
        /// The device's own check (biometrics); where it cannot run, the app PIN is asked instead.
        /// </summary>
        private void UpdateUIForLocalAuthAsyncUI()
        {
            // Cleared first so a credential cannot be built from an earlier successful check.
            _locallyAuthenticated = false;
            ElementVisibilityChangeCallback?.Invoke(2, true);
            // The && short-circuits: AuthenticateLocally is called only when some local method is
            // supported, and its return value says whether the check started; its result is
            // marshalled to the main thread.
            var started = _localAuthenticateService.CanSupportAuthentication() != Interfaces.LocalAuthentications.None && _localAuthenticateService.AuthenticateLocally(result =>
                PlatformService.BeginInvokeOnMainThread(() => LocalAuthenticationCompleted(result)));
            // When the device check cannot run or did not start, the app PIN card is shown with an
            // empty entry.
            if (!started)
            {
                AppPin = "";
                VerifyPinCardVisible = true;
            }
        }

        private void LocalAuthenticationCompleted(bool result)
        {
            // A result arriving after the user switched methods is ignored.
            if (_selectedAuthMethod?.Name != AuthMethodEnum.LOCAL_AUTH)
                return;
            if (!result)
            {
                ErrorMessage = TextProvider.GetValue("verification_failed");
                TryAgainVisible = true;
                ElementVisibilityChangeCallback?.Invoke(3, true);
                return;
            }

            _locallyAuthenticated = true;
            IsEnabledVerifyButton = true;
            // Success submits at once, without a press of the verify button.
            ContinueWithLoginCommand.Execute(null);
        }

        /// <summary>
        /// Checks the app PIN against the hash stored when the PIN was set.
        /// </summary>
        private async Task VerifyPinAsyncUI()
        {
            // The stored value is a hash under a fixed key; the typed PIN is hashed with
            // StringCipher.GetHash and the two are compared.
            var storedPin = await _localDatabaseService.GetKeyValueAsync("app_login_encrypted_pin_key").ConfigureAwait(true);
            if (string.IsNullOrEmpty(AppPin) || storedPin?.Value != StringCipher.GetHash(AppPin))
            {
                ErrorMessage = TextProvider.GetValue("invalid_pin");
                return;
            }

            // The PIN is cleared and the card closed before success goes through the same path as
            // a device check.
            AppPin = "";
            VerifyPinCardVisible = false;
            LocalAuthenticationCompleted(true);
        }

        /// <summary>
        /// Dismissing the PIN card leaves the method unauthenticated and offers try-again.
        /// </summary>
        private void ClosePopup()
        {
            AppPin = "";
            VerifyPinCardVisible = false;
            TryAgainVisible = true;
            ElementVisibilityChangeCallback?.Invoke(3, true);
        }

        private async Task UpdateUIForFingerprint()
        {
            IsBusy = true;
            try
            {
                // Tokens are loaded directly here, so a null list ends the setup silently.
                var tokenList = await GetTokenAssignmentListAsyncUI(_selectedAuthMethod.Name.ToString()).ConfigureAwait(true);
                if (tokenList == null)
                    return;

                // The Fingerprint policy is needed before any scan: FingerprintTokenChanged reads
                // its Training and MinFingersAllowed values.
                _fingerprintPolicyOptions = await GetPolicyAsyncUI<FingerprintPolicyOptions>("Fingerprint").ConfigureAwait(true);
                if (_fingerprintPolicyOptions == null)
                    return;

                // The empty-token check follows the policy load, so a failed policy load ends the
                // setup without the token-not-found error.
                if (tokenList.Count == 0)
                {
                    DisplayErrorForAuthMethodInitiate(2, TextProvider.GetValue("token_assignment_not_found"));
                    return;
                }

                // Activation settings of the waiting register request come from the fingerprint
                // policy, and EnablePin alone decides the PIN.
                _standByTokenRegisterRequest.RequestActivationCode = _fingerprintPolicyOptions.RequestActivationCode;
                _standByTokenRegisterRequest.ActivationCodeContactInfo = _fingerprintPolicyOptions.ContactInfo;
                _pinReqired = _fingerprintPolicyOptions.EnablePin;
                IsTokenPinVisible = _pinReqired;
                ImageCardTitle = "Fingerprint";
                HardwareCardImage = "fingerprint";
                IsHardwareAuthentication = true;
                TokenAssignments = tokenList;
                IsTokensVisible = tokenList.Count > 1;
                IsFingerprint = true;
                SelectDefaultTokenAssignment(tokenList);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Scans a finger for the selected token; a scan that is not needed any more (method or
        /// token changed meanwhile) is dropped. A token with fewer fully trained fingers than the
        /// policy asks for leads to the token view for training.
        /// </summary>
        private async void FingerprintTokenChanged(TokenAssignment tokenAssignment)
        {
            ErrorMessage = "";
            TryAgainVisible = false;
            HardwareResultSuccess = false;
            _fingerprintData = null;
            var checkedToken = await _authenticationService.CheckTokenAsync<FingerprintToken>(tokenAssignment.Token?.Id).ConfigureAwait(true);
            // Counted are fingers whose TrainingCount reaches the policy's Training; e.g. Training
            // 3, MinFingersAllowed 2 and counts 3 and 1 give 1 < 2, so training is offered. A
            // failed check (Error not 0) skips this test and the scan proceeds.
            if (checkedToken.Data?.Error == 0 && (checkedToken.Data.Result?.Fingers?.Count(i => i.TrainingCount >= _fingerprintPolicyOptions.Training) ?? 0) < _fingerprintPolicyOptions.MinFingersAllowed)
            {
                PlatformService.DisplayYesNo(TextProvider.GetValue("token_not_trained"), TextProvider.GetValue("train_token_message"), dialogResult =>
                {
                    if (!dialogResult)
                        return;
                    _standByTokenRegisterRequest.IsRegister = false;
                    _standByTokenRegisterRequest.AuthMethod = AuthMethodEnum.FGP;
                    _standByTokenRegisterRequest.TokenAssignmentId = tokenAssignment.TokenAssignmentId;
                    OpenRegisterTokenView();
                }, "Yes", "No");
                return;
            }
            // The PIN is asked once per method and cached in _verifiedFingerprintPin, keyed by
            // token id or "FGP".
            if (_pinReqired && string.IsNullOrEmpty(_verifiedFingerprintPin))
            {
                _verifiedFingerprintPin = await GetKeyModelAsync(tokenAssignment.Token?.Id ?? "FGP", false, _selectedAuthMethod.Name.ToString()).ConfigureAwait(true);
            }
            OtpPin = _pinReqired ? _verifiedFingerprintPin : null;
            ElementVisibilityChangeCallback?.Invoke(2, true);
            DisplayMessage(TextProvider.GetValue("please_wait"), false);

            // A scan still waiting is cancelled so only one scan runs at a time.
            if (_waitingForFingerprint)
            {
                _fingerprintService.CancelFingerprintScan();
            }
            _waitingForFingerprint = true;
            // Scanner progress texts are shown on the main thread while the scan runs; the scan
            // ends with data or an error text.
            var (data, error) = await _fingerprintService.ScanFingerprint(message =>
                PlatformService.BeginInvokeOnMainThread(() => DisplayMessage(message, false))).ConfigureAwait(true);
            _waitingForFingerprint = false;

            // Token identity is compared by reference, so a newly selected assignment drops this
            // result even if it describes the same token.
            if (_selectedAuthMethod?.Name != AuthMethodEnum.FGP || _selectedTokenAssignment != tokenAssignment)
                return;

            if (data == null)
            {
                // An error starting with "res_" is a text key and is looked up; any other error is
                // shown raw after the localized "error" prefix.
                ErrorMessage = error?.StartsWith("res_") == true ? TextProvider.GetValue(error) : TextProvider.GetValue("error") + ": " + error;
                TryAgainVisible = true;
                ElementVisibilityChangeCallback?.Invoke(3, true);
                return;
            }

            _fingerprintData = data;
            HardwareResultSuccess = true;
            // With a required PIN still empty the scan is kept and the user is asked for the PIN;
            // otherwise the login continues at once.
            if (_pinReqired && string.IsNullOrEmpty(OtpPin))
            {
                DisplayMessage(TextProvider.GetValue("images_collected_please_enter_pin_to_continue"), false);
                return;
            }

            IsEnabledVerifyButton = true;
            ContinueWithLoginCommand.Execute(null);
        }
        #endregion

        #region hardware tokens
        /// <summary>
        /// Starts the selected hardware method again. A key wait still running is cancelled first and
        /// the attempt restarts once it has unwound (its finally block calls this again). It starts
        /// after the current UI event: a token picked in the picker is taken in full before the
        /// attempt refills that picker.
        /// </summary>
        private async void TryHardwareAuthenticationAgain()
        {
            await Task.Yield();
            ErrorMessage = "";
            TryAgainVisible = false;
            var method = _selectedAuthMethod?.Name;
            // While a U2F or FIDO2 wait is running, the attempt is only flagged for restart and
            // its token cancelled; the switch below does not run now.
            if ((method == AuthMethodEnum.U2F || method == AuthMethodEnum.FIDO2) && _timerRunning
                && _fidoTaskCancellationTokenSource != null && !_fidoTaskCancellationTokenSource.IsCancellationRequested)
            {
                _restartTask = true;
                _fidoTaskCancellationTokenSource.Cancel();
                return;
            }

            switch (method)
            {
                case AuthMethodEnum.U2F:
                    await UpdateUIForU2F();
                    break;
                case AuthMethodEnum.FIDO2:
                    await TryFIDO2Async();
                    break;
                case AuthMethodEnum.ACCESS_CARD:
                    await UpdateUIForAccessCardAsyncUI();
                    break;
                case AuthMethodEnum.PCDNA:
                    await SetUpDevicePassAsync();
                    break;
                // The scan is started without being awaited and only when a token is selected.
                case AuthMethodEnum.FGP:
                    if (_selectedTokenAssignment != null)
                        FingerprintTokenChanged(_selectedTokenAssignment);
                    break;
                case AuthMethodEnum.LOCAL_AUTH:
                    UpdateUIForLocalAuthAsyncUI();
                    break;
                case null:
                    break;
                // Other methods with a selected name are set up again from scratch.
                default:
                    AuthMethodChanged();
                    break;
            }
        }

        /// <summary>
        /// Opens the token view to register a new key for the selected method.
        /// </summary>
        private void RegisterFidoToken()
        {
            // Device waiting is cancelled before leaving; FIDO2 uses its own policy and any other
            // method the U2F policy, with no token to activate.
            CancelDeviceWaiting();
            RegisterToken(false, _selectedAuthMethod?.Name == AuthMethodEnum.FIDO2 ? _fido2Policy : _fidoU2FPolicy, true);
        }

        /// <summary>
        /// Fills the waiting register request from the key policy and opens the token view: to
        /// activate the selected token, or to register a new one.
        /// </summary>
        private void RegisterToken(bool activate, FidoU2FOptions policy, bool isRegister)
        {
            // Without a policy the PIN rules and activation settings already in the waiting
            // request stay as they are.
            if (policy != null)
            {
                _standByTokenRegisterRequest.RequirePin = policy.EnablePin;
                _standByTokenRegisterRequest.MinPinLength = policy.PinLength;
                _standByTokenRegisterRequest.PinCharacters = policy.PinCharacters;
                _standByTokenRegisterRequest.PinSequence = policy.PinSequence;
                _standByTokenRegisterRequest.Similarity = policy.Similarity;
                _standByTokenRegisterRequest.PinHistory = policy.PinHistory;
                _standByTokenRegisterRequest.RequestActivationCode = policy.RequestActivationCode;
                _standByTokenRegisterRequest.ActivationCodeContactInfo = policy.ContactInfo;
            }

            _standByTokenRegisterRequest.IsRegister = isRegister;
            // The selected method must have a name here, since Name.Value is read.
            _standByTokenRegisterRequest.AuthMethod = _selectedAuthMethod.Name.Value;
            _standByTokenRegisterRequest.TokenAssignmentId = activate ? _selectedTokenAssignment?.TokenAssignmentId : null;
            // Verify is disabled while the token view is open.
            IsEnabledVerifyButton = false;
            OpenRegisterTokenView();
        }

        /// <summary>
        /// After a refused credential, a method that reads a device needs a new read (try again);
        /// a typed credential can be corrected and sent again.
        /// </summary>
        private void DisplayTryAgainOnServerError()
        {
            var method = _selectedAuthMethod?.Name;
            // These six methods read a device or the local check, so a refused credential needs a
            // fresh read rather than an edit.
            if (method == AuthMethodEnum.ACCESS_CARD || method == AuthMethodEnum.U2F || method == AuthMethodEnum.FIDO2
                || method == AuthMethodEnum.PCDNA || method == AuthMethodEnum.FGP || method == AuthMethodEnum.LOCAL_AUTH)
            {
                TryAgainVisible = true;
                ElementVisibilityChangeCallback?.Invoke(3, true);
                return;
            }

            IsEnabledVerifyButton = true;
        }

        /// <summary>
        /// Clears a device-method screen before it is set up again (the register and activation
        /// prompts of the device print).
        /// </summary>
        private void ResetView()
        {
            CancelDeviceWaiting();
            HardwareResultSuccess = false;
            // Try-again is shown so the user can restart the device wait that was just cancelled.
            TryAgainVisible = true;
            ErrorMessage = "";
        }

        /// <summary>
        /// Opens the token view to activate the first inactive token of the selected method that needs
        /// activation.
        /// </summary>
        private void OpenFeedbackView()
        {
            _standByTokenRegisterRequest.IsRegister = false;
            _standByTokenRegisterRequest.AuthMethod = _selectedAuthMethod.Name.Value;
            // The first assignment that is inactive and needs activation is chosen; with none, the
            // view opens with a null assignment id. TokenAssignments must be set.
            _standByTokenRegisterRequest.TokenAssignmentId = TokenAssignments.FirstOrDefault(i => i.Status == "INACTIVE" && i.SafeNeedActivation)?.TokenAssignmentId;
            OpenRegisterTokenView();
        }

        /// <summary>
        /// Counts down the seconds a hardware key is given, in GuideMessage2.
        /// </summary>
        private void StartTimeOutUpdate(int seconds)
        {
            StopTimer("StartTimeOutUpdate");
            _timeLeftForChallenge = seconds;
            _timerRunning = true;
            // A System.Timers.Timer ticks every 1000 ms on a pool thread, so each tick is moved to
            // the main thread before touching bound state.
            var timer = new System.Timers.Timer(1000);
            timer.Elapsed += (sender, args) => PlatformService.BeginInvokeOnMainThread(() =>
            {
                // A tick queued by a timer that was stopped or replaced is ignored, because the
                // running flag and the current timer are checked on the main thread.
                if (!_timerRunning || _challengeTimer != timer)
                    return;
                _timeLeftForChallenge--;
                // With 30 seconds the first tick shows 29; the thirtieth reaches 0 and stops the
                // timer, and StopTimer then clears the text.
                GuideMessage2 = _timeLeftForChallenge + " " + TextProvider.GetValue("seconds_sim");
                if (_timeLeftForChallenge <= 0)
                    StopTimer("TimeOut");
            });
            _challengeTimer = timer;
            timer.Start();
        }

        private void StopTimer(string caller)
        {
            LoggerService.Info(LogLevel.Debug, Tag, "timer stopped from " + caller);
            // Safe to call without a timer; clearing _timerRunning also tells
            // TryHardwareAuthenticationAgain that no key wait is counting.
            _timerRunning = false;
            if (_challengeTimer != null)
            {
                _challengeTimer.Stop();
                _challengeTimer.Dispose();
                _challengeTimer = null;
            }
            GuideMessage2 = "";
        }

        /// <summary>
        /// Desktop heads draw the grid in device-independent units.
        /// </summary>
        public float GetDisplayDensity()
        {
            return 1f;
        }

        /// <summary>
        /// Reads the vault entries of the account into the saved-secret list; their token ids are
        /// stored encrypted (OnSubmitCredentialSuccessAsyncUI).
        /// </summary>
        private Task InitKeysFromDBAsync(List<KeyModel> keyItems)
        {
            // The whole list is replaced; each entry is copied with its token id decrypted and all
            // other fields as stored. The work is synchronous despite the Task.
            _keyModelList = keyItems.Select(i => new KeyModel
            {
                Id = i.Id,
                AccountId = i.AccountId,
                AuthenticationMethod = i.AuthenticationMethod,
                Value = i.Value,
                TokenId = _encryptionService.DecryptString(i.TokenId)
            }).ToList();
            return Task.CompletedTask;
        }
        #endregion

        #region credentials
        private Credential GetOtpCredentials()
        {
            // The code is checked before the PIN, so an empty code is reported first even when the
            // PIN is also missing.
            if (string.IsNullOrEmpty(_credential))
            {
                ErrorMessage = TextProvider.GetValue("credentials_not_entered");
                return null;
            }

            if (_pinReqired && string.IsNullOrEmpty(OtpPin))
            {
                ErrorMessage = TextProvider.GetValue("pin_not_entered");
                return null;
            }

            // For on-demand OTP the chosen channel's assignment is used, falling back to the one
            // the last code was sent to; other methods use the selected token.
            var tokenAssignmentId = _selectedAuthMethod.Name == AuthMethodEnum.OTPoD
                ? _selectedTokenChannel?.TokenAssignment?.Id ?? _otpODLastLogonUsedTokenId
                : _selectedTokenAssignment?.Id;
            return new OTPAuthCredential
            {
                TokenAssignmentId = tokenAssignmentId,
                AuthMethod = _selectedAuthMethod.Name,
                Cc = _credential,
                TokenId = _selectedTokenAssignment?.Token?.Id,
                Pin = _pinReqired ? OtpPin : null
            };
        }

        private Credential GetGridCardCredentials()
        {
            return GetOtpCredentials();
        }

        private Credential GetGridGoCredentials()
        {
            var credential = GetOtpCredentials();
            if (credential == null)
                return null;

            // The OTP checks are reused, then the challenge kept by the grid steps is sent as
            // Secret alongside the typed cells.
            return new GridGoCredential
            {
                TokenAssignmentId = credential.TokenAssignmentId,
                AuthMethod = credential.AuthMethod,
                Cc = _credential,
                Secret = _challengeCode,
                TokenId = _selectedTokenAssignment?.Token?.Id,
                Pin = _pinReqired ? OtpPin : null
            };
        }

        private Credential GetKeystrokeCredentials()
        {
            // Text the user typed wins over the expected _typeText.
            var typeText = string.IsNullOrEmpty(KeyStrokeOpenText) ? _typeText : KeyStrokeOpenText;
            // At least one open-text key must be recorded, and password mode also needs a
            // password; on failure the samples are kept.
            if (_openTextKeyItemsList.Count == 0 || string.IsNullOrEmpty(typeText)
                || (IsPasswordKeystroke && string.IsNullOrEmpty(KeyStrokePasswordText)))
            {
                ErrorMessage = TextProvider.GetValue("typesense_enter_text");
                return null;
            }

            // Open-text keys come first, then password keys, serialized as one JSON array of
            // items.
            var typePrint = JsonConvert.SerializeObject(_openTextKeyItemsList.Concat(_passwordKeyItemsList));
            // One sample per attempt: a retry is typed again.
            _openTextKeyItemsList = new List<KeyStorkeItem>();
            _passwordKeyItemsList = new List<KeyStorkeItem>();
            if (IsPasswordKeystroke)
            {
                return new KeystrokePasswordCredential
                {
                    TokenAssignmentId = _selectedTokenAssignment?.Id,
                    AuthMethod = _selectedAuthMethod.Name,
                    TypePrint = typePrint,
                    TypeText = typeText,
                    TokenId = _selectedTokenAssignment?.Token?.Id,
                    StaticPass = KeyStrokePasswordText
                };
            }

            return new KeystrokeFreeCredential
            {
                TokenAssignmentId = _selectedTokenAssignment?.Id,
                AuthMethod = _selectedAuthMethod.Name,
                TypePrint = typePrint,
                TypeText = typeText,
                TokenId = _selectedTokenAssignment?.Token?.Id
            };
        }

        private Credential GetU2FCredentials()
        {
            if (string.IsNullOrEmpty(_u2fResponseData))
            {
                ErrorMessage = TextProvider.GetValue("device_read_error");
                return null;
            }

            // The PIN requirement here follows IsTokenPinVisible rather than _pinReqired.
            if (IsTokenPinVisible && string.IsNullOrEmpty(OtpPin))
            {
                ErrorMessage = TextProvider.GetValue("pin_not_entered");
                return null;
            }

            return new U2FCredential
            {
                TokenAssignmentId = _selectedTokenAssignment?.Id,
                AuthMethod = _selectedAuthMethod.Name,
                AuthenticateResponse = _u2fResponseData,
                Pin = IsTokenPinVisible ? OtpPin : null
            };
        }

        /// <summary>
        /// Without a key answer yet, the key check runs first (TryFIDO2Async); an answer is used for
        /// one verification only.
        /// </summary>
        private async Task<Credential> GetFido2Credentials()
        {
            if (_fido2ResponseData == null)
            {
                await TryFIDO2Async().ConfigureAwait(true);
                if (_fido2ResponseData == null)
                    return null;
            }

            // The assertion is wrapped in the public-key credential shape, with an empty object as
            // the extension results, serialized to JSON below.
            var authData = new Fido2Credential.Fido2AuthData
            {
                Id = _fido2ResponseData.CredentialId,
                Response = _fido2ResponseData.Fido2DeviceAssertionResponse,
                Type = "public-key",
                ClientExtensionResults = new object()
            };
            // An empty PIN is sent as null, and the request id links the answer to the key request
            // it was made for.
            var credential = new Fido2Credential
            {
                TokenAssignmentId = _selectedTokenAssignment?.Id,
                AuthMethod = _selectedAuthMethod.Name,
                AuthenticateResponse = JsonConvert.SerializeObject(authData),
                Pin = string.IsNullOrEmpty(OtpPin) ? null : OtpPin,
                AuthRequestId = _fido2RequestId
            };
            // The pre-authentication response is cleared together with the key answer.
            _fido2ResponseData = null;
            _fido2PreAuthServerResponse = null;
            return credential;
        }

        private Credential GetLocalAuthCredentials()
        {
            if (!_locallyAuthenticated)
            {
                ErrorMessage = TextProvider.GetValue("verification_failed");
                return null;
            }

            // The result is always the literal bool.TrueString, since this builder is reached only
            // after a successful local check.
            return new LocalAuthenticationCredential
            {
                TokenAssignmentId = _selectedTokenAssignment?.Id,
                AuthMethod = _selectedAuthMethod.Name,
                Result = bool.TrueString
            };
        }

        private Credential GetFingerprintCredentialAsync()
        {
            if (string.IsNullOrEmpty(_fingerprintData))
            {
                ErrorMessage = TextProvider.GetValue("device_read_error");
                // A missing scan also shows try-again so a new scan can be started.
                TryAgainVisible = true;
                return null;
            }

            if (_pinReqired && string.IsNullOrEmpty(OtpPin))
            {
                ErrorMessage = TextProvider.GetValue("pin_not_entered");
                return null;
            }

            return new FingerprintCredential
            {
                TokenAssignmentId = _selectedTokenAssignment?.Id,
                AuthMethod = _selectedAuthMethod.Name,
                Data = _fingerprintData,
                Pin = _pinReqired ? OtpPin : null
            };
        }
        #endregion
    }
}
