/*
 * Records key timings while a keystroke token is trained, sends each sample to the server, and
 * moves through the training steps until the server holds enough samples. Key-down and key-up
 * events from the open-text entry and the password entry go into two separate lists, each timed
 * from that field's first kept key. TrainTokenAsyncUI checks the input, then packs both lists as
 * JSON, together with the typed text, into a RegisterKeystrokeCredential. It sends that through
 * IAuthenticationService.TrainToken and sets CurrentStep from the progress the server returns.
 * CurrentStep drives IsTraining and the guide text. ResetTokenAsyncUI resets the token on the
 * server and goes back to step zero, and ApiSucceeded turns any failed call into ErrorMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json;
using IO.Swagger.Model;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base.ViewModels
{
    /// <summary>
    /// Trains a keystroke token: each submitted sample (the typed text with its key timings) is
    /// sent to the server until it holds as many samples as it asks for.
    /// </summary>
    public class TrainKeystrokeViewModel : BaseViewModel
    {
        /// <summary>
        /// Kept for the TokenId and LoginName that every train and reset call sends.
        /// </summary>
        private readonly TrainKeystrokeRequest _trainKeystrokeRequest;
        private readonly IAuthenticationService _authenticationService;
        /// <summary>
        /// ClearSample replaces these lists rather than emptying them; an empty list is what makes
        /// AddKeyItem restart that field's clock.
        /// </summary>
        private List<KeyStorkeItem> _openTextKeyItemsList = new List<KeyStorkeItem>();
        private List<KeyStorkeItem> _passwordKeyItemsList = new List<KeyStorkeItem>();
        /// <summary>
        /// Each field's time base is set by its first kept key, so that key's Time is always 0.
        /// </summary>
        private DateTime _firstOpenTextKeystrokeTime;
        private DateTime _firstPasswordKeystrokeTime;
        private int _currentStep;
        private string _openText;
        private string _secretText;
        private string _guideText;
        /// <summary>
        /// The open-text indicator starts highlighted; KeyStrokeItemTappedCommand sets the two
        /// flags.
        /// </summary>
        private bool _keyStrokeIndicatorModeOpen = true;
        private bool _keyStrokeIndicatorModePassword;

        public int TotalSteps { get; private set; }
        public bool IsPasswordMode { get; private set; }
        /// <summary>
        /// True only in phrase mode while steps remain.
        /// </summary>
        public bool IsTrainingFreeText => !IsPasswordMode && IsTraining;
        public string PhraseText { get; private set; }
        public string OpenTextLabel { get; private set; }
        public string SubmitButtonText { get; private set; }

        public int CurrentStep
        {
            get => _currentStep;
            set
            {
                // IsTraining and IsTrainingFreeText are computed from CurrentStep, so their change
                // notices are raised here by hand.
                SetProperty(ref _currentStep, value);
                OnPropertyChanged(nameof(IsTraining));
                OnPropertyChanged(nameof(IsTrainingFreeText));
                // Example: with CurrentStep set to 2 and TotalSteps 5, the step text is formatted
                // with 3 and 5; once the value reaches 5, the completion text is shown instead.
                GuideText = IsTraining
                    ? string.Format(TextProvider.GetValue("typesense_step1"), Math.Min(value + 1, TotalSteps), TotalSteps)
                    : TextProvider.GetValue("token_training_complete");
            }
        }

        /// <summary>
        /// Example: TotalSteps 5 with CurrentStep 5 gives false; a TotalSteps of 0 means training
        /// never starts.
        /// </summary>
        public bool IsTraining => CurrentStep < TotalSteps;

        public string GuideText
        {
            get => _guideText;
            set => SetProperty(ref _guideText, value);
        }

        public string OpenText
        {
            get => _openText;
            set => SetProperty(ref _openText, value);
        }

        public string SecretText
        {
            get => _secretText;
            set
            {
                SetProperty(ref _secretText, value);
                // SecretTextForDisplay is derived from SecretText, so it is announced with it.
                OnPropertyChanged(nameof(SecretTextForDisplay));
            }
        }

        /// <summary>
        /// One asterisk per character typed; a null text gives an empty string.
        /// </summary>
        public string SecretTextForDisplay => new string('*', SecretText?.Length ?? 0);

        public bool KeyStrokeIndicatorModeOpen
        {
            get => _keyStrokeIndicatorModeOpen;
            set => SetProperty(ref _keyStrokeIndicatorModeOpen, value);
        }

        public bool KeyStrokeIndicatorModePassword
        {
            get => _keyStrokeIndicatorModePassword;
            set => SetProperty(ref _keyStrokeIndicatorModePassword, value);
        }

        public ICommand TrainTokenCommand { get; private set; }
        public ICommand ResetTokenCommand { get; private set; }
        public ICommand CancelTrainCommand { get; private set; }
        public ICommand KeyStrokeItemTappedCommand { get; private set; }

        public TrainKeystrokeViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, IAuthenticationService authenticationService,
            TrainKeystrokeRequest trainKeystrokeRequest)
            : base(loggerService, appStyles, platformService, "TrainKeystrokeVM")
        {
            _trainKeystrokeRequest = trainKeystrokeRequest;
            _authenticationService = authenticationService;
            TotalSteps = trainKeystrokeRequest.TotalSteps;
            IsPasswordMode = trainKeystrokeRequest.IsPasswordMode;
            PhraseText = trainKeystrokeRequest.PhraseText;
            OpenTextLabel = IsPasswordMode ? TextProvider.GetValue("username") : TextProvider.GetValue("typesense_phrase");
            SubmitButtonText = TextProvider.GetValue("submit");
            // Set last because the setter reads TotalSteps and TextProvider to build GuideText;
            // set before TotalSteps, it would compare against 0 and show the completion text.
            CurrentStep = trainKeystrokeRequest.CurrentStep;

            TrainTokenCommand = new AsyncCommand(TrainTokenAsyncUI);
            ResetTokenCommand = new AsyncCommand(ResetTokenAsyncUI);
            CancelTrainCommand = new ActionCommand(() =>
            {
                // Only a Yes answer leaves the page; the sample being typed is dropped and nothing
                // is sent to the server.
                PlatformService.DisplayYesNo(TextProvider.GetValue("cancel_token_train"), TextProvider.GetValue("cancel_token_train_message"), async dialogResult =>
                {
                    if (!dialogResult)
                        return;
                    await PlatformService.NavigateFromAsync();
                }, "Yes", "No");
            });
            KeyStrokeItemTappedCommand = new ActionParamCommand(mode =>
            {
                // The tapped item passes "uname" or "pwd"; any other string turns both indicators
                // off.
                KeyStrokeIndicatorModeOpen = (string)mode == "uname";
                KeyStrokeIndicatorModePassword = (string)mode == "pwd";
            });
        }

        /// <summary>
        /// Starts a fresh sample each time the page shows.
        /// </summary>
        public void Init()
        {
            ClearSample();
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
        /// Keys that produce no input (arrows, tab, enter ...) are left out; times are milliseconds
        /// from the first key of the field.
        /// </summary>
        private static void AddKeyItem(List<KeyStorkeItem> list, ref DateTime firstTime, int mode, int key)
        {
            var keyNumber = KeyHelper.GetKey(key);
            if (keyNumber == null)
                return;
            if (list.Count == 0)
                firstTime = DateTime.Now;
            // Example: a key 250.7 ms after the field's first key is stored as Time 250, because
            // the cast truncates.
            list.Add(new KeyStorkeItem { Time = (int)(DateTime.Now - firstTime).TotalMilliseconds, Mode = mode, Key = keyNumber.Value });
        }

        private void ClearSample()
        {
            _openTextKeyItemsList = new List<KeyStorkeItem>();
            _passwordKeyItemsList = new List<KeyStorkeItem>();
            OpenText = string.Empty;
            SecretText = string.Empty;
        }

        public async Task TrainTokenAsyncUI()
        {
            // Once training is complete, the submit button only closes the page.
            if (!IsTraining)
            {
                await PlatformService.NavigateFromAsync().ConfigureAwait(true);
                return;
            }
            ErrorMessage = string.Empty;
            // Phrase mode needs only the open text; password mode needs both the login name and
            // the password.
            if (string.IsNullOrEmpty(OpenText) || (IsPasswordMode && string.IsNullOrEmpty(SecretText)))
            {
                ErrorMessage = TextProvider.GetValue("typesense_enter_text");
                return;
            }
            // The typed text must match the phrase exactly, and the sample is dropped so the next
            // timings belong to a fresh typing.
            if (!IsPasswordMode && OpenText != PhraseText)
            {
                ErrorMessage = TextProvider.GetValue("typesense_text_mismatch");
                ClearSample();
                return;
            }

            // The token id fills both id fields; TypePrint holds the open-text keys followed by
            // the password keys in one JSON array; StaticPass is only sent in password mode.
            var credential = new RegisterKeystrokeCredential
            {
                TokenAssignmentId = _trainKeystrokeRequest.TokenId,
                AuthMethod = AuthMethodEnum.KSBIO,
                TokenId = _trainKeystrokeRequest.TokenId,
                TypeText = OpenText,
                TypePrint = JsonConvert.SerializeObject(_openTextKeyItemsList.Concat(_passwordKeyItemsList)),
                StaticPass = IsPasswordMode ? SecretText : null,
                LoginName = _trainKeystrokeRequest.LoginName
            };
            try
            {
                IsBusy = true;
                var apiResult = await _authenticationService.TrainToken<TypeSense>(_trainKeystrokeRequest.TokenId, credential).ConfigureAwait(true);
                // Cleared before the result is checked, so a rejected sample has to be typed again
                // too.
                ClearSample();
                if (!ApiSucceeded(apiResult.Code, apiResult.ErrorMessage, apiResult.Data?.Error, apiResult.Data?.Message))
                    return;
                // The server's progress wins; if it reports none, the step counts up locally.
                // Example: at step 2, a null Progress gives 3, and a Progress of 4 gives 4.
                CurrentStep = apiResult.Data.Result?.Progress ?? CurrentStep + 1;
                // Reaching TotalSteps shows the success alert, then leaves the page.
                if (!IsTraining)
                {
                    await PlatformService.DisplayAlert(TextProvider.GetValue("success"), TextProvider.GetValue("token_training_complete")).ConfigureAwait(true);
                    await PlatformService.NavigateFromAsync().ConfigureAwait(true);
                }
            }
            finally
            {
                // Clears the busy flag even when the call throws.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Drops every sample the server holds for the token, so training starts again.
        /// </summary>
        public async Task ResetTokenAsyncUI()
        {
            try
            {
                IsBusy = true;
                ErrorMessage = string.Empty;
                var apiResult = await _authenticationService.RestToken<TypeSense>(_trainKeystrokeRequest.TokenId).ConfigureAwait(true);
                if (!ApiSucceeded(apiResult.Code, apiResult.ErrorMessage, apiResult.Data?.Error, apiResult.Data?.Message))
                    return;
                // Cleared only after a successful reset, so a failed reset keeps what was typed.
                ClearSample();
                // Going back to 0 also rebuilds GuideText through the CurrentStep setter.
                CurrentStep = 0;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Success needs HTTP 200 and a server error of exactly 0; a null error, as when Data is
        /// missing, counts as failure. A non-200 code shows the network message; otherwise the
        /// server message is used, or a fallback text when the server sends none.
        /// </summary>
        private bool ApiSucceeded(int code, string networkMessage, int? error, string serverMessage)
        {
            if (code == 200 && error == 0)
                return true;
            ErrorMessage = code != 200
                ? TextProvider.GetNetworkErrorMessage(code, networkMessage)
                : TextProvider.GetServerErrorMessage(error, serverMessage ?? TextProvider.GetValue("failed_to_get_correct_data"));
            return false;
        }
    }
}
