/*
 * Lets a user pick a message channel (SMS, email, voice or Twitter) and a recipient token, then
 * asks the authentication service to send an activation or authorisation code there.
 * UpdateChannelListAsyncUI fetches the available channels into _channelList, enables the matching
 * flags and picks a default channel by setting an IsSelected property. That setter calls
 * OnChannelClick, which clears the other selections, builds ChannelTypesForOnDemand from the
 * channel's token assignments and picks SelectedTokenChannel. SendActivationCodeAsyncUI sends the
 * code to SelectedTokenChannel, stores the chosen token and channel as the account preference and
 * saves it locally. UpdateChannelListAsyncUI must run first, because OnChannelClick loops over
 * _channelList.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Database;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Client.dualshieldswaggerclient.Model;
using IO.Swagger.Model;
using Ralmefen.DNA.Common.Interfaces;
using Newtonsoft.Json;

namespace Ralmefen.DNA.Base.ViewModels.Common
{
    public class MessageChannelsViewModel : BaseViewModel
    {
        /// <summary>
        /// AuthMethodName of the TokenPreference entry that records the last used channel and
        /// token. The same entry is read when choosing the default channel and token, and written
        /// after a successful send.
        /// </summary>
        private const string ActivationPreferenceKey = "ACTIVATION_CODE_VALUES";
        private readonly IAuthenticationService _authenticationService;
        private readonly IDeviceService _deviceService;
        private readonly ILocalDatabaseService _localDatabaseService;
        /// <summary>
        /// Supplies the token assignment id, the account preference, the AccountId used as the
        /// storage key, and IsAuthorisationCode, which picks which send call runs.
        /// </summary>
        private MessageSendVMRequest _messageRequest;
        /// <summary>
        /// Stays null until the first fetch that returns at least one channel.
        /// </summary>
        private ObservableCollection<AvailableMsgChannel> _channelList;
        private Action<bool> _showBusyCallback;
        /// <summary>
        /// The bool is true for errors and false for the success message shown after a send.
        /// </summary>
        private Action<string, bool> _showErrorCallback;

        public MessageChannelsViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, 
            IDeviceService deviceService, IAuthenticationService authenticationService, ILocalDatabaseService localDatabaseService,
            MessageSendVMRequest messageRequest, Func<Task> submitActionCallback,
            Action<bool> showBusyCallback, Action<string, bool> showErrorCallback) : base(loggerService, appStyles, platformService, "MessageChannelVM")
        {
            _authenticationService = authenticationService;
            _deviceService = deviceService;
            _messageRequest = messageRequest;
            _showBusyCallback = showBusyCallback;
            _showErrorCallback = showErrorCallback;
            _localDatabaseService = localDatabaseService;

            SendActivateCodeCommand = new AsyncCommand(SendActivationCodeAsyncUI);
            SubmitActionCommand = new AsyncCommand(submitActionCallback);
            // Starts empty so SelectDefaultToken's Count check works before any channel is chosen.
            // OnChannelClick later replaces this instance.
            ChannelTypesForOnDemand = new ObservableCollection<TokenChannel>();
        }

        public IAsyncCommand SendActivateCodeCommand { get; set; }

        public IAsyncCommand SubmitActionCommand { get; set; }

        private bool _isEnabledSMS;

        public bool IsEnabledSMS
        {
            get
            {
                return _isEnabledSMS;
            }
            set
            {
                _isEnabledSMS = value;
                OnPropertyChanged("IsEnabledSMS");
            }
        }

        private bool _isEnabledEmail;
        public bool IsEnabledEmail
        {
            get
            {
                return _isEnabledEmail;
            }
            set
            {
                _isEnabledEmail = value;
                OnPropertyChanged("IsEnabledEmail");
            }
        }

        private bool _isEnabledTwitter;

        public bool IsEnabledTwitter
        {
            get
            {
                return _isEnabledTwitter;
            }
            set
            {
                _isEnabledTwitter = value;
                OnPropertyChanged("IsEnabledTwitter");
            }
        }

        private bool _isEnabledVoice;

        public bool IsEnabledVoice
        {
            get
            {
                return _isEnabledVoice;
            }
            set
            {
                _isEnabledVoice = value;
                OnPropertyChanged("IsEnabledVoice");
            }
        }

        private bool _isSelectedSMS;
        public bool IsSelectedSMS
        {
            get
            {
                return _isSelectedSMS;
            }
            set
            {
                // This equality guard stops recursion. OnChannelClick sets the other flags to
                // false, and those setters return here or skip the click logic. It also means
                // setting true again does not rerun OnChannelClick.
                if (_isSelectedSMS == value)
                    return;
                _isSelectedSMS = value;
                OnPropertyChanged("IsSelectedSMS");
                // Only selecting a channel rebuilds the token list. Clearing a flag just raises
                // the change.
                if (value)
                    OnChannelClick(MessageChannelEnum.SMS);
            }
        }

        private bool _isSelectedEmail;
        public bool IsSelectedEmail
        {
            get
            {
                return _isSelectedEmail;
            }
            set
            {
                if (_isSelectedEmail == value)
                    return;
                _isSelectedEmail = value;
                OnPropertyChanged("IsSelectedEmail");
                if (value)
                    OnChannelClick(MessageChannelEnum.EMAIL);
            }
        }
        private bool _isSelectedTwitter;
        public bool IsSelectedTwitter
        {
            get
            {
                return _isSelectedTwitter;
            }
            set
            {
                if (_isSelectedTwitter == value)
                    return;
                _isSelectedTwitter = value;
                OnPropertyChanged("IsSelectedTwitter");
                if (value)
                    OnChannelClick(MessageChannelEnum.TWITTER);
            }
        }
        private bool _isSelectedVoice;
        public bool IsSelectedVoice
        {
            get
            {
                return _isSelectedVoice;
            }
            set
            {
                if (_isSelectedVoice == value)
                    return;
                _isSelectedVoice = value;
                OnPropertyChanged("IsSelectedVoice");
                if (value)
                    OnChannelClick(MessageChannelEnum.VOICE);
            }
        }


        public bool EnableActivateionCodeSend {
            get{
                return _enableActivationCodeSend;
            }
            set{
                _enableActivationCodeSend = value;
                OnPropertyChanged("EnableActivateionCodeSend");
            }
        }
               bool _enableActivationCodeSend;
        public string RequestCodeMessage
        {
            get { return _requestCodeMessage; }
            set
            {
                _requestCodeMessage = value;
                OnPropertyChanged("RequestCodeMessage");
            }
        }
        string _requestCodeMessage;
        /// <summary>
        /// OnChannelClick swaps this for a new collection, and the setter raises no change, so that
        /// method raises the notification itself.
        /// </summary>
        public ObservableCollection<TokenChannel> ChannelTypesForOnDemand { get; set; }
        /// <summary>
        /// Has no change notification of its own. OnChannelClick raises it after SelectDefaultToken
        /// sets it.
        /// </summary>
        public TokenChannel SelectedTokenChannel { get; set; }


        private bool _enableSendCode;
        /// <summary>
        /// Set to false when no channels come back and while a send is running. The send's finally
        /// block sets it back to true.
        /// </summary>
        public bool EnableSendCode
        {
            get
            {
                return _enableSendCode;
            }
            set
            {
                _enableSendCode = value;
                OnPropertyChanged("EnableSendCode");
            }
        }

        /// <summary>
        /// Changed to the "resend_code" text after the first successful send.
        /// </summary>
        private string _sendCodeText;
        public string SendCodeText
        {
            get
            {
                return _sendCodeText;
            }
            set
            {
                _sendCodeText = value;
                OnPropertyChanged("SendCodeText");
            }
        }

        /// <summary>
        /// On Android, the SMS listener started by CheckForSMS fills this in.
        /// </summary>
        private string _activationCode;
        public string ActivationCode
        {
            get
            {
                return _activationCode;
            }
            set
            {
                _activationCode = value;
                OnPropertyChanged("ActivationCode");
            }
        }

        /// <summary>
        /// Sets the selection state from the server's channel list. Errors are reported through the
        /// callback rather than thrown.
        /// </summary>
        public async Task UpdateChannelListAsyncUI()
        {
            // All flags are cleared first. Because the setters ignore unchanged values, a channel
            // still marked selected would not rebuild its token list when chosen again below.
            IsSelectedSMS = false;
            IsSelectedEmail = false;
            IsSelectedVoice = false;
            IsSelectedTwitter = false;

            // Every channel stays disabled until the response shows which ones exist.
            IsEnabledSMS = false;
            IsEnabledEmail = false;
            IsEnabledVoice = false;
            IsEnabledTwitter = false;

            // The finally block hides the busy indicator again, on the early returns as well.
            _showBusyCallback.Invoke(true);
            try
            {
                var resp = await _authenticationService.GetAvailableChannelForTokenAsync("AC", _messageRequest.GetTokenAssignmentId()).ConfigureAwait(true);
                // A missing result means a network failure if the HTTP code is not 200. Otherwise
                // it is a server-side error, and the message comes from the response's error value
                // with a generic fallback.
                if(resp.Data?.Result == null)
                {
                    if (resp.Code != 200)
                    {
                        ErrorMessage = TextProvider.GetNetworkErrorMessage(resp.Code, resp.ErrorMessage);
                    }
                    else
                    {
                        ErrorMessage = TextProvider.GetServerErrorMessage(resp.Data?.Error, TextProvider.GetValue("failed_to_get_correct_data"));
                    }
                    LoggerService.Error(Tag, "GetAvailableChannelForTokenAsync failed: " + ErrorMessage);
                    _showErrorCallback.Invoke(ErrorMessage, true);
                    return;
                }
                // An empty list is not treated as a fetch error, but sending is disabled because
                // there is nowhere to send.
                if (resp.Data.Result.Count == 0)
                {
                    EnableSendCode = false;
                    _showErrorCallback.Invoke(TextProvider.GetValue("no_msg_channels"), true);
                    return;
                }

                _channelList = new ObservableCollection<AvailableMsgChannel>(resp.Data.Result);
                // The list is not empty here, so SelectDefaultChannel returns an entry. Setting
                // its IsSelected flag runs OnChannelClick, which fills the token list and
                // SelectedTokenChannel.
                switch(SelectDefaultChannel().MessageChannel.Value)
                {
                    case MessageChannelEnum.SMS:
                        IsSelectedSMS = true;
                        break;
                    case MessageChannelEnum.EMAIL:
                        IsSelectedEmail = true;
                        break;
                    case MessageChannelEnum.VOICE:
                        IsSelectedVoice = true;
                        break;
                    case MessageChannelEnum.TWITTER:
                        IsSelectedTwitter = true;
                        break;
                }

                // Each channel is enabled separately, based on whether any entry of that type
                // exists.
                if (_channelList.Any(i => i.MessageChannel == MessageChannelEnum.EMAIL)) 
                    IsEnabledEmail = true;
                if (_channelList.Any(i => i.MessageChannel == MessageChannelEnum.SMS)) 
                    IsEnabledSMS = true;
                if (_channelList.Any(i => i.MessageChannel == MessageChannelEnum.TWITTER)) 
                    IsEnabledTwitter = true;
                if (_channelList.Any(i => i.MessageChannel == MessageChannelEnum.VOICE)) 
                    IsEnabledVoice = true;

                // This is always true at this point, because an empty list returned earlier.
                EnableSendCode = _channelList.Any();
            }
            catch (Exception ex)
            {
                LoggerService.Error(Tag, ex);
                _showErrorCallback.Invoke(TextProvider.GetValue("getting_message_channels_failed"), true);
            }
            finally
            {
                _showBusyCallback.Invoke(false);
            }
        }

        /// <summary>
        /// Picks the first entry when there is a single entry or no preferences. Otherwise it picks
        /// the entry whose enum name equals the stored preference's ChannelId, or falls back to the
        /// first entry. For example, a list [SMS, EMAIL] with ChannelId "EMAIL" gives the EMAIL
        /// entry.
        /// </summary>
        private AvailableMsgChannel SelectDefaultChannel()
        {
            if (_channelList == null || _channelList.Count == 0)
                return null;
            if (_channelList.Count == 1 || _messageRequest.AccountPreference?.TokenPreferences == null)
                return _channelList[0];
            // If more than one preference has this key, SingleOrDefault throws. The caller's catch
            // then reports a fetch failure.
            var channelPref = _messageRequest.AccountPreference.TokenPreferences.SingleOrDefault(i => i.AuthMethodName == ActivationPreferenceKey);
            if (channelPref != null && _channelList.Any(i => i.MessageChannel.ToString() == channelPref.ChannelId))
                return _channelList.First(i=> i.MessageChannel.ToString() == channelPref.ChannelId);
            return _channelList[0];
        }

        /// <summary>
        /// Makes one channel the only selection and rebuilds the token choices from the first
        /// matching entry in _channelList. If no entry matches, the list stays empty and
        /// SelectedTokenChannel keeps its previous value.
        /// </summary>
        private void OnChannelClick(MessageChannelEnum channelEnum)
        {
            // This clears the old instance, so a channel with no entry leaves the UI showing an
            // empty list.
            ChannelTypesForOnDemand.Clear();
            // The other flags are set to false. Their setters do not call back into this method,
            // because they only do so for true.
            if (channelEnum != MessageChannelEnum.SMS)
                IsSelectedSMS = false;
            if (channelEnum != MessageChannelEnum.EMAIL)
                IsSelectedEmail = false;
            if (channelEnum != MessageChannelEnum.VOICE)
                IsSelectedVoice = false;
            if (channelEnum != MessageChannelEnum.TWITTER)
                IsSelectedTwitter = false;
                                               
            foreach (var i in _channelList)
            {
                if (i.MessageChannel == channelEnum)
                {
                    List<TokenChannel> channelTypesForOnDemand = new List<TokenChannel>();
                    if (i.TokenAssignmentList != null)
                        foreach (var t in i.TokenAssignmentList)
                        {
                            // The cleaned recipient is for display. TokenAssignment.Recipient,
                            // uncleaned, is the address passed to the send call. MessageChannel
                            // holds the enum name as a string.
                            TokenChannel tokenChannel = new TokenChannel()
                            {
                                TokenAssignment = t,
                                Recipient = TextHelper.GetCleanRecipient(t?.Recipient),
                                MessageChannel = channelEnum.ToString(),
                            };
                            channelTypesForOnDemand.Add(tokenChannel);
                        }
                    // A new collection is assigned instead of filling the old one. The UI sees it
                    // through the notification raised below.
                    ChannelTypesForOnDemand = new ObservableCollection<TokenChannel>(channelTypesForOnDemand);
                    break;
                }
            }

            SelectDefaultToken(channelEnum);

            OnPropertyChanged("ChannelTypesForOnDemand");
            OnPropertyChanged("SelectedTokenChannel");
        }

        /// <summary>
        /// Works like SelectDefaultChannel, but the preference must also match this channel's name,
        /// and the token is matched by TokenAssignment.Id. With an empty list it returns without
        /// changing SelectedTokenChannel.
        /// </summary>
        private void SelectDefaultToken(MessageChannelEnum channelEnum)
        {
            if (ChannelTypesForOnDemand.Count == 0)
                return;
            if (ChannelTypesForOnDemand.Count == 1 || _messageRequest.AccountPreference?.TokenPreferences == null)
            {
                SelectedTokenChannel = ChannelTypesForOnDemand[0];
                return;
            }
            // For example, if the preference has ChannelId "SMS" and TokenId matching the second
            // SMS token, that token is selected. A preference for another channel falls back to
            // index 0.
            var channelPref = _messageRequest.AccountPreference.TokenPreferences.SingleOrDefault(i => i.AuthMethodName == ActivationPreferenceKey && i.ChannelId == channelEnum.ToString());
            if (channelPref != null && ChannelTypesForOnDemand.Any(i => i.TokenAssignment.Id == channelPref.TokenId))
                SelectedTokenChannel = ChannelTypesForOnDemand.First(i=>i.TokenAssignment.Id == channelPref.TokenId);
            else
                SelectedTokenChannel = ChannelTypesForOnDemand[0];
        }

        /// <summary>
        /// Sends the code to SelectedTokenChannel, then remembers the chosen token and channel as
        /// the account preference. It assumes a token has been selected.
        /// </summary>
        async Task SendActivationCodeAsyncUI()
        {
            _showBusyCallback.Invoke(true);
            // Disabling the send button prevents a second request while this one runs. The finally
            // block re-enables it.
            EnableSendCode = false;
            // The SMS listener starts before the request so a fast reply is not missed.
            CheckForSMS();

            try
            {
                // The two service calls take the token assignment id and the channel in a
                // different order, so edit the arguments carefully.
                var resp = _messageRequest.IsAuthorisationCode ?
                await _authenticationService.SendAuthorisationCodeAsync(SelectedTokenChannel.TokenAssignment.Recipient, SelectedTokenChannel.MessageChannel, _messageRequest.GetTokenAssignmentId()).ConfigureAwait(true)
                : await _authenticationService.SendActivationCodeAsync(SelectedTokenChannel.TokenAssignment.Recipient, _messageRequest.GetTokenAssignmentId(), SelectedTokenChannel.MessageChannel).ConfigureAwait(true);
                // A null Data also counts as failure, because null != 0 is true. The HTTP code
                // then decides which message is shown.
                if (resp.Data?.Error != 0)
                { 
                    if (resp.Code != 200)
                    {
                        ErrorMessage = TextProvider.GetNetworkErrorMessage(resp.Code, resp.ErrorMessage);
                    }
                    else
                    {
                        ErrorMessage = TextProvider.GetServerErrorMessage(resp.Data?.Error, TextProvider.GetValue("send_message_failed"));
                    }
                    LoggerService.Error(Tag, "SendActivationCodeAsync failed: " + ErrorMessage);
                    _showErrorCallback.Invoke(ErrorMessage, true);
                    return;
                }
                var prefChanged = false;
                // The preference is changed only when it differs from the current choice. A new
                // entry is added only if a preference list already exists. With no
                // AccountPreference, nothing is stored.
                var channelPref = _messageRequest.AccountPreference?.TokenPreferences?.SingleOrDefault(i => i.AuthMethodName == ActivationPreferenceKey);
                if (channelPref != null)
                {
                    if (channelPref.TokenId != SelectedTokenChannel.TokenAssignment.Id || channelPref.ChannelId != SelectedTokenChannel.MessageChannel)
                    {
                        channelPref.TokenId = SelectedTokenChannel.TokenAssignment.Id;
                        channelPref.ChannelId = SelectedTokenChannel.MessageChannel;
                        prefChanged = true;
                    }
                }
                else if (_messageRequest.AccountPreference?.TokenPreferences != null)
                {
                    _messageRequest.AccountPreference.TokenPreferences.Add(new TokenPreference()
                    {
                        AuthMethodName = ActivationPreferenceKey,
                        TokenId = SelectedTokenChannel.TokenAssignment.Id,
                        ChannelId = SelectedTokenChannel.MessageChannel
                    });
                    prefChanged = true;
                }
                if (prefChanged)
                {
                    // The whole AccountPreference is saved as JSON under the AccountId, not just
                    // the changed entry.
                    await _localDatabaseService.UpdatePreferenceItem(new PreferenceItem()
                    {
                        AccountId = _messageRequest.AccountId,
                        DefaultValues = JsonConvert.SerializeObject(_messageRequest.AccountPreference)
                    }).ConfigureAwait(true);
                }
                SendCodeText = TextProvider.GetValue("resend_code");
                // The success text goes through the error callback with false. It names the
                // cleaned recipient.
                _showErrorCallback.Invoke((_messageRequest.IsAuthorisationCode ? TextProvider.GetValue("authorisation_message_sent") : TextProvider.GetValue("activation_message_sent")) + " " + SelectedTokenChannel.Recipient, false);
            }
            catch (Exception e)
            {
                _showErrorCallback.Invoke(TextProvider.GetValue("send_message_failed"), true);
                LoggerService.Error(Tag, e);
            }
            finally
            {
                EnableSendCode = true;
                _showBusyCallback.Invoke(false);
            }
        }
        /// <summary>
        /// Only Android starts the listener. Each received SMS text is written into ActivationCode,
        /// which lets a bound entry field fill itself in.
        /// </summary>
        public void CheckForSMS()
        {
            if (PlatformService.IsAndroid())
            {
                _deviceService.StartSmsListener((sms) =>
                {
                    ActivationCode = sms;
                });
            }
        }

    }
}
