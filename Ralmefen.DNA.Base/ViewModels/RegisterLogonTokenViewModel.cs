/*
 * Drives one sign-in token through registration, activation and PIN setup. InitAsync runs on each
 * appearance and picks the step from the auth method and flags. SubmitAction, which the
 * message-channel and PIN child view models also call back into, routes each submit to the pending
 * step. Each path ends in FinishStepAsync, which either shows activation or reports success and
 * leaves the page. The request object is shared state: registration writes its TokenAssignmentId
 * and may clear RequirePin, and later steps read them. Key and device reads share one cancellation
 * source that ClearTasks cancels and replaces.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using IO.Swagger.Model;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Base.ViewModels.Common;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Fido2;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base.ViewModels
{
    /// <summary>
    /// Registers or activates the logon token a sign-in asked for. Keystroke and fingerprint
    /// tokens go on to their training pages; a new FIDO2 key is picked from the attached keys and
    /// registered with the server (a key without a PIN gets one first); a U2F key, this device's
    /// print or an access card is read and registered (with its PIN when the policy asks for one),
    /// and a refused device print has its token updated to this device. An inactive token is
    /// activated with a code sent through a message channel, and gets its PIN when the policy asks
    /// for one.
    /// </summary>
    public class RegisterLogonTokenViewModel : BaseViewModel
    {
        /// <summary>
        /// The same manufacturer value is sent with every pre-register and register call made here.
        /// </summary>
        private const string Manufacturer = "DN";
        private readonly TokenRegisterRequest _request;
        private readonly IAuthenticationService _authenticationService;
        private readonly IFidoU2fService _fidoU2fService;
        private readonly IDeviceService _deviceService;
        private readonly IAccessCardService _accessCardService;
        /// <summary>
        /// Shared by the FIDO2 list and registration, the U2F read and the device print; it is
        /// replaced rather than reused after cancelling.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
        private Fido2DeviceItemViewModel _selectedDevice;
        private bool _activationVisible;
        private bool _pinSetupVisible;
        private string _fido2Pin;
        /// <summary>
        /// Set just before navigating to a training page, so the next InitAsync leaves this page
        /// instead of reopening training.
        /// </summary>
        private bool _trainingOpened;
        /// <summary>
        /// InitAsync runs on every appearance, so this flag stops a new U2F, device print or card
        /// registration from starting twice.
        /// </summary>
        private bool _registerStarted;
        /// <summary>
        /// Once set, SubmitAction no longer routes to RegisterTokenAsync and moves on to activation
        /// or PIN setup.
        /// </summary>
        private bool _registered;

        public ObservableCollection<Fido2DeviceItemViewModel> Fido2Devices { get; private set; }
        /// <summary>
        /// Only a FIDO2 registration uses the key picker; activating a FIDO2 token takes the
        /// activation path.
        /// </summary>
        public bool IsFido2 { get; }
        public MessageChannelsViewModel MessageChannelsViewModel { get; private set; }
        public PinValidationViewModel PinValidationViewModel { get; private set; }
        public string GuideMessage { get; private set; }

        public bool ActivationVisible
        {
            get => _activationVisible;
            set => SetProperty(ref _activationVisible, value);
        }

        public bool PinSetupVisible
        {
            get => _pinSetupVisible;
            set => SetProperty(ref _pinSetupVisible, value);
        }

        /// <summary>
        /// The PIN of the selected FIDO2 key.
        /// </summary>
        public string Fido2Pin
        {
            get => _fido2Pin;
            set => SetProperty(ref _fido2Pin, value);
        }

        public ICommand RefreshDevicesCommand { get; private set; }
        public ICommand SubmitActionCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        public RegisterLogonTokenViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, IAuthenticationService authenticationService,
            IFidoU2fService fidoU2fService, IDeviceService deviceService, ILocalDatabaseService localDatabaseService, IAccessCardService accessCardService, TokenRegisterRequest request)
            : base(loggerService, appStyles, platformService, "RegisterLogonTokenVM")
        {
            _request = request;
            _authenticationService = authenticationService;
            _fidoU2fService = fidoU2fService;
            _deviceService = deviceService;
            _accessCardService = accessCardService;
            Fido2Devices = new ObservableCollection<Fido2DeviceItemViewModel>();
            IsFido2 = request.IsRegister && request.AuthMethod == AuthMethodEnum.FIDO2;
            Title = TextProvider.GetValue(request.IsRegister ? "register_token_dialog_title" : "activate_token");
            // Three cases: a FIDO2 registration asks for a key, any other registration shows the
            // register title, and an activation shows the activate message.
            GuideMessage = TextProvider.GetValue(IsFido2 ? "select_fido2_key" : request.IsRegister ? "register_token_title" : "token_activate_message");

            // The assignment id is passed as a delegate, so a code sent after registration uses
            // the id that registration wrote into the request. Submitting from the channel view
            // runs SubmitAction, its busy callback drives IsBusy, and its errors go to
            // ErrorMessage while other messages are displayed.
            MessageChannelsViewModel = new MessageChannelsViewModel(loggerService, appStyles, platformService, deviceService, authenticationService, localDatabaseService, new MessageSendVMRequest
            {
                AccountId = request.AccountId,
                AccountPreference = request.AccountPreference,
                GetTokenAssignmentId = () => _request.TokenAssignmentId,
                IsAuthorisationCode = false
            }, SubmitAction, show => { IsBusy = show; }, (message, isError) =>
            {
                if (isError)
                    ErrorMessage = message;
                else
                    DisplayMessage(message, false);
            });
            MessageChannelsViewModel.EnableActivateionCodeSend = request.RequestActivationCode;
            MessageChannelsViewModel.RequestCodeMessage = request.ActivationCodeContactInfo;
            MessageChannelsViewModel.SendCodeText = TextProvider.GetValue("send_code");
            // The PIN rules come from the same request fields. Submitting from the PIN view also
            // runs SubmitAction, which goes to RegisterTokenAsync or SetTokenPinAsync depending on
            // the step.
            PinValidationViewModel = new PinValidationViewModel(loggerService, appStyles, platformService, new PinValidationRequest
            {
                MinPinLength = request.MinPinLength,
                PinCharacters = request.PinCharacters,
                PinHistory = request.PinHistory,
                PinSequence = request.PinSequence,
                Similarity = request.Similarity
            }, SubmitAction);

            RefreshDevicesCommand = new AsyncCommand(LoadFido2DevicesAsync);
            SubmitActionCommand = new AsyncCommand(SubmitAction);
            CancelCommand = new ActionCommand(async () => await PlatformService.NavigateFromAsync());
        }

        /// <summary>
        /// Called each time the page shows, so coming back from the FIDO2 PIN page lists the keys
        /// again.
        /// </summary>
        public async Task InitAsync()
        {
            // Clears the previous error on each appearance so a stale message from an earlier step
            // is not shown.
            ErrorMessage = string.Empty;
            // Back from a training page this page has done its part, so the sign-in page returns.
            if (_trainingOpened)
            {
                await PlatformService.NavigateFromAsync().ConfigureAwait(true);
                return;
            }
            // Keystroke and fingerprint checks come before the FIDO2 check. If a training page
            // could not be opened, _trainingOpened stays false and the next appearance tries
            // again.
            if (_request.AuthMethod == AuthMethodEnum.KSBIO)
            {
                await OpenKeystrokeTrainingAsync().ConfigureAwait(true);
            }
            else if (_request.AuthMethod == AuthMethodEnum.FGP)
            {
                await OpenFingerprintTrainingAsync().ConfigureAwait(true);
            }
            else if (IsFido2)
            {
                // A non-empty Fido2NewPIN is taken as the key's PIN so it need not be typed again;
                // RegisterFido2DeviceAsync clears it after a successful registration.
                if (!string.IsNullOrEmpty(PlatformService.Fido2NewPIN))
                {
                    Fido2Pin = PlatformService.Fido2NewPIN;
                }
                // The list is reloaded on every appearance, so it reflects keys attached or
                // changed while the page was away.
                await LoadFido2DevicesAsync().ConfigureAwait(true);
            }
            else if (_request.IsRegister && !_registerStarted)
            {
                _registerStarted = true;
                // A new U2F key or access card gets its PIN before it is registered.
                if (_request.RequirePin && _request.AuthMethod != AuthMethodEnum.PCDNA)
                {
                    // Registration waits here for the PIN form. The next submit reaches
                    // RegisterTokenAsync, which reads the PIN because PinSetupVisible is true.
                    PinSetupVisible = true;
                    DisplayMessage(TextProvider.GetValue("set_pin"), false);
                    return;
                }
                await RegisterTokenAsync().ConfigureAwait(true);
            }
            else
            {
                // Reached when activating, or when a registration already started and the page
                // shows again. The channel list is only fetched when code sending is enabled and
                // no channels are loaded yet, so reappearing does not fetch it again.
                ActivationVisible = true;
                if (MessageChannelsViewModel.EnableActivateionCodeSend && MessageChannelsViewModel.ChannelTypesForOnDemand.Count == 0)
                {
                    await MessageChannelsViewModel.UpdateChannelListAsyncUI().ConfigureAwait(true);
                }
            }
        }

        /// <summary>
        /// Stops a key operation still waiting, as the view does when it is left.
        /// </summary>
        public void ClearTasks()
        {
            _accessCardService.StopNFCListening();
            // Cancelling ends whatever awaits the token. A new source follows because a cancelled
            // one would make every later operation cancel at once.
            _cancellationTokenSource.Cancel();
            _cancellationTokenSource = new CancellationTokenSource();
        }

        private string GetTokenId()
        {
            // Looks the assignment up in the cache. The request's serial is used when there is no
            // cached assignment or it has no token.
            var assignment = _authenticationService.GetTokenAssignmentFromCache(null, _request.TokenAssignmentId);
            return assignment?.Token?.Id ?? _request.TokenSerial;
        }

        /// <summary>
        /// The token's product says whether samples are a login name with a password or the phrase
        /// the user is given; the server says how many samples it wants and holds.
        /// </summary>
        private async Task OpenKeystrokeTrainingAsync()
        {
            var tokenId = GetTokenId();
            var checkResult = await _authenticationService.CheckTokenAsync<TypeSense>(tokenId).ConfigureAwait(true);
            // Data?.Error is null when Data is null, and null != 0 is true, so the Data.Result
            // access is only reached with Data present.
            if (checkResult.Code != 200 || checkResult.Data?.Error != 0 || checkResult.Data.Result == null)
            {
                ShowApiError(checkResult.Code, checkResult.ErrorMessage, checkResult.Data?.Error);
                return;
            }
            // Method names are compared ignoring case, so "Password" selects password mode. A
            // missing product or method gives phrase mode, which uses the free-text phrase.
            var product = _authenticationService.GetTokenAssignmentFromCache(tokenId)?.Token?.Product?.ToObject<KeystrokeTokenProduct>();
            var isPasswordMode = string.Equals(product?.Method?.Name, "password", StringComparison.OrdinalIgnoreCase);
            _trainingOpened = true;
            PlatformService.NavigateToOnUI(typeof(TrainKeystrokeViewModel), new TrainKeystrokeRequest
            {
                AccountId = _request.AccountId,
                TokenId = tokenId,
                LoginName = _request.Username,
                IsPasswordMode = isPasswordMode,
                PhraseText = isPasswordMode ? null : TextProvider.GetValue("typesense_free_text"),
                TotalSteps = checkResult.Data.Result.Training,
                CurrentStep = checkResult.Data.Result.Progress
            }, true);
        }

        private async Task OpenFingerprintTrainingAsync()
        {
            var tokenId = GetTokenId();
            var policyResult = await _authenticationService.GetPolicyByTokenAsync(tokenId).ConfigureAwait(true);
            // Options are only read when the call returned 200 with error 0. The result is handled
            // as a JSON token and mapped to FingerprintPolicy.
            var options = policyResult.Code == 200 && policyResult.Data?.Error == 0
                ? ((JToken)policyResult.Data.Result)?.ToObject<FingerprintPolicy>()?.Options
                : null;
            // Null options also cover a successful reply with no Options, which ShowApiError
            // reports through its server-error branch.
            if (options == null)
            {
                ShowApiError(policyResult.Code, policyResult.ErrorMessage, policyResult.Data?.Error);
                return;
            }
            _trainingOpened = true;
            PlatformService.NavigateToOnUI(typeof(TrainFingerprintViewModel), new TrainFingerprintRequest
            {
                AccountId = _request.AccountId,
                AccountPreference = _request.AccountPreference,
                TokenId = tokenId,
                TotalSteps = options.Training,
                MinFingersAllowed = options.MinFingersAllowed,
                AuthorizationRequired = !_request.IsRegister && _request.RequestActivationCode,
                RequestActivationCode = _request.RequestActivationCode,
                ActivationCodeContactInfo = _request.ActivationCodeContactInfo,
                PinSetupRequired = options.EnablePin,
                MinPinLength = options.PinLength,
                PinCharacters = options.PinCharacters,
                PinSequence = options.PinSequence,
                Similarity = options.PinSimilarity,
                PinHistory = options.PinHistory
            }, true);
        }

        public async Task LoadFido2DevicesAsync()
        {
            IsBusy = true;
            try
            {
                var result = await _fidoU2fService.Fido2GetDeviceList(_cancellationTokenSource.Token).ConfigureAwait(true);
                // Cleared before the error check, so keys from an earlier load never remain beside
                // an error.
                Fido2Devices.Clear();
                if (result.ErrorCode != 0)
                {
                    ErrorMessage = result.ErrorMessage;
                    return;
                }
                // A null device list counts as empty and ends in the no-key message.
                foreach (var device in result.DeviceList ?? Enumerable.Empty<FidoDevice>())
                {
                    // DeviceSelected is given to each item.
                    Fido2Devices.Add(new Fido2DeviceItemViewModel(DeviceSelected)
                    {
                        Path = device.Path,
                        KeyName = device.ProductString,
                        UVSupported = TextProvider.GetValue(device.SupportUV ? "uv_supported" : "uv_not_supported"),
                        PINSupported = device.SupportPIN,
                        ReadyToUse = TextProvider.GetValue(device.HasPIN || device.HasUV ? "ready_to_use" : "pin_not_set"),
                        HasPIN = device.HasPIN,
                        HasUV = device.HasUV
                    });
                }
                if (Fido2Devices.Count == 0)
                {
                    ErrorMessage = TextProvider.GetValue("no_fido2_token_connected");
                }
            }
            finally
            {
                // The finally block resets busy on the early return and on an exception as well.
                IsBusy = false;
            }
        }

        /// <summary>
        /// A key without a PIN is sent to the PIN page first; any other key is registered.
        /// </summary>
        private async void DeviceSelected(Fido2DeviceItemViewModel device)
        {
            // Kept so that SubmitAction can register this key later, including after returning
            // from the PIN page.
            _selectedDevice = device;
            // Only keys with neither PIN nor user verification go to the PIN page, without a
            // reset. A key with user verification but no PIN registers with no PIN check.
            if (!device.HasPIN && !device.HasUV)
            {
                PlatformService.NavigateToOnUI(typeof(Fido2ResetDeviceViewModel), new Fido2ResetDeviceViewModel.RequestModel
                {
                    SelectedKeyPath = device.Path,
                    ResetRequired = false
                }, true);
                return;
            }
            await RegisterFido2DeviceAsync().ConfigureAwait(true);
        }

        private async Task SubmitAction()
        {
            // Order matters. FIDO2 is handled first, then a pending registration, then activation,
            // then PIN setup. For example, after an activation that needs a PIN, ActivationVisible
            // is false and PinSetupVisible is true, so the PIN is set.
            if (IsFido2)
            {
                if (_selectedDevice == null)
                {
                    ErrorMessage = TextProvider.GetValue("select_fido2_key");
                    return;
                }
                await RegisterFido2DeviceAsync().ConfigureAwait(true);
                return;
            }
            if (_request.IsRegister && !_registered)
            {
                await RegisterTokenAsync().ConfigureAwait(true);
                return;
            }
            if (ActivationVisible)
            {
                await ActivateTokenAsync().ConfigureAwait(true);
                return;
            }
            if (PinSetupVisible)
            {
                await SetTokenPinAsync().ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Asks the server for registration data, lets the key make a credential from it, and
        /// hands the credential back to the server.
        /// </summary>
        public async Task RegisterFido2DeviceAsync()
        {
            // Requires _selectedDevice to be set, which DeviceSelected and SubmitAction ensure on
            // their paths.
            if (_selectedDevice.HasPIN && string.IsNullOrEmpty(Fido2Pin))
            {
                ErrorMessage = TextProvider.GetValue("fido2_pin_required");
                return;
            }
            try
            {
                IsBusy = true;
                ErrorMessage = string.Empty;
                // A null result means PreRegisterAsync has already shown the error.
                var preRegister = await PreRegisterAsync("FIDO2").ConfigureAwait(true);
                if (preRegister == null)
                {
                    return;
                }
                // The server's register request data is a JSON string, read here as FIDO2
                // registration data for the key.
                var registrationData = JsonConvert.DeserializeObject<RegistrationData>(preRegister.RegisterRequestData);
                DisplayMessage(TextProvider.GetValue("please_touch_key_when_light_blink"), false);
                var deviceResult = await _fidoU2fService.Fido2Register(registrationData, Fido2Pin, _selectedDevice.Path, 60, message => { }, _cancellationTokenSource.Token).ConfigureAwait(true);
                if (deviceResult.ErrorCode != 0)
                {
                    // An invalid PIN gets its own localised message; other key errors show the
                    // service's message.
                    ErrorMessage = deviceResult.ErrorCode == Fido2Constants.InvalidPin ? TextProvider.GetValue("fido2_invalid_pin") : deviceResult.ErrorMessage;
                    return;
                }
                // Wraps the key's credential id and attestation response as a WebAuthn
                // "public-key" credential for the server.
                var credential = new PublicKeyCredential
                {
                    Id = deviceResult.CredentialId,
                    Type = "public-key",
                    Response = deviceResult.Fido2DeviceRegisterResponse
                };
                var registerResult = await _authenticationService.RegisterDevice(new Fido2RegistrationToken
                {
                    PublicKeyCredentialJson = JsonConvert.SerializeObject(credential),
                    RegisterRequestId = preRegister.RegisterRequestId,
                    Pin = Fido2Pin
                }, Manufacturer, "FIDO2").ConfigureAwait(true);
                if (registerResult.Code != 200 || registerResult.Data?.Error != 0)
                {
                    ShowApiError(registerResult.Code, registerResult.ErrorMessage, registerResult.Data?.Error);
                    return;
                }
                // Cleared so a later visit does not reuse this PIN.
                PlatformService.Fido2NewPIN = null;
                // The result's TokenAssignmentId is preferred, then its Id. Activation and the
                // channel delegate read this value.
                _request.TokenAssignmentId = registerResult.Data.Result?.TokenAssignmentId ?? registerResult.Data.Result?.Id;
                await FinishStepAsync(_request.RequestActivationCode).ConfigureAwait(true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Registers the new token of the request's method from what this device reads: a U2F key's
        /// answer to the server's challenge, this device's print, or an access card's uid. A device
        /// print the server refused updates its token to this device.
        /// </summary>
        private async Task RegisterTokenAsync()
        {
            // The PIN is only taken when the PIN form is shown. A null pin here later decides
            // whether RequirePin stays set.
            var pin = PinSetupVisible ? PinValidationViewModel.Pin.Value : null;
            // IsValidPin runs both checks, so the form shows each reason before nothing is sent.
            if (PinSetupVisible && !PinValidationViewModel.IsValidPin)
            {
                return;
            }
            try
            {
                IsBusy = true;
                ErrorMessage = string.Empty;
                object token;
                if (_request.AuthMethod == AuthMethodEnum.U2F)
                {
                    var preRegister = await PreRegisterAsync("U2F").ConfigureAwait(true);
                    if (preRegister == null)
                    {
                        return;
                    }
                    var registerRequest = JsonConvert.DeserializeObject<RegisterRequest>(preRegister.RegisterRequestData);
                    DisplayMessage(TextProvider.GetValue("please_touch_key_when_light_blink"), false);
                    // The key gets the raw request data plus the challenge and app id from it,
                    // with the user name.
                    var deviceResult = await _fidoU2fService.RegisterWithChallenge(preRegister.RegisterRequestData, registerRequest.Challenge, registerRequest.AppId,
                        _request.Username, message => { }, _cancellationTokenSource.Token).ConfigureAwait(true);
                    if (deviceResult.Status != FidoResultStatus.Success)
                    {
                        ErrorMessage = deviceResult.ErrorMessage;
                        return;
                    }
                    token = new FidoRegistrationToken { RegisterResponse = deviceResult.DeviceResult, Pin = pin };
                }
                else if (_request.AuthMethod == AuthMethodEnum.PCDNA)
                {
                    // A null SsoUrl is passed as an empty string.
                    var devicePrintResult = await _deviceService.GetDevicePrint(_request.SsoUrl ?? "", _request.SessionId, 0, 0, _cancellationTokenSource.Token,
                        PlatformService.GetDecryptDataForPlatform, PlatformService.GetEncryptDataForPlatform).ConfigureAwait(true);
                    if (!devicePrintResult.Success)
                    {
                        // The service's own message is shown when it has one, else a generic
                        // device-id message.
                        ErrorMessage = string.IsNullOrEmpty(devicePrintResult.ErrorMessage) ? TextProvider.GetValue("getting_deviceid_failed") : devicePrintResult.ErrorMessage;
                        return;
                    }
                    var devicePrint = JsonConvert.DeserializeObject<DeviePrintResult>(devicePrintResult.Content);
                    // A request carrying error code 401 and a known assignment updates that
                    // assignment to this device's id instead of registering a new token. It then
                    // finishes without activation.
                    if (_request.ErrorCode == 401 && !string.IsNullOrEmpty(_request.TokenAssignmentId))
                    {
                        var updateResult = await _authenticationService.UpdateDevice(new RegistrationDevice
                        {
                            TokenAssignmentId = _request.TokenAssignmentId,
                            DeviceId = devicePrint.Token?.DeviceId
                        }).ConfigureAwait(true);
                        if (updateResult.Code != 200 || updateResult.Data?.Error != 0)
                        {
                            ShowApiError(updateResult.Code, updateResult.ErrorMessage, updateResult.Data?.Error);
                            return;
                        }
                        _registered = true;
                        await FinishStepAsync(false).ConfigureAwait(true);
                        return;
                    }
                    // Both the print and the device id go into a new registration.
                    token = new DeviceRegistrationToken { DevicePrint = devicePrint.DevicePrint, DeviceId = devicePrint.Token?.DeviceId };
                }
                else if (_request.AuthMethod == AuthMethodEnum.ACCESS_CARD)
                {
                    DisplayMessage(TextProvider.GetValue(PlatformService.IsMobile ? "touch_accesscard_message_mobile" : "touch_accesscard_message_desktop"), false);
                    var cardRead = new TaskCompletionSource<string>();
                    // The callback resolves the wait. A "notsupported" tag id gives null and so
                    // fails below. TrySetResult ignores any later callback instead of throwing.
                    _accessCardService.GetNFCCardId((tagId, uuid) => cardRead.TrySetResult(tagId == "notsupported" ? null : uuid));
                    // Spaces are removed, so "04 A1 B2" becomes "04A1B2".
                    var uid = (await cardRead.Task.ConfigureAwait(true))?.Replace(" ", "");
                    // Besides an empty uid, these two returned values are treated as failed reads.
                    if (string.IsNullOrEmpty(uid) || uid == "cardreadfailed" || uid == "devicenotfound")
                    {
                        ErrorMessage = TextProvider.GetValue("failed_accesscard_data");
                        return;
                    }
                    token = new AccessCardRegistrationToken { Uid = uid, Pin = pin };
                }
                else
                {
                    // Any other method is refused here without contacting the server.
                    ErrorMessage = TextProvider.GetValue("not_supported");
                    return;
                }
                // The method name is the enum's name, e.g. ACCESS_CARD gives "ACCESS_CARD".
                var registerResult = await _authenticationService.RegisterDevice(token, Manufacturer, _request.AuthMethod.ToString()).ConfigureAwait(true);
                if (registerResult.Code != 200 || registerResult.Data?.Error != 0)
                {
                    ShowApiError(registerResult.Code, registerResult.ErrorMessage, registerResult.Data?.Error);
                    return;
                }
                _registered = true;
                // Hiding the PIN form means the next submit goes to activation rather than PIN
                // setup.
                PinSetupVisible = false;
                _request.TokenAssignmentId = registerResult.Data.Result?.TokenAssignmentId ?? registerResult.Data.Result?.Id;
                // The PIN was set with the registration, so activation does not ask for it again.
                if (pin != null)
                {
                    _request.RequirePin = false;
                }
                await FinishStepAsync(_request.RequestActivationCode).ConfigureAwait(true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ActivateTokenAsync()
        {
            // The code typed in the channel view is required before any call.
            if (string.IsNullOrEmpty(MessageChannelsViewModel.ActivationCode))
            {
                ErrorMessage = TextProvider.GetValue("enter_activation_code");
                return;
            }
            try
            {
                IsBusy = true;
                // Uses the assignment id from the request, which registration may have
                // overwritten.
                var result = await _authenticationService.ActivateTokenAssignment(_request.TokenAssignmentId, MessageChannelsViewModel.ActivationCode).ConfigureAwait(true);
                if (result.Code != 200 || result.Data?.Error != 0)
                {
                    ShowApiError(result.Code, result.ErrorMessage, result.Data?.Error);
                    return;
                }
                ActivationVisible = false;
                // After activation the PIN form is shown. With ActivationVisible now false, the
                // next submit reaches SetTokenPinAsync.
                if (_request.RequirePin)
                {
                    PinSetupVisible = true;
                    DisplayMessage(TextProvider.GetValue("set_pin"), false);
                    return;
                }
                await FinishStepAsync(false).ConfigureAwait(true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task SetTokenPinAsync()
        {
            if (!PinValidationViewModel.IsValidPin)
            {
                return;
            }
            try
            {
                IsBusy = true;
                // The token id comes from the cached assignment, or from the request's serial when
                // none is cached.
                var result = await _authenticationService.SetPinAsync(PinValidationViewModel.Pin.Value, GetTokenId()).ConfigureAwait(true);
                if (result.Code != 200 || result.Data?.Error != 0)
                {
                    ShowApiError(result.Code, result.ErrorMessage, result.Data?.Error);
                    return;
                }
                PinSetupVisible = false;
                await FinishStepAsync(false).ConfigureAwait(true);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// A registered token that still needs activating stays here for its code; otherwise the
        /// sign-in page is shown again.
        /// </summary>
        private async Task FinishStepAsync(bool activationNeeded)
        {
            if (activationNeeded)
            {
                ActivationVisible = true;
                // The channel list is loaded so the user can ask for the activation code.
                await MessageChannelsViewModel.UpdateChannelListAsyncUI().ConfigureAwait(true);
                return;
            }
            // The success alert is awaited before leaving, so navigation happens only after it is
            // dismissed.
            await PlatformService.DisplayAlert(TextProvider.GetValue("success"), TextProvider.GetValue("token_registered")).ConfigureAwait(true);
            await PlatformService.NavigateFromAsync().ConfigureAwait(true);
        }

        /// <summary>
        /// Asks the server for a security key's register request; null, with the error shown, when
        /// it gives none.
        /// </summary>
        private async Task<U2F> PreRegisterAsync(string method)
        {
            // The method name is given as both the type and the second name argument.
            var preRegister = await _authenticationService.PreRegisterDevice(Manufacturer, method, method).ConfigureAwait(true);
            // A successful reply with no register request data also counts as a failure, so
            // callers can rely on RegisterRequestData being present.
            if (preRegister.Code != 200 || preRegister.Data?.Error != 0 || preRegister.Data.Result?.RegisterRequestData == null)
            {
                ShowApiError(preRegister.Code, preRegister.ErrorMessage, preRegister.Data?.Error);
                return null;
            }
            return preRegister.Data.Result;
        }

        private void ShowApiError(int code, string networkMessage, int? error)
        {
            // A non-200 code is shown as a network error. A 200 reply with a server error is shown
            // as a server message, with a generic data failure as fallback.
            ErrorMessage = code != 200
                ? TextProvider.GetNetworkErrorMessage(code, networkMessage)
                : TextProvider.GetServerErrorMessage(error, TextProvider.GetValue("failed_to_get_correct_data"));
        }
    }
}
