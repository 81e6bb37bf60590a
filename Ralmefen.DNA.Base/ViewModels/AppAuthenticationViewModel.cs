/*
 * Runs the app-side part of a logon: the user picks an account and an authentication method, and
 * the chosen method and token assignment decide which method-specific routine sets up the screen.
 * This part holds the state fields for the methods (static password, PINs, device print, face
 * capture, FIDO, fingerprint, grid card, keystroke, on-demand OTP, site stamp), the access-card
 * setup path, the bindable properties whose setters notify the view, and the constructor that
 * wires the injected services and builds the commands. Access-card setup copies the policy into a
 * pending token-register request, counts the user's card tokens, offers activation or registration
 * through yes/no dialogs, and otherwise starts the NFC reader. Some setters start further work:
 * changing the method stops NFC listening when leaving access card, and changing the token
 * assignment routes to a per-method handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Input;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Resources;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Client.dualshieldswaggerclient.Api;
using Ralmefen.DNA.Client.dualshieldswaggerclient.Client;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Common.Models;
using Ralmefen.DNA.Client.dualshieldswaggerclient.Model;
using IO.Swagger.Model;
using Newtonsoft.Json;
using DNAPolicy = Ralmefen.DNA.Base.Models.DNAPolicy;
using TokenChannel = Ralmefen.DNA.Client.dualshieldswaggerclient.Model.TokenChannel;
using Ralmefen.DNA.Base.Exceptions;

namespace Ralmefen.DNA.Base.ViewModels
{
    public partial class AppAuthenticationViewModel : BaseViewModel
    {
        #region private properties
        /// <summary>
        /// UID read from the card by the NFC reader. It is reset when access-card setup starts, and
        /// GetAccessCardCredentials refuses to build a credential while it is null or empty.
        /// </summary>
        private string _accessCardData;

        private Token _matchingAccessCardToken;

        private string _continueBtnText;
        private AccountItem _selectedAccount;
        private AuthMethodObj _selectedAuthMethod;

        private bool _accountListEnabled;
        private TokenChannel _selectedTokenChannel;
        private TokenAssignment _selectedTokenAssignment;
        private int _currentStep;
        private int _totalSteps;
        private bool _progressRefresh;
        private bool _isAuthMethodsVisible;
        private bool _isEnabledVerifyButton;
        private bool _isAuthmethodEnabled;
        private AuthcParameter _authcParameter;
        /// <summary>
        /// Pending request handed to RegisterLogonTokenViewModel on navigation. Policy PIN rules,
        /// the auth method, the register-or-activate flag and the target assignment id are written
        /// into it before the register view opens.
        /// </summary>
        private TokenRegisterRequest _standByTokenRegisterRequest;
        private AccountPreference _accountPreference;

        private readonly ILocalDatabaseService _localDatabaseService;

        private readonly IDeviceService _deviceService;

        private readonly IAuthenticationService _authenticationService;

        private readonly IEncryptionService _encryptionService;

        private readonly IFidoU2fService _fidoU2FService;

        private readonly IAccessCardService _accessCardService;

        private readonly ILocalAuthenticateService _localAuthenticateService;
        private readonly IFaceDetectionService _faceDetectionService;

        private readonly IAsyncTaskErrorHandler _asyncTaskErrorHandler;

        private readonly IEncryptionKeyService _encryptionKeyService;

        private readonly IFingerprintService _fingerprintService;

        private DateTime _lastLogonInvokeTime;
        private List<KeyModel> _keyModelList;
        private bool _iceCheked;
        private string _jwtToken;
        private DNAPolicy _policyItem;
        private DNAPolicy _newPolicyItem;
        private bool _policyChange;
        private bool _verifing;
        /// <summary>
        /// Set true by OpenRegisterTokenView and cleared again when access-card setup restarts.
        /// </summary>
        private bool _waitingForTokenRegister;
        private bool _fprTokenNeedsUpdate;
        private bool _fingerprintTokenNeedsUpdate;
        private string _geoLocation;
        private string _imageCardTitle;
        private string _guideMessage;
        private string _guideMessage2;
        private string _otpPin;
        private bool _isImageRecognitionVisible;
        private string _cnRCategory;
        private string _selectedProduct;
        private string _credential;
        private string _challengeCode;
        #endregion

        #region grid can properties
        private bool _verifingStaticPass;

        private bool _staticPassReqired;

        /// <summary>
        /// When true, GetAccessCardCredentials also requires OtpPin to be non-empty.
        /// </summary>
        private bool _pinReqired;

        private bool _noPinTokens;

        private char _pinChar;

        private bool _challengeAndResponse;

        private string _verifiedStaticPass;

        private string _verifiedOTPODPin;
        private string _verifiedGridPin;

        private string _verifiedGridOnScreenPin;

        private string _verifiedOTPPin;

        private string _verifiedFaceSensePin;

        private string _verifiedFingerprintPin;

        private string _verifiedAccessCardPin;

        private string _verifiedFidoPin;
        #endregion

        #region device print property
        private string _deviceId;

        private DeviePrintResult _devicePrint;

        private CancellationTokenSource _devicePassCancellationTokenSource;
        #endregion

        #region facesense
        private bool _autoCapture;

        /// <summary>
        /// Picture count passed to StartCamera by StartCameraCommand.
        /// </summary>
        private int _requiredPictureCount;

        /// <summary>
        /// StartCameraCommand passes the inverse of this flag as StartCamera's second argument.
        /// </summary>
        private bool _isTrainingMode;

        private bool _completionCallbackReceived;
        #endregion

        #region FIDO properties
        private Ralmefen.DNA.Common.Fido2.AuthenticationData _fido2PreAuthServerResponse;
        private string _fido2RequestId;
        private FidoU2FOptions _fido2Policy;
        private DateTimeOffset _preAuthStartedTime;

        private bool _fido2PinIsMandatory;

        private bool _tryAgainVisible;

        private string _u2fResponseData;

        private Ralmefen.DNA.Common.Fido2.DeviceAssertionServiceResult _fido2ResponseData;

        private int _timeLeftForChallenge;

        private CancellationTokenSource _fidoTaskCancellationTokenSource;

        private System.Timers.Timer _challengeTimer;

        private bool _restartTask;

        private bool _timerRunning;
        private FidoU2FOptions _fidoU2FPolicy;

        private int _minTrainingAmount;
        #endregion

        #region fingerprint properties
        private bool _waitingForFingerprint;

        private FingerprintPolicyOptions _fingerprintPolicyOptions;

        private string _fingerprintData;
        #endregion

        #region GridCan Properties
        private Challenge _gridChallange;

        private string _gridCardMessage;
        #endregion

        #region keystroke properties
        private string _keyStrokeOpenText;

        private string _keyStrokePasswordText;

        private string _keyStrokePasswordDisplayText;

        private List<KeyStorkeItem> _passwordKeyItemsList;

        private List<KeyStorkeItem> _openTextKeyItemsList;

        private DateTime _firstPasswordKeystrokeTime;

        private DateTime _firstOpenTextKeystrokeTime;

        private string _typeText;

        public string TypeSenseFreeText;

        private bool _openTextMode;
        #endregion

        #region verify pin properties
        private bool _verifyPinCardVisible;

        private string _appPin;
        #endregion

        #region OnDemand Properties
        private bool _locallyAuthenticated;

        private bool _verifingWithOnDemandOTP;

        private bool _isEnabledSMS;

        private bool _isEnabledEmail;

        private bool _isEnabledTwitter;

        private bool _isEnabledVoice;

        private string _authenticationTokensLabelText;

        private bool _isSelectedSMS;

        private bool _isSelectedEmail;

        private bool _isSelectedTwitter;

        private bool _isSelectedVoice;

        private string _otpODLastLogonUsedTokenId;

        private bool _enableSendCode;
        #endregion

        #region SiteStamp Properties
        private bool _siteStampEnlargeMode;
        #endregion

        #region hardware authentication
        /// <summary>
        /// Prepares the access-card screen. It clears the earlier card read and device print, shows
        /// element 2, loads the access-card policy and the user's token assignments, and then does
        /// one of three things: it prompts to activate inactive cards, it prompts to register a
        /// first card, or it starts the NFC reader. Every exit after the policy step shows element
        /// 3, except the one taken when the token list is null and the path that starts the reader.
        /// </summary>
        public async Task UpdateUIForAccessCardAsyncUI()
        {
            LoggerService.Info(LogLevel.Info, Tag, "Accesscard UI update start");
            IsBusy = true;

            // Device print from an earlier attempt is dropped so it is not reused with this
            // method.
            _devicePrint = null;

            IsHardwareAuthentication = true;

            // Clears any earlier card UID so a stale read cannot be sent as the credential.
            _accessCardData = null;
            TryAgainVisible = false;
            ImageCardTitle = "Access Card";
            HardwareCardImage = "accesscard";
            ElementVisibilityChangeCallback?.Invoke(2, true);

            // The register view is not open at this point; OpenRegisterTokenView sets this again
            // if a dialog leads there.
            _waitingForTokenRegister = false;

            try
            {
                LoggerService.Info(LogLevel.Info, Tag, "getting accesscard policies");
                // ConfigureAwait(true) resumes on the captured context, so the bound-property
                // updates below run where they started.
                var policyOptions = await GetPolicyAsyncUI<AccessCardOptions>("ACCESS CARD").ConfigureAwait(true);
                if (policyOptions == null)
                {
                    ElementVisibilityChangeCallback?.Invoke(3, true);
                    return;
                }

                // Copies the policy's PIN and activation-code rules into the pending request, so a
                // register or activate view opened from the dialogs below receives them.
                _standByTokenRegisterRequest.RequirePin = policyOptions.EnablePin;
                _standByTokenRegisterRequest.MinPinLength = policyOptions.PinLength;
                _standByTokenRegisterRequest.PinCharacters = policyOptions.PinCharacters;
                _standByTokenRegisterRequest.PinSequence = policyOptions.PinSequence;
                _standByTokenRegisterRequest.Similarity = policyOptions.Similarity;
                _standByTokenRegisterRequest.AuthMethod = _selectedAuthMethod.Name.Value;
                _standByTokenRegisterRequest.RequestActivationCode = policyOptions.RequestActivationCode;
                _standByTokenRegisterRequest.ActivationCodeContactInfo = policyOptions.ContactInfo;

                LoggerService.Info(LogLevel.Info, Tag, "getting token assignments for accesscard");
                var tokenList = await GetTokenAssignmentListAsyncUI(_selectedAuthMethod.Name.ToString()).ConfigureAwait(true);
                // A null list ends setup here without clearing IsBusy or showing element 3.
                if (tokenList == null)
                {
                    return;
                }

                // Counts tokens that can be used now: ACTIVE, or any status that does not need
                // activation.
                var countOfTokens = tokenList.Where(i => i.Status == "ACTIVE" || !i.SafeNeedActivation).Count();
                // Only INACTIVE tokens that still need activation count here. Example: tokens
                // ACTIVE, INACTIVE needing activation, and INACTIVE not needing it give
                // countOfTokens 2 and countOfInActiveTokens 1. The partial-title dialog is then
                // shown with those two numbers, and the reader still starts.
                var countOfInActiveTokens = tokenList.Where(i => i.Status == "INACTIVE" && i.SafeNeedActivation).Count();
                if (countOfInActiveTokens > 0)
                {
                    LoggerService.Info(LogLevel.Info, Tag, "got inactive accesscards");
                    var title = countOfTokens == 0
                                    ? TextProvider.GetValue("token_inactive")
                                    : TextProvider.GetValue("tokens_inactive_partial");
                    var message = countOfTokens == 0
                                      ? TextProvider.GetValue("token_inactive_dialog_message")
                                      : string.Format(TextProvider.GetValue("tokens_inactive_partial_dialog_message"),
                                                      countOfTokens, countOfInActiveTokens);

                    // Execution continues to the usable-token check once this call returns,
                    // whatever the user answers; the answer is handled only inside the callback.
                    PlatformService.DisplayYesNoOnUI(title, message, (dialogResult) =>
                    {
                        if (dialogResult)
                        {
                            IsEnabledVerifyButton = true;

                            // IsRegister false together with an assignment id asks the register
                            // view to activate an existing token. The first-card prompt below
                            // sends IsRegister true with a null id instead.
                            _standByTokenRegisterRequest.IsRegister = false;
                            // Takes the first INACTIVE token that needs activation, the kind that
                            // caused the prompt.
                            _standByTokenRegisterRequest.TokenAssignmentId
                            = tokenList.Where(i => i.Status == "INACTIVE" && i.SafeNeedActivation)
                               .First()
                              .TokenAssignmentId;

                            OpenRegisterTokenView();
                        }
                    }, "Yes", "No");
                }

                // With no usable card, verification is disabled and the busy state is cleared
                // before the user is sent to either an error or a registration offer.
                if (countOfTokens == 0)
                {
                    LoggerService.Info(LogLevel.Info, Tag, "no active accesscards");
                    HardwareResultSuccess = false;
                    IsEnabledVerifyButton = false;
                    IsBusy = false;
                    ElementVisibilityChangeCallback?.Invoke(3, true);

                    // When inactive cards exist, the activation dialog above has already been
                    // shown, so only the error text is set here. A registration offer appears only
                    // when the user has no cards at all.
                    if (countOfInActiveTokens > 0)
                    {
                        LoggerService.Info(LogLevel.Error, Tag, "inactive accesscard there");
                        ErrorMessage = TextProvider.GetValue("token_inactive");
                    }
                    else
                    {
                        LoggerService.Info(LogLevel.Info, Tag, "asking for register new accesscard");
                        PlatformService.DisplayYesNoOnUI(TextProvider.GetValue("register_token_dialog_title"),
                                                         TextProvider.GetValue("register_first_token_msg"),
                                                         (dialogResult) =>
                        {
                            if (dialogResult)
                            {
                                IsEnabledVerifyButton = false;

                                _standByTokenRegisterRequest.IsRegister = true;
                                _standByTokenRegisterRequest.TokenAssignmentId = null;

                                OpenRegisterTokenView();
                            }
                        }, "Yes", "No");
                    }

                    return;
                }
                LoggerService.Info(LogLevel.Info, Tag, "found active cards and starting reader");
                // The prompt text differs between mobile and desktop platforms.
                DisplayMessage(
                               PlatformService.IsMobile
                                   ? TextProvider.GetValue("touch_accesscard_message_mobile")
                                   : TextProvider.GetValue("touch_accesscard_message_desktop"));

                // The reader reports a tag id and UID. Each result is dispatched to the main
                // thread before HandleAccessCardResult runs, and it receives the token list and
                // policy captured by this call.
                _accessCardService.GetNFCCardId((tagid, uuid) =>
                {
                    PlatformService.BeginInvokeOnMainThread(() =>
                    {
                        HandleAccessCardResult(tagid, uuid, tokenList, policyOptions);
                    });
                });
                // The method returns right after starting the reader; the card result arrives
                // later through the callback, and IsBusy is not cleared on this path here.
                LoggerService.Info(LogLevel.Info, Tag, "accesscard reader started");
            }
            catch (Exception ex)
            {
                // Any failure during setup stops NFC listening first, so the reader is not left
                // running behind the error and try-again button.
                _accessCardService.StopNFCListening();
                LoggerService.Error(Tag, ex);
                ErrorMessage = TextProvider.GetValue("error_when_setup_auth");
                TryAgainVisible = true;

                IsBusy = false;
                ElementVisibilityChangeCallback?.Invoke(3, true);
            }
        }

        /// <summary>
        /// Sets the waiting flag before navigating, so it is already true when the register view
        /// opens with the pending request.
        /// </summary>
        private void OpenRegisterTokenView()
        {
            _waitingForTokenRegister = true;
            PlatformService.NavigateToOnUI(typeof(RegisterLogonTokenViewModel), _standByTokenRegisterRequest, true);
        }

        /// <summary>
        /// Builds the access-card credential from the card UID, the typed PIN and the selected
        /// assignment. It returns null and sets ErrorMessage when no card has been read, or when a
        /// PIN is required but empty. TokenAssignmentId is null if no assignment is selected.
        /// </summary>
        private Credential GetAccessCardCredentials()
        {
            LoggerService.Info(LogLevel.Info, Tag, "making accesscard credentials");
            if (string.IsNullOrEmpty(_accessCardData))
            {
                ErrorMessage = TextProvider.GetValue("empty_accesscard_data");
                return null;
            }

            if (_pinReqired && string.IsNullOrEmpty(OtpPin))
            {
                ErrorMessage = TextProvider.GetValue("pin_not_entered");
                return null;
            }

            return new AccessCardCredential
            {
                TokenAssignmentId = _selectedTokenAssignment?.Id,
                AuthMethod = _selectedAuthMethod.Name,
                Pin = OtpPin,
                Uid = _accessCardData
            };
        }
        #endregion

        #region public properties
        public LoginRequest LoginRequest { get; private set; }

        public string ContinueBtnText
        {
            get => _continueBtnText;
            set
            {
                _continueBtnText = value;
                OnPropertyChanged(nameof(ContinueBtnText));
            }
        }

        /// <summary>
        /// Any assignment re-enables the account list, even a null or unchanged value. A null value
        /// is ignored, and re-setting the current account sends no change notification.
        /// </summary>
        public AccountItem SelectedAccount
        {
            get => _selectedAccount;
            set
            {
                AccountListEnabled = true;

                if (value == null)
                    return;

                if (value == _selectedAccount)
                    return;

                _selectedAccount = value;
                OnPropertyChanged(nameof(SelectedAccount));
            }
        }
        /// <summary>
        /// Null and unchanged values are ignored. The old method is checked before it is
        /// overwritten, so NFC listening stops only when the user leaves access card.
        /// AuthMethodChanged runs after the notification, so it already sees the new method.
        /// </summary>
        public AuthMethodObj SelectedAuthMethod
        {
            get => _selectedAuthMethod;
            set
            {
                if (value == null)
                {
                    return;
                }

                if (value == _selectedAuthMethod)
                    return;
                if (_selectedAuthMethod?.Name == AuthMethodEnum.ACCESS_CARD)
                {
                    _accessCardService.StopNFCListening();
                }

                _selectedAuthMethod = value;
                OnPropertyChanged(nameof(SelectedAuthMethod));
                AuthMethodChanged();
            }
        }

        public bool AccountListEnabled
        {
            get => _accountListEnabled;
            set
            {
                _accountListEnabled = value;
                OnPropertyChanged(nameof(AccountListEnabled));
            }
        }

        /// <summary>
        /// The channel is stored even when it needs activation, but the view is notified only when
        /// it does not. In the activation case, accepting the dialog opens the register view in
        /// activate mode for that channel's assignment.
        /// </summary>
        public TokenChannel SelectedTokenChannel
        {
            get => _selectedTokenChannel;
            set
            {
                if (value == null)
                    return;

                _selectedTokenChannel = value;

                if (_selectedTokenChannel.IsActivationRequired)
                {
                    PlatformService.DisplayYesNo(TextProvider.GetValue("token_inactive"), TextProvider.GetValue("token_inactive_dialog_message"), (dialogResult) => {
                        if (dialogResult)
                        {
                            IsEnabledVerifyButton = true;

                            _standByTokenRegisterRequest.IsRegister = false;
                            _standByTokenRegisterRequest.AuthMethod = _selectedAuthMethod.Name.Value;
                            _standByTokenRegisterRequest.TokenAssignmentId = _selectedTokenChannel.TokenAssignment.Id;

                            PlatformService.NavigateToOnUI(typeof(RegisterLogonTokenViewModel), _standByTokenRegisterRequest, true);
                        }
                    }, "Yes", "No");
                }
                else
                {
                    OnPropertyChanged(nameof(SelectedTokenChannel));
                }
            }
        }

        /// <summary>
        /// Duplicates are detected by TokenAssignmentId, not by reference, so a different object
        /// with the same id is ignored. TokenAssignmentSelected runs before the view is notified of
        /// the new selection.
        /// </summary>
        public TokenAssignment SelectedTokenAssignment
        {
            get => _selectedTokenAssignment;
            set
            {
                if (value == null)
                    return;

                if (_selectedTokenAssignment?.TokenAssignmentId == value.TokenAssignmentId)
                    return;

                _selectedTokenAssignment = value;

                TokenAssignmentSelected();

                OnPropertyChanged(nameof(SelectedTokenAssignment));
            }
        }

       
        /// <summary>
        /// An INACTIVE assignment offers activation and stops, except for keystroke, face sense and
        /// CNR, which go on to their handlers. Otherwise the first matching branch wins: CNR is
        /// tested first, then the visibility flags in the order written. For example, if both
        /// IsOTPVisible and IsKeyStorke are true, only the OTP handler runs. If none match, nothing
        /// happens.
        /// </summary>
        private void TokenAssignmentSelected()
        {
            if (_selectedTokenAssignment.Status == "INACTIVE" && !IsKeyStorke && !IsFaceSense && _selectedAuthMethod.Name != AuthMethodEnum.CNR)
            {
                PlatformService.DisplayYesNo(TextProvider.GetValue("token_inactive"), TextProvider.GetValue("token_inactive_dialog_message"), (dialogResult) => {
                    if (dialogResult)
                    {
                        IsEnabledVerifyButton = true;
                        _standByTokenRegisterRequest.IsRegister = false;
                        _standByTokenRegisterRequest.AuthMethod = _selectedAuthMethod.Name.Value;
                        _standByTokenRegisterRequest.TokenAssignmentId = _selectedTokenAssignment.TokenAssignmentId;

                        PlatformService.NavigateToOnUI(typeof(RegisterLogonTokenViewModel), _standByTokenRegisterRequest, true);
                    }
                }, "Yes", "No");
                return;
            }

            if (_selectedAuthMethod.Name == AuthMethodEnum.CNR)
            {
                CnRTokenSelected();
            }
            else if (IsGridPocketIdVisible)
            {
                TokenChangedForGridId();
            }
            else if (IsOTPVisible)
            {
                TokenChangedForOtp();
            }
            else if (IsKeyStorke)
            {
                KeyStrokeTokenChanged(_selectedTokenAssignment);
            }
            else if (IsFaceSense)
            {
                FaceSenseTokenChanged(_selectedTokenAssignment);
            }
            else if (IsFingerprint)
            {
                FingerprintTokenChanged(_selectedTokenAssignment);
            }
            else if (IsFido2)
            {
                TryHardwareAuthenticationAgain();
            }

        }

        public string PinInputLabelText { get; private set; }

        public int CurrentStep
        {
            get => _currentStep;
            set
            {
                _currentStep = value;
                OnPropertyChanged(nameof(CurrentStep));
            }
        }

        public int TotalSteps
        {
            get => _totalSteps;
            set
            {
                _totalSteps = value;
                OnPropertyChanged(nameof(TotalSteps));
            }
        }

        public bool ProgressRefresh
        {
            get => _progressRefresh;
            set
            {
                _progressRefresh = value;
                OnPropertyChanged(nameof(ProgressRefresh));
            }
        }

        public bool IsAuthMethodsVisible
        {
            get => _isAuthMethodsVisible;
            set
            {
                _isAuthMethodsVisible = value;
                OnPropertyChanged(nameof(IsAuthMethodsVisible));
                // Element 1's visibility is pushed to the view callback on each set, after the
                // binding notification.
                ElementVisibilityChangeCallback?.Invoke(1, _isAuthMethodsVisible);
            }
        }

        public bool IsEnabledVerifyButton
        {
            get => _isEnabledVerifyButton;
            set
            {
                _isEnabledVerifyButton = value;
                OnPropertyChanged(nameof(IsEnabledVerifyButton));
            }
        }

        public bool InIceMode { get; set; }

        public bool IsAuthMethodEnabled
        {
            get => _isAuthmethodEnabled;
            set
            {
                _isAuthmethodEnabled = value;
                OnPropertyChanged(nameof(IsAuthMethodEnabled));
            }
        }

        public LogonDeviceInfo LogonDeviceInfo { get; set; }

        /// <summary>
        /// Null when there is no device info or its name is empty; otherwise the name with a
        /// localized prefix.
        /// </summary>
        public string FriendlyName
        {
            get
            {
                if (string.IsNullOrEmpty(LogonDeviceInfo?.FriendlyName))
                {
                    return null;
                }

                return TextProvider.GetValue("user_device") + ": " + LogonDeviceInfo?.FriendlyName;
            }
        }

        /// <summary>
        /// Null when GetGeoLocation returns null or empty; otherwise the location with a localized
        /// prefix. GetGeoLocation is called again to build the text.
        /// </summary>
        public string GeoLocation
        {
            get
            {
                if (string.IsNullOrEmpty(GetGeoLocation()))
                {
                    return null;
                }

                return TextProvider.GetValue("geo_location") + ": " + GetGeoLocation();
            }
        }

        /// <summary>
        /// The IP address is shown only as a fallback: true when there is no location text but
        /// there is IP text.
        /// </summary>
        public bool ShowIPAddress
        {
            get
            {
                return string.IsNullOrEmpty(GeoLocation) && !string.IsNullOrEmpty(IpAddress);
            }
        }

        public string IpAddress
        {
            get
            {
                if (string.IsNullOrEmpty(LogonDeviceInfo?.IpAddress))
                {
                    return null;
                }

                return TextProvider.GetValue("ip_address") + ": " + LogonDeviceInfo?.IpAddress;
            }
        }

        public ObservableCollection<AccountItem> AccountList { get; set; }

        public ObservableCollection<AuthMethodObj> AuthenticationTypes { get; set; }

        public List<TokenAssignment> TokenAssignments { get; set; }
        #endregion

        #region constructor
        /// <summary>
        /// Stores the injected services, then points the shared callbacks at this instance and
        /// builds the commands. This instance's handlers replace the async-task error callback and
        /// the platform key-down and key-up callbacks.
        /// </summary>
        public AppAuthenticationViewModel(ILoggerService loggerService,
                                          IPlatformService platformService,
                                          IAppStyles appStyles,
                                          ILocalDatabaseService localDatabaseService,
                                          IDeviceService deviceService,
                                          IAuthenticationService authenticationService,
                                          IEncryptionService encryptionService,
                                          IFidoU2fService fidoU2FService,
                                          IAccessCardService accessCardService,
                                          ILocalAuthenticateService localAuthenticateService,
                                          IFaceDetectionService faceDetectionService,
                                          IAsyncTaskErrorHandler asyncTaskErrorHandle,
                                          IFingerprintService fingerprintService,
                                          IEncryptionKeyService encryptionKeyService) : base(loggerService, appStyles, platformService, "AppAuthenticationVM")
        {
            _encryptionService = encryptionService;
            _encryptionKeyService = encryptionKeyService;
            _authenticationService = authenticationService;
            // The authentication service's logon procedure is cleared as soon as this view model
            // is created.
            _authenticationService.LogonProcedure = null;

            _fidoU2FService = fidoU2FService;
            _accessCardService = accessCardService;
            _localAuthenticateService = localAuthenticateService;
            _faceDetectionService = faceDetectionService;
            _localDatabaseService = localDatabaseService;
            _deviceService = deviceService;
            _fingerprintService = fingerprintService;
            _asyncTaskErrorHandler = asyncTaskErrorHandle;

            // Exceptions reported through the async-task handler are routed to this instance's
            // TaskException.
            _asyncTaskErrorHandler.ExceptionCallback = TaskException;

            AccountList = new ObservableCollection<AccountItem>();
            AuthenticationTypes = new ObservableCollection<AuthMethodObj>();
            ChannelTypesForOnDemand = new List<TokenChannel>();
            TokenAssignments = new List<TokenAssignment>();
            OpenGridCardCommand = new AsyncCommand(GetAndShowGridCodeAsyncUI);
            ContinueWithLoginCommand = new AsyncCommand(ContinueWithLogonTaskAysncUI);
            // Switches between the ICE and server logon modes. It resets the current logon,
            // cancels any device wait, hides element 1, starts the logon for the other mode, then
            // flips InIceMode and asks the view to refresh. ElementVisibilityChangeCallback is
            // invoked directly here, so it must be set before this command runs.
            ChangeLogonModeCommand = new ActionCommand(async () =>
            {
                await _authenticationService.ResetLogon().ConfigureAwait(true);

                CancelDeviceWaiting(true);

                // StartServerLogonAsync receives the mode being entered, true when going into
                // ICE mode. InIceMode is flipped only after that call, so during the call it still
                // holds the old mode.
                if (!InIceMode)
                {
                    ElementVisibilityChangeCallback(1, false);
                    await StartServerLogonAsync(true);
                }
                else
                {
                    ElementVisibilityChangeCallback(1, false);
                    await StartServerLogonAsync(false);
                }

                InIceMode = !InIceMode;
                ChangeLogonModeUIUpdateCallback?.Invoke();
            });
            // Cancels the logon on the server. A failure is only logged, and IsBusy is cleared in
            // finally. The method then either shows the policy merge, when a policy change is
            // pending, or returns home, whether or not the cancel succeeded.
            DenyLoginCommand = new ActionCommand(async () =>
            {
                try
                {
                    IsBusy = true;
                    await _authenticationService.CancelLogon().ConfigureAwait(true);
                }
                catch (Exception ex)
                {
                    LoggerService.Error(Tag, ex);
                }
                finally
                {
                    IsBusy = false;
                }

                if (_policyChange)
                {
                    DisplayPolicyMerge(null);
                }
                else
                {
                    PlatformService.NavigateToHomeAsync();
                }
            });
            ClosePopupCommand = new ActionCommand(ClosePopup);
            VerifyPinCommand = new AsyncCommand(VerifyPinAsyncUI);
            // Clears the previous error. With an assignment selected, the camera starts straight
            // away; without one, the face-sense setup is rerun.
            StartCameraCommand = new ActionCommand(async () =>
            {
                ErrorMessage = "";
                if (_selectedTokenAssignment != null)
                    StartCamera(_requiredPictureCount, !_isTrainingMode);
                else
                    await UpdateUIForFaceSenseAsyncUI();
            });

            TryHarwareAuthenticationAgainCommand = new ActionCommand(TryHardwareAuthenticationAgain);
            HardwareAuthenticationCancelCommand = new ActionCommand(HardwareTokenAuthenticationCancel);
            RegisterNewHardwareTokenCommand = new ActionCommand(RegisterFidoToken);

            ChangeSiteStampEnlargeModeCommand = new ActionCommand(ChangeSiteStampEnlargeMode);

            ButtonBelowCredentialCommand = new AsyncCommand(ButtonBellowCredentialAction);

            KeyStrokeItemTappedCommand = new ActionParamCommand(KeystrokeInputTapped);

            // Resends the one-time code by calling SendOtpAsyncUI with true.
            ReSendOTPCommand = new ActionCommand(async () =>
            {
                await SendOtpAsyncUI(true);
            });

            // Key events from the platform feed this view model's handlers; these assignments
            // replace any handlers set before.
            platformService.KeyDownCallback = KeyDownOnPlatformCallback;
            platformService.KeyUpCallback = KeyUpOnPlatformCallback;
        }
        #endregion

        #region custom commands
        public ICommand RegisterNewHardwareTokenCommand { get; private set; }

        public ICommand ChangeSiteStampEnlargeModeCommand { get; private set;}

        public ICommand ChangeLogonModeCommand { get; private set; }

        public IAsyncCommand ButtonBelowCredentialCommand { get; private set; }

        /// <summary>
        /// Invoked by ChangeLogonModeCommand after InIceMode has been flipped, so it sees the new
        /// mode.
        /// </summary>
        public Action ChangeLogonModeUIUpdateCallback { get; set; }
        
        public Action<AuthMethodEnum> ChangeFocusCallback { get; set; }

        #region main UI
        public IAsyncCommand ContinueWithLoginCommand { get; private set; }

        public ICommand DenyLoginCommand { get; private set; }

        public ICommand StartCameraCommand { get; private set; }

        public ICommand HardwareAuthenticationCancelCommand { get; private set; }
        #endregion
        #endregion
    }
}
