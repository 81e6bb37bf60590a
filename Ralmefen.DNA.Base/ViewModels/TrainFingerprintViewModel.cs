/*
 * Enrols fingerprints on a token in three stages: an optional authorisation code (entered through
 * MessageChannelsViewModel), an optional PIN (through PinValidationViewModel), then fingerprint
 * training. SubmitAction moves from one stage to the next, and the _authoristionComplete and
 * _pinSetupComplete flags gate Init. For training, the user picks a finger on a ten-button grid,
 * and AcceptNextFinger starts a loop: StartFingerprint scans, TrainTokenAsyncUI sends the scan and
 * calls StartFingerprint again until the server's count for that finger reaches TotalSteps.
 * Fingers are repeated until MinFingersAllowed are complete, then the view navigates back. Call
 * Init after construction to show whichever stage is pending.
 */
#region

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Base.ViewModels.Common;
using Ralmefen.DNA.Common.Interfaces;

using IO.Swagger.Model;

using AuthMethodEnum = IO.Swagger.Model.AuthMethodEnum;
#endregion

namespace Ralmefen.DNA.Base.ViewModels
{
    public class TrainFingerprintViewModel : BaseViewModel
    {
        /// <summary>
        /// Server-reported training count for the current finger, reset to 0 for each new finger;
        /// the property setter raises no change event, so every writer raises it by hand.
        /// </summary>
        private int _progressOfCurrentFinger;
        private int _totoalStepsNeedsToTrain;
        /// <summary>
        /// Set once a back navigation has been requested, so the completion path in
        /// TrainTokenAsyncUI does not navigate twice.
        /// </summary>
        private bool _navigated;
        /// <summary>
        /// Copy of the chosen entry from TrainFingerprintRequest.Fingers, or null while the finger
        /// grid is shown; StartFingerprint navigates back when it is null.
        /// </summary>
        private TrainFingerprintRequest.Fingerprint _currentFinger;
        private bool _pinSetupComplete;
        private bool _authoristionComplete;
        /// <summary>
        /// Number of fingers whose server count reached TotalSteps, compared against
        /// MinFingersAllowed to decide when enrolment ends.
        /// </summary>
        private int _trainingCompletedCount;
        /// <summary>
        /// One flag per finger index 0 to 9, cleared as soon as a finger is accepted for training
        /// so it cannot be picked again until ResetTokenAsync restores all ten.
        /// </summary>
        private bool[] _fingersEnabled;
        readonly TrainFingerprintRequest _trainFingerprintRequest;
        readonly IAuthenticationService _authenticationService;
        readonly IFingerprintService _fingerprintService;
        /// <summary>
        /// Static, so a single permit is shared by every instance of this view model and serialises
        /// the check-and-navigate step on completion.
        /// </summary>
        static SemaphoreSlim _navigationBackSemaphore = new SemaphoreSlim(1, 1);
        private string _selecteFingerTitle;
        private string _authoriseTitleMessage;
        private string _submitButtonText;
        private bool _authorizeCodeVisible;
        private bool _pinSetupVisible;
        private string _fingerprintImageStream;
        private string _message;
        private bool _displayFingerChangeView;
        private bool _tryAgainVisible;
        private string _fingerDisplayName;
        private string _selectFingerImageName;


        public TrainFingerprintViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, IAuthenticationService authenticationService, IFingerprintService fingerprintService, IDeviceService deviceService, ILocalDatabaseService localDatabaseService, TrainFingerprintRequest trainFingerprintRequest) : base(loggerService, appStyles, platformService, "TrainFingerprintVM")
        {
            this._authenticationService = authenticationService;
            this._trainFingerprintRequest = trainFingerprintRequest;
            this._fingerprintService = fingerprintService;
            _totoalStepsNeedsToTrain = _trainFingerprintRequest.TotalSteps;

            // The accept and train commands both run AcceptNextFinger, so either button starts
            // scanning the highlighted finger.
            AcceptNextFingerCommand = new ActionCommand(AcceptNextFinger);
            // Retry after a failed scan or upload restores the scan prompt and runs the scan loop
            // again for the same finger without resetting its progress.
            TryAgainCommand = new ActionCommand(() =>
            {
                Message = string.Format(TextProvider.GetValue("scan_finger_for_training"), _currentFinger?.FingerDisplayName.ToLower());
                TryAgainVisible = false;
                StartFingerprint();
            });
            SubmitActionCommand = new AsyncCommand(SubmitAction);
            CancelTokenRegisterCommand = new ActionCommand(() =>
            {

                // Navigation back happens only when the user answers yes; a no leaves the screen
                // as it is.
                PlatformService.DisplayYesNo(TextProvider.GetValue("cancel_token_train"),
                                             TextProvider.GetValue("cancel_token_train_message"), async (dialogResult) =>
                {
                    if (!dialogResult)
                        return;
                    await PlatformService.NavigateFromAsync();
                }, "Yes", "No");
            });

            // The child view model resubmits through SubmitAction when a code is entered, toggles
            // this view model's IsBusy, and shows its messages here; a message flagged as an error
            // is also copied into ErrorMessage.
            MessageChannelsViewModel = new MessageChannelsViewModel(loggerService, appStyles, platformService, deviceService, authenticationService, localDatabaseService, new MessageSendVMRequest
            {
                AccountId = _trainFingerprintRequest.AccountId,
                AccountPreference = _trainFingerprintRequest.AccountPreference,
                GetTokenAssignmentId = () => _trainFingerprintRequest.TokenId,
                IsAuthorisationCode = true
            }, () => SubmitAction(),
                                                                           (show) => { IsBusy = show; },
                                                                           (message, isError) =>
                                                                           {
                                                                               if (isError)
                                                                               {
                                                                                   ErrorMessage = message;
                                                                               }
                                                                               DisplayMessage(message, false);
                                                                           });

            // A completed PIN entry also calls SubmitAction, which then takes the PIN branch
            // because PinSetupVisible is true.
            PinValidationViewModel = new PinValidationViewModel(loggerService, appStyles, platformService, new PinValidationRequest
            {
                MinPinLength = _trainFingerprintRequest.MinPinLength,
                PinCharacters = _trainFingerprintRequest.PinCharacters,
                PinHistory = _trainFingerprintRequest.PinHistory,
                PinSequence = _trainFingerprintRequest.PinSequence,
                Similarity = _trainFingerprintRequest.Similarity
            }, () => SubmitAction());
            ResetFingerCommand = new ActionCommand(ResetFinger);
            ResetTokenCommand = new AsyncCommand(ResetTokenAsync);
            TrainTokenCommand = new ActionCommand(AcceptNextFinger);
            _trainingCompletedCount = 0;
            _currentFinger = null;
            ChangeFingerForTrainingCommand = new ActionParamCommand(ChangeFingerForTraining);
            // Every finger starts as selectable; FingerButtonStatus starts as ten zeros, the value
            // used for a selectable finger.
            _fingersEnabled = Enumerable.Repeat(true, 10).ToArray();
            FingerButtonStatus = new int[10];
            MessageChannelsViewModel.EnableActivateionCodeSend = _trainFingerprintRequest.RequestActivationCode;
            MessageChannelsViewModel.RequestCodeMessage = _trainFingerprintRequest.ActivationCodeContactInfo;
            MessageChannelsViewModel.SendCodeText = TextProvider.GetValue("send_code");
            // Only one stage is visible at a time: the code view wins when authorisation is
            // required, and the PIN view shows only if no authorisation is required and a PIN is.
            // A stage that is not required counts as already complete.
            AuthorizeCodeVisible = _trainFingerprintRequest.AuthorizationRequired;
            PinSetupVisible = !_trainFingerprintRequest.AuthorizationRequired && _trainFingerprintRequest.PinSetupRequired;
            _authoristionComplete = !_trainFingerprintRequest.AuthorizationRequired;
            _pinSetupComplete = !_trainFingerprintRequest.PinSetupRequired;
            MessageChannelsViewModel.EnableActivateionCodeSend = true;

            SelecteFingerTitle = TextProvider.GetValue("select_finger_for_train");
            AuthoriseTitleMessage = MessageChannelsViewModel.EnableActivateionCodeSend ? TextProvider.GetValue("token_authorise_message") : "";
            // Button text follows the visible stage, and is empty when neither stage is shown.
            SubmitButtonText = AuthorizeCodeVisible ? TextProvider.GetValue("authorise") : PinSetupVisible ? TextProvider.GetValue("set_pin") : string.Empty;
        }

        public MessageChannelsViewModel MessageChannelsViewModel { get; private set; }
        public PinValidationViewModel PinValidationViewModel { get; private set; }

        /// <summary>
        /// Per-finger button state: 0 selectable, 1 already used, 2 currently highlighted. The
        /// array is changed in place, so writers raise the change event explicitly.
        /// </summary>
        public int[] FingerButtonStatus { get; private set; }

        public string SelecteFingerTitle
        {
            get { return _selecteFingerTitle; }
            set
            {
                _selecteFingerTitle = value;
                OnPropertyChanged(nameof(SelecteFingerTitle));
            }
        }

        public string AuthoriseTitleMessage
        {
            get => _authoriseTitleMessage;
            set
            {
                _authoriseTitleMessage = value;
                OnPropertyChanged(nameof(AuthoriseTitleMessage));
            }
        }
        /// <summary>
        /// Setter gives no notification; code writes the field and then calls OnPropertyChanged for
        /// this name.
        /// </summary>
        public int ProgressOfCurrentFinger
        {
            get { return _progressOfCurrentFinger; }
            set { _progressOfCurrentFinger = value; }
        }

        public int TotalStepsNeedsToTrain
        {
            get { return _totoalStepsNeedsToTrain; }
        }

        public ICommand ResetTokenCommand { get; private set; }
        public ICommand TrainTokenCommand { get; private set; }
        public ICommand AcceptNextFingerCommand { get; private set; }
        public ICommand TryAgainCommand { get; private set; }
        public ICommand SubmitActionCommand { get; private set; }

        public ICommand CancelTokenRegisterCommand { get; private set; }
        public ICommand ChangeFingerForTrainingCommand { get; private set; }
        public ICommand ResetFingerCommand { get; private set; }


        public string SubmitButtonText
        {
            get { return _submitButtonText; }
            set
            {
                _submitButtonText = value;
                OnPropertyChanged(nameof(SubmitButtonText));
            }
        }

        /// <summary>
        /// Derived from the two stage flags, which is why both of their setters also raise this
        /// name.
        /// </summary>
        public bool ActionButtonVisible => AuthorizeCodeVisible || PinSetupVisible;

        public bool AuthorizeCodeVisible
        {
            get { return _authorizeCodeVisible; }
            set
            {
                _authorizeCodeVisible = value;
                OnPropertyChanged(nameof(AuthorizeCodeVisible));
                OnPropertyChanged(nameof(ActionButtonVisible));
            }
        }

        public bool PinSetupVisible
        {
            get { return _pinSetupVisible; }
            set
            {
                _pinSetupVisible = value;
                OnPropertyChanged(nameof(PinSetupVisible));
                OnPropertyChanged(nameof(ActionButtonVisible));
            }
        }

        public string FingerprintImageStream
        {
            get { return _fingerprintImageStream; }
            set
            {
                _fingerprintImageStream = value;
                OnPropertyChanged(nameof(FingerprintImageStream));
            }
        }

        /// <summary>
        /// Derived from the current finger, so AcceptNextFinger raises its change after replacing
        /// _currentFinger.
        /// </summary>
        public string ImageName
        {
            get => _currentFinger?.Name ?? string.Empty;
        }

        public string Message
        {
            get { return _message; }
            set
            {
                _message = value;
                OnPropertyChanged(nameof(Message));
            }
        }

        public bool DisplayFingerChangeView
        {
            get { return _displayFingerChangeView; }
            set
            {
                _displayFingerChangeView = value;
                OnPropertyChanged(nameof(DisplayFingerChangeView));
            }
        }

        public bool TryAgainVisible
        {
            get { return _tryAgainVisible; }
            set
            {
                _tryAgainVisible = value;
                OnPropertyChanged(nameof(TryAgainVisible));
            }
        }

        public string FingerDisplayName
        {
            get { return _fingerDisplayName; }
            set
            {
                _fingerDisplayName = value;
                OnPropertyChanged(nameof(FingerDisplayName));
            }
        }

        public string SelectFingerImageName
        {
            get => _selectFingerImageName;
            set
            {
                _selectFingerImageName = value;
                OnPropertyChanged(nameof(SelectFingerImageName));
            }
        }

        /// <summary>
        /// Call after the MessageChannelsViewModel parameters set and show it to 
        /// user and complete the step to send and verify it
        /// </summary>
        public async void Init()
        {
            // While authorisation is pending, the channel list is loaded only if it is empty and
            // code sending is enabled; training waits for SubmitAction to finish the stage.
            if (!_authoristionComplete)
            {
                if (MessageChannelsViewModel.ChannelTypesForOnDemand.Count == 0 && MessageChannelsViewModel.EnableActivateionCodeSend)
                    await MessageChannelsViewModel.UpdateChannelListAsyncUI();
                return;
            }

            // A pending PIN stage leaves the PIN view in place and starts nothing.
            if (!_pinSetupComplete)
                return;

            // Without a chosen finger the grid is shown; otherwise scanning resumes for the finger
            // in progress.
            if (_currentFinger == null)
            {
                SetupDisplayFingerChangeView();
            }
            else
            {
                StartFingerprint();
            }
        }

        /// <summary>
        /// Sends a "clear" action with no data for the current finger, then restarts its scan loop
        /// from zero. A null _currentFinger throws inside the try and ends in the generic error
        /// message.
        /// </summary>
        private async void ResetFinger()
        {
            try
            {
                IsBusy = true;
                Message = TextProvider.GetValue("please_wait");
                TrainFingerprintCredential request = new TrainFingerprintCredential
                {
                    Data = null,
                    Action = "clear",
                    Finger = _currentFinger.TrainingName,
                    TokenAssignmentId = _trainFingerprintRequest.TokenId,
                    AuthMethod = AuthMethodEnum.FGP
                };
                var apiResult = await _authenticationService.TrainToken<FingerprintToken>(request.TokenAssignmentId, request).ConfigureAwait(true);
                // Fails on a non-200 code or on any Error other than 0; a null Data also counts as
                // failure, because null != 0 is true.
                if (apiResult.Code != 200 || apiResult.Data?.Error != 0)
                {
                    Message = string.Empty;
                    if (apiResult.Data != null)
                    {
                        // Error 402 shows the server's own message unchanged; other codes go
                        // through GetServerErrorMessage, and a missing body is reported as a
                        // network error.
                        if (apiResult.Data.Error == 402)
                            ErrorMessage = apiResult.Data.Message;
                        else
                            ErrorMessage = TextProvider.GetServerErrorMessage(apiResult.Data.Error, apiResult.Data.Message);
                    }
                    else
                    {
                        ErrorMessage = TextProvider.GetNetworkErrorMessage(apiResult.Code, apiResult.ErrorMessage);
                    }
                    return;
                }

                // Only the current finger's progress resets; _trainingCompletedCount and the
                // used-finger flags stay as they are.
                _progressOfCurrentFinger = 0;
                Message = string.Format(TextProvider.GetValue("scan_finger_for_training"), _currentFinger.FingerDisplayName.ToLower());
                OnPropertyChanged(nameof(ProgressOfCurrentFinger));
                TryAgainVisible = false;
                StartFingerprint();


            }
            catch (Exception)
            {
                Message = string.Empty;
                ErrorMessage = "got some error";
            }
            finally
            {
                IsBusy = false;
            }

        }
        /// <summary>
        /// Drops every finger trained on the token, on the server and here, and goes back to
        /// finger selection.
        /// </summary>
        private async Task ResetTokenAsync()
        {
            // No catch block here, so exceptions reach the AsyncCommand after IsBusy is cleared.
            try
            {
                IsBusy = true;
                ErrorMessage = string.Empty;
                var apiResult = await _authenticationService.RestToken<FingerprintToken>(_trainFingerprintRequest.TokenId).ConfigureAwait(true);
                if (apiResult.Code != 200 || apiResult.Data?.Error != 0)
                {
                    // A non-200 code is reported as a network error; a 200 with a non-zero or
                    // missing Error is reported as a server error.
                    ErrorMessage = apiResult.Code != 200
                        ? TextProvider.GetNetworkErrorMessage(apiResult.Code, apiResult.ErrorMessage)
                        : TextProvider.GetServerErrorMessage(apiResult.Data?.Error, apiResult.Data?.Message);
                    return;
                }
                // After the server reset, all ten fingers become selectable again and the
                // completed count restarts, so MinFingersAllowed must be met from scratch.
                _fingersEnabled = Enumerable.Repeat(true, 10).ToArray();
                _trainingCompletedCount = 0;
                _progressOfCurrentFinger = 0;
                OnPropertyChanged(nameof(ProgressOfCurrentFinger));
                FingerprintImageStream = null;
                Message = string.Empty;
                TryAgainVisible = false;
                SelecteFingerTitle = TextProvider.GetValue("select_finger_for_train");
                // Clears _currentFinger, so a following Init shows the grid rather than scanning.
                SetupDisplayFingerChangeView();
            }
            finally
            {
                IsBusy = false;
            }
        }

        #region private
        /// <summary>
        /// The parameter is a finger index converted with Convert.ToInt32 and must be 0 to 9, or
        /// indexing throws.
        /// </summary>
        private void ChangeFingerForTraining(object finger)
        {
            var opFinger = Convert.ToInt32(finger);
            // Statuses are rebuilt from the enabled flags first, so any earlier highlight is
            // removed before the new one is set.
            for (var i = 0; i < 10; ++i)
            {
                FingerButtonStatus[i] = _fingersEnabled[i] ? 0 : 1;
            }
            // Even a used finger gets status 2 here; AcceptNextFinger rejects it. For example,
            // with finger 3 used, tapping 3 highlights it, but accepting shows the selection error
            // because _fingersEnabled[3] is false.
            FingerButtonStatus[opFinger] = 2;
            OnPropertyChanged(nameof(FingerButtonStatus));
            SelectFingerImageName = TrainFingerprintRequest.Fingers[opFinger].Name;
            FingerDisplayName = TextProvider.GetValue(TrainFingerprintRequest.Fingers[opFinger].ResourceName);
        }

        /// <summary>
        /// Returns to the selection stage: no current finger, no highlight, statuses 0 or 1 only.
        /// </summary>
        private void SetupDisplayFingerChangeView()
        {
            _currentFinger = null;
            FingerDisplayName = string.Empty;
            for (var i = 0; i < 10; ++i)
            {
                FingerButtonStatus[i] = _fingersEnabled[i] ? 0 : 1;
            }
            OnPropertyChanged(nameof(FingerButtonStatus));
            SelectFingerImageName = string.Empty;
            DisplayFingerChangeView = true;
        }

        private void AcceptNextFinger()
        {
            // The highlighted finger must have status 2 and still be enabled; otherwise opFinger
            // stays -1 and an error is shown.
            int opFinger = -1;
            for (var i = 0; i < 10; ++i)
            {
                if (FingerButtonStatus[i] != 2)
                    continue;
                if (_fingersEnabled[i])
                {
                    opFinger = i;
                    break;
                }
            }
            if (opFinger == -1)
            {
                ErrorMessage = TextProvider.GetValue("select_finger_for_train_error");
                return;
            }
            // The finger is marked used before any scan, so it stays unavailable even if its
            // training later fails.
            _fingersEnabled[opFinger] = false;

            // Work is done on the copy from GetCopy rather than on the entry in the static Fingers
            // table; the localised name chosen in ChangeFingerForTraining is attached to it.
            _currentFinger = TrainFingerprintRequest.Fingers[opFinger].GetCopy();
            _currentFinger.DisplayName = FingerDisplayName;

            OnPropertyChanged(nameof(ImageName));
            _progressOfCurrentFinger = 0;
            Message = string.Format(TextProvider.GetValue("scan_finger_for_training"), _currentFinger.FingerDisplayName.ToLower());
            DisplayFingerChangeView = false;
            OnPropertyChanged(nameof(ProgressOfCurrentFinger));
            StartFingerprint();
        }
        /// <summary>
        /// Uploads one scan with the "train" action and decides from the server's reply whether to
        /// finish, pick another finger, show an error, or scan again.
        /// </summary>
        private async Task TrainTokenAsyncUI(string data)
        {
            ErrorMessage = string.Empty;
            TrainFingerprintCredential request = new TrainFingerprintCredential()
            {
                Data = data,
                Action = "train",
                Finger = _currentFinger.TrainingName,
                TokenAssignmentId = _trainFingerprintRequest.TokenId,
                AuthMethod = AuthMethodEnum.FGP
            };
            // The scanned image is shown while the upload is in progress.
            FingerprintImageStream = data;
            var apiResult = await _authenticationService.TrainToken<FingerprintToken>(request.TokenAssignmentId, request).ConfigureAwait(true);
            // Server error 160 ends enrolment straight away with a back navigation, before the
            // other failure checks.
            if (apiResult.Data?.Error == 160)
            {
                await PlatformService.NavigateFromAsync();
                _navigated = true;
            }
            else if (apiResult.Code != 200 || apiResult.Data?.Error != 0 || apiResult.Data?.Result?.Fingers == null)
            {
                Message = string.Empty;
                if (apiResult.Data != null)
                {
                    if (apiResult.Data.Error == 402)
                        ErrorMessage = apiResult.Data.Message;
                    else
                        ErrorMessage = TextProvider.GetServerErrorMessage(apiResult.Data.Error, apiResult.Data.Message);
                }
                else
                {
                    ErrorMessage = TextProvider.GetNetworkErrorMessage(apiResult.Code, apiResult.ErrorMessage);
                }
                TryAgainVisible = true;
            }
            else
            {
                // The reply lists fingers; only the entry whose Name matches the current
                // TrainingName is used. With no match, progress stays unchanged and another scan
                // starts.
                var fingerState = apiResult.Data.Result.Fingers.FirstOrDefault(i => i.Name == _currentFinger.TrainingName);
                if (fingerState != null)
                {
                    // Example: with TotalSteps 4 and MinFingersAllowed 2, the first finger
                    // reaching count 4 makes the completed count 1 and returns to the grid; the
                    // second finger reaching 4 makes it 2 and navigates back.
                    if (fingerState.TrainingCount >= _trainFingerprintRequest.TotalSteps)
                    {
                        _trainingCompletedCount++;
                        _currentFinger.CurrentStep = _trainFingerprintRequest.TotalSteps;
                        if (_trainFingerprintRequest.MinFingersAllowed <= _trainingCompletedCount)
                        {
                            try
                            {
                                // The wait plus the _navigated check ensures one back navigation,
                                // even if completions overlap.
                                await _navigationBackSemaphore.WaitAsync();
                                if (!_navigated)
                                {
                                    await PlatformService.NavigateFromAsync();
                                    _navigated = true;
                                }
                                // The return happens after finally releases the semaphore. If the
                                // wait or the navigation throws, the exception is dropped and
                                // execution falls through to the grid below.
                                return;
                            }
                            catch (Exception) { }
                            finally
                            {
                                _navigationBackSemaphore.Release();
                            }
                        }
                        // A completed finger that is not yet the last one required clears the
                        // image and asks for another finger.
                        FingerprintImageStream = null;
                        SelecteFingerTitle = TextProvider.GetValue("select_another_finger_for_train");
                        SetupDisplayFingerChangeView();
                        return;
                    }
                    else
                    {
                        // The server's count is taken as the progress, so a count that did not
                        // advance leaves progress where it was.
                        _progressOfCurrentFinger = fingerState.TrainingCount;
                    }
                }
                OnPropertyChanged(nameof(ProgressOfCurrentFinger));
                // A short pause before the next prompt and scan.
                await Task.Delay(300).ConfigureAwait(true);
                Message = string.Format(TextProvider.GetValue("scan_finger_for_training_again"), _currentFinger.FingerDisplayName.ToLower());
                StartFingerprint();
            }
        }

        private async void StartFingerprint()
        {
            // No finger chosen means nothing to train, so the view navigates back.
            if (_currentFinger == null)
            {
                await PlatformService.NavigateFromAsync();
                _navigated = true;
                return;
            }
            ErrorMessage = string.Empty;
            (string data, string error) = await _fingerprintService.ScanFingerprint((message) =>
            {
                PlatformService.BeginInvokeOnMainThread(() =>
                {
                    DisplayMessage(message, false);
                });
            }).ConfigureAwait(true);
            // A null data result means the scan failed. Errors starting with "res_" are text keys
            // looked up directly; any other error is appended to the generic error text after a
            // colon.
            if (data == null)
            {
                ErrorMessage = error?.StartsWith("res_") == true ? TextProvider.GetValue(error) : TextProvider.GetValue("error") + ": " + error;
                TryAgainVisible = true;
                return;
            }
            // Exceptions from the upload are swallowed here, but IsBusy is always cleared. A
            // successful upload calls StartFingerprint again, continuing the loop.
            try
            {
                Message = TextProvider.GetValue("please_wait");
                IsBusy = true;
                await TrainTokenAsyncUI(data);
            }
            catch (Exception)
            {
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Shared by the submit button and both child view models; it sets busy around
        /// SubmitActionExe and swallows its exceptions.
        /// </summary>
        private async Task SubmitAction()
        {
            try
            {
                IsBusy = true;
                await SubmitActionExe().ConfigureAwait(true);
            }
            catch (Exception)
            {

            }
            finally
            {
                IsBusy = false;

            }
        }
        /// <summary>
        /// Acts on whichever stage is visible, authorisation first. Each success either shows the
        /// next stage or opens the finger grid.
        /// </summary>
        private async Task SubmitActionExe()
        {
            try
            {
                ErrorMessage = string.Empty;
                if (AuthorizeCodeVisible)
                {
                    // An empty code is rejected locally, without any server call.
                    if (string.IsNullOrEmpty(MessageChannelsViewModel.ActivationCode))
                    {
                        ErrorMessage = TextProvider.GetValue("enter_authorisation_code");
                        return;
                    }
                    var apiResult = await _authenticationService.VerifyAuthorizationCodeAsync(MessageChannelsViewModel.ActivationCode, _trainFingerprintRequest.TokenId).ConfigureAwait(true);
                    // Any Error other than 0, including a missing body, fails the step. A non-200
                    // code gives a network message; otherwise a server message with a fixed
                    // fallback text.
                    if (apiResult.Data?.Error != 0)
                    {
                        if (apiResult.Code != 200)
                            ErrorMessage = TextProvider.GetNetworkErrorMessage(apiResult.Code, apiResult.ErrorMessage);
                        else
                            ErrorMessage = TextProvider.GetServerErrorMessage(apiResult.Data?.Error, TextProvider.GetValue("failed_to_valid_authorise_code"));
                        return;
                    }
                    _authoristionComplete = true;
                    // If a PIN is still required, the view switches to the PIN stage; otherwise
                    // both flags are set and finger selection starts.
                    if (_trainFingerprintRequest.PinSetupRequired)
                    {
                        ErrorMessage = string.Empty;
                        AuthorizeCodeVisible = false;
                        PinSetupVisible = true;
                        SubmitButtonText = TextProvider.GetValue("set_pin");
                    }
                    else
                    {
                        AuthorizeCodeVisible = false;
                        _authoristionComplete = true;
                        _pinSetupComplete = true;
                        PinSetupVisible = false;
                        ErrorMessage = string.Empty;
                        SetupDisplayFingerChangeView();
                    }

                    return;
                }

                if (PinSetupVisible)
                {
                    // An invalid PIN returns without a server call and without setting
                    // ErrorMessage.
                    if (!PinValidationViewModel.IsValidPin)
                    {
                        return;
                    }
                    var apiResult = await _authenticationService.SetPinAsync(PinValidationViewModel.Pin.Value, _trainFingerprintRequest.TokenId).ConfigureAwait(true);
                    if (apiResult.Data?.Error != 0)
                    {
                        if (apiResult.Code != 200)
                            ErrorMessage = TextProvider.GetNetworkErrorMessage(apiResult.Code, apiResult.ErrorMessage);
                        else
                            ErrorMessage = TextProvider.GetServerErrorMessage(apiResult.Data?.Error,
                                TextProvider.GetValue("failed_to_setup_pin"));
                        return;
                    }
                    // A successful PIN setup marks both stages complete, so Init will now go on to
                    // finger training.
                    _authoristionComplete = true;
                    _pinSetupComplete = true;
                    PinSetupVisible = false;
                    ErrorMessage = string.Empty;
                    SetupDisplayFingerChangeView();
                }
            }
            catch (Exception)
            {
                // Rethrown so SubmitAction can clear IsBusy and swallow the exception.
                throw;
            }
        }
        #endregion

    }
}
