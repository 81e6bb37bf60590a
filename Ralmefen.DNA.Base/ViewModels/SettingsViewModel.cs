/*
 * Runs a settings page for the app lock (PIN and biometric login) and for the local PIN policy.
 * The constructor chooses the working policy: from the candidate merge policy in read-only merge
 * mode when a matching list of improvement steps is pending, and from the active policy otherwise.
 * LoadSettingsAsyncUI must then load the login type, the stored policies and the PIN hash. Toggles
 * and the number card edit the working policy, CheckForChanges compares it with
 * PlatformService.ActivePolicy, and UpdatePolicyAsyncUI saves it. ChangeLockSettingsInAppAsyncUI
 * writes the login type and the PIN-protected key material, then either saves the policy or moves
 * the merge steps on.
 */
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;
using System.Collections.Generic;
using System.Linq;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Database;
using Ralmefen.DNA.Base.Models;
using System;
using Ralmefen.DNA.Base.Util;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Newtonsoft.Json;
using Ralmefen.DNA.Common.Models;
using Ralmefen.DNA.Base.Validations;
using Ralmefen.DNA.Base.Services;

namespace Ralmefen.DNA.Base.ViewModels
{
    /// <summary>
    /// ViewModel for settings page
    /// </summary>
    /// <seealso cref="Ralmefen.DNA.Base.ViewModels.BaseViewModel" />
    /// <seealso cref="System.ComponentModel.INotifyPropertyChanged" />
    public class SettingsViewModel : BaseViewModel
    {
        /// <summary>
        /// Fixed id of the local policy's database row. The numeric enforcement lists use the same
        /// id to mark their local entry, so UpdatePolicyControlOptions can leave that entry out of
        /// the bounds and UpdatePolicyAsyncUI can find it and update its number.
        /// </summary>
        private const string LocalPolicyId = "d62d6d9f-ecc6-49c7-8699-a74510e8a422";
        /// <summary>
        /// Account name stored with the local row. It is also the entry that UpdatePolicyAsyncUI
        /// adds to or removes from the string enforcement lists. UpdatePolicyControlOptions
        /// compares those lists with the same text written out literally, so the two must stay
        /// identical or the can-change flags will count the local entry as a foreign account.
        /// </summary>
        private const string LocalPolicyName = "Local DNA Policy";

        /// <summary>
        /// Backs ChangePinCardVisible, which shows or hides the PIN card. It does not hold whether
        /// a PIN is set; that comes from _appPinEnabled and _appLoginType.
        /// </summary>
        private bool _changePinEnabled;
        private bool _numberChangeCardVisible;
        private string _numberChangeCardTitle;
        private string _numberChangeValue;
        /// <summary>
        /// Validator picked when a number field is opened in NumberChangeAction. The card's close
        /// action runs it, and the card stays open while it returns false. Each validator also
        /// writes an accepted value into the working policy and its label.
        /// </summary>
        private Func<bool> _validateNumberAction;
        private bool _appLockedEnabled;
        private string _biometricControlLabel;
        private bool _appPinEnabled;
        private bool _appBiometricEnabled;
        private bool _usingSelftSignedCertificates;
        private string _maxPinRetries;
        private string _pinLockoutTime;
        private string _appLockTime;
        private string _pinMaxSeqText;
        private string _pinMaxPairsText;
        private string _pinMinLengthText;
        private bool _saveChangeVisible;
        private bool _policyDemandAccountListVisible;
        private bool _pinRequireNumbers;
        private bool _pinRequireUppercase;
        private bool _pinRequireLowercase;
        private bool _pinRequireSpecialChars;
        private string _policyDemandDialogTitle;
        private bool _policyCardVisible;

        /// <summary>
        /// Bounds for the number card, set by UpdatePolicyControlOptions from the accounts other
        /// than the local one. Length and lockout are floors, and the other four are ceilings in
        /// which int.MaxValue means no limit. In merge mode they are never computed and stay 0.
        /// </summary>
        private int _lowestPinLengthPossible;
        private int _heighestPinSeqPossible;
        private int _heighestPinPairsPossible;
        private int _heighestIdleTimePossible;
        private int _heighestPinTriesPossible;
        private int _lowestPinLockoutPossible;

        /// <summary>
        /// PIN hash read from app_login_encrypted_pin_key. The typed current PIN is hashed with
        /// StringCipher.GetHash and compared with this value, and the field is rewritten when a new
        /// PIN is saved, so later checks on the same page use the new PIN.
        /// </summary>
        private string _hashedPinValue;
        private string _encryptedCheckValue;
        /// <summary>
        /// Stored login type, either LOGIN_BOTH, LOGIN_PIN or LOGIN_None as written by this page.
        /// UpdateUIMode treats any other value, including null before LoadSettingsAsyncUI has run,
        /// as no lock. The toggles are rebuilt from this value after each non-biometric lock
        /// change.
        /// </summary>
        private string _appLoginType;
        private string _bioLoginMessage;
        /// <summary>
        /// Set only in the constructor, when improvement steps are pending. While it is true,
        /// CanChangeSettings is false, number edits are refused, saves and change checks are
        /// skipped, and every completed lock change marks the current step done instead of saving
        /// the policy.
        /// </summary>
        private bool _policyMergeMode;
        /// <summary>
        /// Position in PlatformService.PolicyImpromentObjectList.ActionObjectList of the step now
        /// shown. ChangeLockSettingsInAppAsyncUI and PreparePolicyChangeUI only ever move it
        /// forward, and navigation away happens once it reaches the list's count.
        /// </summary>
        private int _currentPolicyImprovementObjectIndex;
        /// <summary>
        /// True while the PIN card is open only to check the current PIN before the PIN is turned
        /// off. It switches the card to the current-PIN field alone, makes UpdatePinSettings verify
        /// instead of set a PIN, and makes HidePinCard turn the PIN toggle back on.
        /// </summary>
        private bool _currentPinVerifyForCancel;

        /// <summary>
        /// Policy from the database row marked local, or the built-in one when no such row exists.
        /// UpdatePolicyAsyncUI copies each changed user value into it and saves it together with
        /// the working policy. While it is null, no save happens.
        /// </summary>
        private DNAPolicy _localPolicy;
        /// <summary>
        /// Every stored policy whose row had a policy string, rebuilt each time LoadSettingsAsyncUI
        /// runs.
        /// </summary>
        private List<DNAPolicy> _policyList;
        /// <summary>
        /// Working policy that the page edits, taken from GetActivePolicyCopy in the constructor.
        /// Edits go here first. PlatformService.ActivePolicy is only replaced, with another
        /// GetActivePolicyCopy result, after the database save succeeds, so comparing the two shows
        /// unsaved changes.
        /// </summary>
        private ActivePolicy _activePolicy;

        private readonly ILocalDatabaseService _localDatabaseService;
        private readonly IEncryptionService _encryptionService;
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IAsyncTaskErrorHandler _asyncTaskErrorHandler;
        private readonly ILocalAuthenticateService _localAuthenticationService;

        private string _currentPin;
        private ValidatableObject _pin;
        private ValidatableObject _confirmPin;

        public string AppVersionString { get; set; }
        public bool ChangePinCardVisible
        {
            get => _changePinEnabled;
            set
            {
                _changePinEnabled = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// The current PIN is asked for when changing an existing PIN and when verifying before
        /// turning the PIN off. The new PIN fields are hidden only in the verification case.
        /// </summary>
        public bool CurrentPinVisible => EditPinMode || _currentPinVerifyForCancel;
        public bool NewPinVisible => !(_currentPinVerifyForCancel);
        public string PinCardTitle { get; set; }
        public string PinCardButtonText { get; set; }
        public bool NumberChangeCardVisible
        {
            get => _numberChangeCardVisible;
            set
            {
                _numberChangeCardVisible = value;
                OnPropertyChanged();
            }
        }
        public string NumberChangeCardTitle
        {
            get => _numberChangeCardTitle;
            set
            {
                _numberChangeCardTitle = value;
                OnPropertyChanged();
            }
        }
        public string NumberChangeValue
        {
            get => _numberChangeValue;
            set
            {
                _numberChangeValue = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// True when a PIN already exists, so the card changes it and asks for the current PIN.
        /// False when the card creates the first PIN. UpdateUIMode and the ShowPinCard methods set
        /// it, and they raise its notification by hand because this auto-property raises none.
        /// </summary>
        public bool EditPinMode { get; private set; }
        /// <summary>
        /// Set in LoadSettingsAsyncUI only on Android or iOS, from whether the device reports any
        /// local authentication. On other platforms it keeps its default of false.
        /// </summary>
        public bool AppBiometicSupported { get; set; }
        /// <summary>
        /// The setter returns early on an unchanged value and raises no notification itself.
        /// UpdateLockModeDisplay either forces the value back to true and notifies, or only shows a
        /// warning.
        /// </summary>
        public bool AppLockedEnabled
        {
            get => _appLockedEnabled;
            set
            {
                if (value == _appLockedEnabled)
                {
                    return;
                }
                _appLockedEnabled = value;
                UpdateLockModeDisplay();
            }
        }
        /// <summary>
        /// The setter raises no notification, so LoadSettingsAsyncUI raises BiometricControlLabel
        /// by hand after formatting the label.
        /// </summary>
        public string BiometricControlLabel
        {
            get => _biometricControlLabel;
            set
            {
                if (value == _biometricControlLabel)
                {
                    return;
                }
                _biometricControlLabel = value;
            }
        }
        /// <summary>
        /// The setter runs PinModeChanged only on a real change. Code that has to move the toggle
        /// without starting the confirm-and-verify flow writes _appPinEnabled directly and raises
        /// AppPinEnabled itself, as UpdateUIMode, HidePinCard and UpdatePinSettings do.
        /// </summary>
        public bool AppPinEnabled
        {
            get => _appPinEnabled;
            set
            {
                if (value == _appPinEnabled)
                {
                    return;
                }
                _appPinEnabled = value;
                PinModeChanged();
            }
        }
        /// <summary>
        /// Same pattern as AppPinEnabled: a real change runs BiometricModeChanged, which prompts
        /// for confirmation or a biometric check. PreparePolicyChangeUI sets this property on
        /// purpose to start that flow, while the reset paths write the field and notify by hand.
        /// </summary>
        public bool AppBiometricEnabled
        {
            get => _appBiometricEnabled;
            set
            {
                if (value == _appBiometricEnabled)
                {
                    return;
                }
                _appBiometricEnabled = value;
                BiometricModeChanged();
            }
        }
        /// <summary>
        /// The setter ignores an unchanged value. The constructor reads the starting state from the
        /// platform into the backing field, so the first real toggle is the first time
        /// SetAndroidHttpHandler is called from this page.
        /// </summary>
        public bool UsingSelfSignedCertificates
        {
            get => _usingSelftSignedCertificates;
            set
            {
                if (value == _usingSelftSignedCertificates)
                {
                    return;
                }
                _usingSelftSignedCertificates = value;
                // The Android HTTP handler is turned on exactly when self-signed certificates are
                // off, which is why the value is negated.
                PlatformService.SetAndroidHttpHandler(!value);
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// MaxPinRetries, PinLockoutTime, AppIdleTime and the three Pin...Text properties hold
        /// display labels with the value in brackets, not the numbers. The numbers live in
        /// _activePolicy, and UpdateNumaricLabels and the Check methods rebuild the labels after a
        /// change.
        /// </summary>
        public string MaxPinRetries
        {
            get => _maxPinRetries;
            set
            {
                _maxPinRetries = value;
                OnPropertyChanged();
            }
        }
        public string PinLockoutTime
        {
            get => _pinLockoutTime;
            set
            {
                _pinLockoutTime = value;
                OnPropertyChanged();
            }
        }
        public string AppIdleTime
        {
            get => _appLockTime;
            set
            {
                _appLockTime = value;
                OnPropertyChanged();
            }
        }
        public string PinMaxSeqText
        {
            get => _pinMaxSeqText;
            set
            {
                _pinMaxSeqText = value;
                OnPropertyChanged();
            }
        }
        public string PinMaxPairsText
        {
            get => _pinMaxPairsText;
            set
            {
                _pinMaxPairsText = value;
                OnPropertyChanged();
            }
        }
        public string PinMinLengthText
        {
            get => _pinMinLengthText;
            set
            {
                _pinMinLengthText = value;
                OnPropertyChanged();
            }
        }
        public bool SaveChangeVisible
        {
            get => _saveChangeVisible;
            set
            {
                _saveChangeVisible = value;
                OnPropertyChanged();
            }
        }
        public bool PolicyDemandAccountListVisible
        {
            get => _policyDemandAccountListVisible;
            set
            {
                _policyDemandAccountListVisible = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Account names shown in the enforcing-accounts dialog. ShowPolicyDemandAccounts replaces
        /// the whole collection on every opening instead of editing it.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> PolicyDemandAccountNames
        {
            get;
            private set;
        }
        /// <summary>
        /// The four requirement toggles start from UpdatePolicyControlOptions, which writes their
        /// backing fields directly. That keeps the working policy and CheckForChanges untouched
        /// while the page is built. A later user change goes through these setters.
        /// </summary>
        public bool PinRequireNumbers
        {
            get => _pinRequireNumbers;
            set
            {
                _pinRequireNumbers = value;
                // Each requirement toggle writes straight into the working policy copy, so the
                // save comparison can see it at once.
                _activePolicy.PINRequiredNumber = value;
                OnPropertyChanged();
                CheckForChanges();
            }
        }
        public bool PinRequireUppercase
        {
            get => _pinRequireUppercase;
            set
            {
                _pinRequireUppercase = value;
                _activePolicy.PINRequiredUppercaseCharacter = value;
                OnPropertyChanged();
                CheckForChanges();
            }
        }
        public bool PinRequireLowercase
        {
            get => _pinRequireLowercase;
            set
            {
                _pinRequireLowercase = value;
                _activePolicy.PINRequiredLowercaseCharacter = value;
                OnPropertyChanged();
                CheckForChanges();
            }
        }
        public bool PinRequireSpecialChars
        {
            get => _pinRequireSpecialChars;
            set
            {
                _pinRequireSpecialChars = value;
                _activePolicy.PINRequiredSpecialCharacter = value;
                OnPropertyChanged();
                CheckForChanges();
            }
        }
        /// <summary>
        /// Biometrics can always be turned on, but turning them off needs the policy's permission.
        /// </summary>
        public bool CanChangeLocalAuthV2 => (!AppBiometricEnabled) || DoesPolicySupportsBioChange;
        /// <summary>
        /// These can-change flags raise no change notification. UpdatePolicyControlOptions sets
        /// them during construction: each starts true and becomes false when an account other than
        /// the local policy enforces that setting.
        /// </summary>
        public bool CanChangeAppLockMode { get; set; }
        public bool DoesPolicySupportsBioChange { get; set; }
        public bool CanChangePinMustIncludeNumbers { get; set; }
        public bool CanChangePinMustIncludeCapsLetters { get; set; }
        public bool CanChangePinMustIncludeLowLetters { get; set; }
        public bool CanChangePinMustIncludeSpecialChars { get; set; }
        /// <summary>
        /// False for the whole life of a page opened in merge mode, since _policyMergeMode is only
        /// set in the constructor.
        /// </summary>
        public bool CanChangeSettings => !(_policyMergeMode);

        /// <summary>
        /// Each flag is true when the matching enforcement list on PlatformService.ActivePolicy has
        /// any entry, the local entry included. The flags are set in UpdatePolicyControlOptions
        /// outside merge mode only.
        /// </summary>
        public bool AppIdleLockTimePolicyVisible { get; set; }
        public bool AppPinTriesPolicyVisible { get; set; }
        public bool AppPinLockoutPolicyVisible { get; set; }
        public bool AppMaxPairsPolicyVisible { get; set; }
        public bool AppMaxSequenceTimePolicyVisible { get; set; }
        public bool AppPinLengthPolicyVisible { get; set; }


        public string PolicyDemandDialogTitle
        {
            get => _policyDemandDialogTitle;
            set
            {
                _policyDemandDialogTitle = value;
                OnPropertyChanged();
            }
        }
        public bool PolicyCardVisible
        {
            get => _policyCardVisible;
            set
            {
                _policyCardVisible = value;
                OnPropertyChanged();
            }
        }


        public ICommand ChangePinShowCommand { get; private set; }
        public ICommand NumberChangeCardCommand { get; private set; }
        public IAsyncCommand SaveChangesCommand { get; private set; }
        public ICommand OpenPolicyDemandAccountCommand { get; private set; }
        public ICommand ChangePolicyDialogCommand { get; private set; }
        /// <summary>
        /// The notification for this property is raised at the end of LoadSettingsAsyncUI, once the
        /// local policy has been read or created.
        /// </summary>
        public DNAPolicy LocalDNAPolicy => _localPolicy;
        public AnalyticsOptionsViewModel AnalyticsOptionsViewModel { get; private set; }


        /// <summary>
        /// policyImpromentStamp ties this page to one pending list of improvement steps. The order
        /// of the body matters: Pin has to exist before a merge step can rebuild its validators,
        /// and _activePolicy has to be set before CreatePinValidationObject and
        /// UpdatePolicyControlOptions read it.
        /// </summary>
        public SettingsViewModel(ILoggerService loggerService,
            IPlatformService platformService,
            IEncryptionService encryptionService,
            IEncryptionKeyService encryptionKeyService,
            ILocalDatabaseService localDatabaseService,
            ILocalAuthenticateService localAuthenticateService,
            IAsyncTaskErrorHandler asyncTaskErrorHandle,
            IDeviceService deviceService,
            AnalyticsOptionsViewModel analyticsOptionsViewModel,
            IAppStyles appStyles,
            Guid? policyImpromentStamp) :
            base(loggerService,
                appStyles,
                platformService,
                "SettingsVM")
        {
            _localDatabaseService = localDatabaseService;
            _encryptionService = encryptionService;
            _encryptionKeyService = encryptionKeyService;
            _localAuthenticationService = localAuthenticateService;
            _asyncTaskErrorHandler = asyncTaskErrorHandle;
            AnalyticsOptionsViewModel = analyticsOptionsViewModel;
            // Registers TaskException as the handler's callback, so the exceptions it reports show
            // the generic error text and are logged under this page's tag.
            _asyncTaskErrorHandler.ExceptionCallback = TaskException;
            AppVersionString = deviceService.GetAppVersion();
            // Pin is created before the merge branch, because PreparePolicyChangeUI can open the
            // PIN card, and that calls CreatePinValidationObject on Pin.
            Pin = new ValidatableObject { Value = "" };
            // A pending list of policy improvements is kept only if it carries the same stamp this
            // page was opened with. If the stamp is missing or differs, the list is cleared, so an
            // unrelated visit to settings never starts the step-by-step flow.
            if (platformService.PolicyImpromentObjectList != null)
            {
                // Example: if the page is opened without a stamp, or with a stamp from an older
                // list, the platform list is set to null and the else branch below uses the normal
                // active policy.
                if (!(policyImpromentStamp.HasValue) ||
                    policyImpromentStamp.Value != platformService.PolicyImpromentObjectList.Stamp)
                {
                    platformService.PolicyImpromentObjectList = null;
                }
            }
            // With pending steps the page edits a copy of the candidate merge policy instead of
            // the active one, and the settings stay read-only until every step is done.
            if (platformService.PolicyImpromentObjectList != null
                && platformService.PolicyImpromentObjectList.ActionObjectList.Count > 0)
            {
                // The candidate merge policy becomes the working policy, so the PIN rules built
                // later follow the merged requirements that the steps are meant to meet.
                _activePolicy = platformService.CandidateMergePolicy.GetActivePolicyCopy();
                _currentPolicyImprovementObjectIndex = 0;
                _policyMergeMode = true;
                PreparePolicyChangeUI();
            }
            else
            {
                // Normal mode edits an object from GetActivePolicyCopy, so
                // PlatformService.ActivePolicy stays the saved reference for CheckForChanges and
                // UpdatePolicyAsyncUI.
                _activePolicy = platformService.ActivePolicy.GetActivePolicyCopy();
            }
            PolicyDemandAccountNames = new System.Collections.ObjectModel.ObservableCollection<string>();

            // The parameter is a policy key string. close hides the list, any other string opens
            // the enforcing accounts for that key, and a non-string parameter does nothing.
            OpenPolicyDemandAccountCommand = new ActionParamCommand((object policyName) =>
            {
                if (!(policyName is string str)) return;
                if (str == "close")
                {
                    PolicyDemandAccountListVisible = false;
                    return;
                }
                ShowPolicyDemandAccounts(str);
            });
            // ChangePinShowCommand opens the card in change mode, and CancelPinCommand runs
            // HidePinCard, which also undoes the toggle that opened the card.
            ChangePinShowCommand = new ActionCommand(ShowPinCardForUpdatePin);
            CancelPinCommand = new ActionCommand(HidePinCard);
            CreatePinCommand = new AsyncCommand(UpdatePinSettings);
            // Passes pinChanged as false, so a saved change that tightens a PIN rule first sends
            // the user through a PIN change instead of saving at once.
            SaveChangesCommand = new AsyncCommand(async () =>
            {
                await UpdatePolicyAsyncUI(false).ConfigureAwait(true);
            });
            CurrentPin = "";
            // The PIN rules are built from the working policy chosen above, so in merge mode a new
            // PIN has to meet the candidate policy.
            CreatePinValidationObject();
            ConfirmPin = new ValidatableObject { Value = "" };
            // The rule reads Pin.Value through the lambda each time it validates, so confirmation
            // is always compared with the PIN typed most recently.
            ConfirmPin.Validations.Add(new ConfirmPinValidationRule(() => { return Pin.Value; })
            {
                ValidationMessage = TextProvider.GetValue("confirm_password_validation_error")
            });
            // These commands validate one field at a time for live feedback. UpdatePinSettings
            // validates both again before saving.
            PinValidationCommand = new ActionCommand(() => { Pin.Validate(); });
            ConfirmPinValidationCommand = new ActionCommand(() => { ConfirmPin.Validate(); });
            // open shows the policy card, any other non-empty string hides it, and a null, empty
            // or non-string parameter changes nothing.
            ChangePolicyDialogCommand = new ActionParamCommand((object param) =>
            {
                if (!(param is string str) || string.IsNullOrEmpty(str)) return;
                if (str == "open")
                {
                    PolicyCardVisible = true;
                }
                else
                {
                    PolicyCardVisible = false;
                }
            });
            NumberChangeCardCommand = new ActionParamCommand(NumberChangeAction);
            // Analytics options are reloaded on every construction, independent of the policy
            // state read above.
            AnalyticsOptionsViewModel.ReloadOptions();
            // The requirement toggles and the bounds come from PlatformService.ActivePolicy, while
            // the number labels are built from the working policy, so in merge mode the labels
            // show candidate values.
            UpdatePolicyControlOptions();
            // The backing field is set directly to avoid the property setter, which would call
            // SetAndroidHttpHandler again and raise a change notification while the page is still
            // being built.
            _usingSelftSignedCertificates = (!platformService.IsAndroidHttpHandler());
        }

        /// <summary>
        /// Sets ErrorMessage to the generic text instead of the exception message, and keeps the
        /// details in the log under this page's tag.
        /// </summary>
        private void TaskException(Exception ex)
        {
            ErrorMessage = TextProvider.GetValue("error_occured");
            LoggerService.Error(Tag, ex);
        }

        /// <summary>
        /// Outside merge mode it returns at once. In merge mode it leaves the page through
        /// NavigateFromAsync, which abandons any steps still pending. Being async void, it cannot
        /// be awaited by its caller.
        /// </summary>
        public async void OnBack()
        {
            if (!_policyMergeMode)
            {
                return;
            }
            await PlatformService
                .NavigateFromAsync()
                .ConfigureAwait(true);
        }
        //function to load settings async(local settings manager usage)
        public async Task LoadSettingsAsyncUI()
        {
            // IsBusy is set for the whole load and cleared only at the end, so an exception in
            // between leaves it set.
            IsBusy = true;
            var loginType = await _localDatabaseService
                .GetKeyValueAsync("app_login_type_key")
                .ConfigureAwait(true);
            // The stored login type is the single input to UpdateUIMode at the end of this method,
            // which rebuilds the toggles from it.
            _appLoginType = loginType.Value;
            //Get local policy
            _policyList = new List<DNAPolicy>();
            var policyItems = await _localDatabaseService
                .GetPolicyItems()
                .ConfigureAwait(true);
            // Rows without a policy string are skipped. The last row marked local becomes the
            // local policy.
            if (policyItems?.Count > 0)
            {
                // Each call starts a new list, so loading twice does not duplicate entries,
                // although _localPolicy keeps the value from an earlier load if no row is marked
                // local.
                foreach (var policyItem in policyItems)
                {
                    if (string.IsNullOrEmpty(policyItem.PolicyString))
                    {
                        continue;
                    }
                    // Each row holds one DNAPolicy serialized as JSON, the same form that
                    // UpdatePolicyAsyncUI writes back.
                    var policy = JsonConvert.DeserializeObject<DNAPolicy>(policyItem.PolicyString);
                    _policyList.Add(policy);
                    if (policyItem.IsLocal)
                    {
                        _localPolicy = policy;
                    }
                }
            }
            // Until the settings are first saved the local policy is the built-in one; its row is
            // stored here, as UpdateLocalAndActivePolicies only updates it.
            if (_localPolicy == null)
            {
                _localPolicy = Utils.AppSettings.LocalPolicy;
                // The row gets the fixed local id and name and IsLocal true, so the next load
                // finds it through the IsLocal branch above and does not store it again.
                await _localDatabaseService.AddOrEditPolicyItem(new DbPolicyItem { Id = new Guid(LocalPolicyId), AccountName = LocalPolicyName, IsLocal = true, PolicyString = JsonConvert.SerializeObject(_localPolicy) }).ConfigureAwait(true);
            }
            //Get Login Credetials
            var encryptedCheckValue = await _localDatabaseService
                .GetKeyValueAsync("app_login_encryptcheck_key")
                .ConfigureAwait(true);
            // The check value and PIN hash may be missing when no lock was ever set, in which case
            // both fields become null through the null-conditional access.
            _encryptedCheckValue = encryptedCheckValue?.Value;
            var hashedPinValue = await _localDatabaseService
                .GetKeyValueAsync("app_login_encrypted_pin_key")
                .ConfigureAwait(true);
            _hashedPinValue = hashedPinValue?.Value;
            // The biometric kind decides the text inserted into the label and the turn-off
            // warning. Example: TouchId gives Touch Id. With none of the four kinds the text stays
            // empty.
            var possibleAuth = _localAuthenticationService.CanSupportAuthentication();
            _bioLoginMessage = "";
            if (possibleAuth == LocalAuthentications.FaceId)
            {
                _bioLoginMessage = "Face Id";
            }
            else if (possibleAuth == LocalAuthentications.TouchId)
            {
                _bioLoginMessage = "Touch Id";
            }
            else if (possibleAuth == LocalAuthentications.FingerPrint)
            {
                _bioLoginMessage = "Fingerprint";
            }
            else if (possibleAuth == LocalAuthentications.Face)
            {
                _bioLoginMessage = "Face";
            }
            // app_biometic_enabled is a format string whose placeholder takes the biometric kind,
            // and this label is also the dialog title for the biometric enforcing accounts.
            BiometricControlLabel = string.Format(
                TextProvider.GetValue("app_biometic_enabled"),
                _bioLoginMessage);
            // The platform check comes first, so the biometric capability only changes
            // AppBiometicSupported on Android and iOS.
            if (PlatformService.IsAndroid() || PlatformService.IsIOS())
            {
                AppBiometicSupported = (possibleAuth != LocalAuthentications.NoAuth);
            }
            // These notifications are raised by hand because BiometricControlLabel and
            // AppBiometicSupported do not raise their own, and LocalDNAPolicy has no setter.
            OnPropertyChanged("BiometricControlLabel");
            OnPropertyChanged("AppBiometicSupported");
            OnPropertyChanged("LocalDNAPolicy");
            // UpdateUIMode resets the verify flag as well. Both clear any disable-PIN verification
            // left from before the reload.
            _currentPinVerifyForCancel = false;
            UpdateUIMode();
            IsBusy = false;
        }

        private void UpdateUIMode()
        {
            // The fields are written directly instead of through the properties, so rebuilding the
            // view never starts PinModeChanged, BiometricModeChanged or UpdateLockModeDisplay.
            _currentPinVerifyForCancel = false;
            // Example: LOGIN_PIN gives biometric off, PIN on, lock on and change mode. A null or
            // unknown type gives everything off and create mode.
            if (_appLoginType == "LOGIN_BOTH")
            {
                _appBiometricEnabled = true;
                _appPinEnabled = true;
                _appLockedEnabled = true;
                EditPinMode = true;
            }
            else if (_appLoginType == "LOGIN_PIN")
            {
                _appBiometricEnabled = false;
                _appPinEnabled = true;
                _appLockedEnabled = true;
                EditPinMode = true;
            }
            else
            {
                _appBiometricEnabled = false;
                _appPinEnabled = false;
                _appLockedEnabled = false;
                EditPinMode = false;
            }
            // Title and button text follow EditPinMode: change text when a PIN exists, create text
            // otherwise. PreparePolicyChangeUI and PinModeChanged may overwrite them afterwards.
            if (EditPinMode)
            {
                PinCardTitle = TextProvider.GetValue("change_password");
                PinCardButtonText = TextProvider.GetValue("change_password");
            }
            else
            {
                PinCardTitle = TextProvider.GetValue("createpassword_title");
                PinCardButtonText = TextProvider.GetValue("createpassword_title");
            }
            // The notifications are raised together after all fields are set, so bound controls
            // never see half-updated toggle states.
            OnPropertyChanged("AppLockedEnabled");
            OnPropertyChanged("AppPinEnabled");
            OnPropertyChanged("AppBiometricEnabled");
            OnPropertyChanged("CurrentPinVisible");
            OnPropertyChanged("EditPinMode");
            OnPropertyChanged("CanChangeLocalAuthV2");
            OnPropertyChanged("PinCardTitle");
            OnPropertyChanged("PinCardButtonText");
            // The platform's lock flag and menu are only touched when the lock state really
            // changed, which avoids rebuilding the menu on every reload.
            if (PlatformService.AppLockEnabled != _appLockedEnabled)
            {
                PlatformService.AppLockEnabled = _appLockedEnabled;
                PlatformService.UpdateMenuForLockItem();
            }
        }

        #region BUTTON EVENTS

        private void NumberChangeAction(object param)
        {
            // Merge mode blocks every number edit, including closing the card, with a plain alert.
            if (_policyMergeMode)
            {
                PlatformService.DisplayAlert("Warning",
                    "You can't change any settings until account registration complete");
                return;
            }
            // A previous error is cleared before a new field opens, so the card starts without the
            // message from the last rejected value.
            ErrorMessage = "";
            // A non-string parameter is ignored. A string that matches no case also does nothing.
            if (!(param is string p)) return;
            switch (p)
            {
                // Each field case fills the card with the working policy's current number, picks
                // the validator that has the bound for that field, and opens the card. Nothing
                // changes in the policy until the card is closed and the validator accepts.
                case "app_idle_time":
                    NumberChangeValue = _activePolicy.AppIdleLockTimeMinutes.ToString();
                    _validateNumberAction = CheckMaxIdleLockTime;
                    NumberChangeCardTitle = TextProvider.GetValue("app_idle_time");
                    NumberChangeCardVisible = true;
                    break;
                case "max_password_retries":
                    NumberChangeValue = _activePolicy.MaxPINTriesForLock.ToString();
                    _validateNumberAction = CheckMaxPinTries;
                    NumberChangeCardTitle = TextProvider.GetValue("max_password_retries");
                    NumberChangeCardVisible = true;
                    break;
                case "password_lockout_time":
                    NumberChangeValue = _activePolicy.PinLockoutTimeMinutes.ToString();
                    _validateNumberAction = CheckMinPinLockoutTime;
                    NumberChangeCardTitle = TextProvider.GetValue("password_lockout_time");
                    NumberChangeCardVisible = true;
                    break;
                case "max_similar_adj_length":
                    NumberChangeValue = _activePolicy.MaxSimilarPairs.ToString();
                    _validateNumberAction = CheckMaxPinPairs;
                    NumberChangeCardTitle = TextProvider.GetValue("max_similar_adj_length");
                    NumberChangeCardVisible = true;
                    break;
                case "minimum_password_length":
                    NumberChangeValue = _activePolicy.PinLength.ToString();
                    _validateNumberAction = CheckMinPinLength;
                    NumberChangeCardTitle = TextProvider.GetValue("minimum_password_length");
                    NumberChangeCardVisible = true;
                    break;
                case "max_seq_length":
                    NumberChangeValue = _activePolicy.MaxSequentialLength.ToString();
                    _validateNumberAction = CheckMaxPinSequence;
                    NumberChangeCardTitle = TextProvider.GetValue("max_seq_length");
                    NumberChangeCardVisible = true;
                    break;
                case "close":
                    // Closing the number card keeps it open until the chosen validator accepts the
                    // value. This assumes a field was opened first, because otherwise the
                    // validator is still null.
                    if (!_validateNumberAction())
                    {
                        return;
                    }
                    // The validator has already written the number into the working policy, so
                    // this comparison can show the save button right away.
                    CheckForChanges();
                    NumberChangeCardVisible = false;
                    break;
            }

        }

        #endregion

        #region PIN ENABLE

        public ICommand PinValidationCommand { get; private set; }
        public ICommand ConfirmPinValidationCommand { get; private set; }
        public ICommand CancelPinCommand { get; private set; }
        public IAsyncCommand CreatePinCommand { get; private set; }

        public string CurrentPin
        {
            get => _currentPin;
            set
            {
                _currentPin = value;
                OnPropertyChanged();
            }
        }
        public ValidatableObject Pin
        {
            get => _pin;
            set
            {
                _pin = value;
                OnPropertyChanged();
            }
        }
        public ValidatableObject ConfirmPin
        {
            get => _confirmPin;
            set
            {
                _confirmPin = value;
                OnPropertyChanged();
            }
        }

        private async Task UpdatePinSettings()
        {
            // A message from an earlier attempt is cleared first, so a success leaves no stale
            // error behind.
            ErrorMessage = "";
            // In disable-PIN mode only the current PIN is checked, and no new PIN is validated.
            // PIN cannot be turned off while biometrics is on (LOGIN_BOTH), so in that case the
            // toggle is forced back on.
            if (_currentPinVerifyForCancel)
            {
                if (StringCipher.GetHash(CurrentPin) != _hashedPinValue)
                {
                    ErrorMessage = TextProvider.GetValue("invalid_password");
                    return;
                }

                if (_appLoginType == "LOGIN_BOTH")
                {
                    ErrorMessage = TextProvider.GetValue("cannot_disable_pin_when_biometric_using");
                    _appPinEnabled = true;
                    OnPropertyChanged("AppPinEnabled");
                    return;
                }
                // No PIN is passed, so ChangeLockSettingsInAppAsyncUI removes the backup key and
                // the PIN hash for LOGIN_None.
                await ChangeLockSettingsInAppAsyncUI("LOGIN_None").ConfigureAwait(true);
                // The flag is cleared only after the change has completed. On a wrong PIN the card
                // stays in verify mode for another try.
                _currentPinVerifyForCancel = false;
                return;
            }
            // Both validators run in order. When the new PIN fails, the confirmation is not
            // validated.
            if (!Pin.Validate())
            {
                return;
            }
            if (!ConfirmPin.Validate())
            {
                return;
            }
            // The current PIN is only asked for when one exists. A first-time PIN needs only the
            // new and confirmation values.
            if (EditPinMode)
            {
                if (string.IsNullOrEmpty(CurrentPin))
                {
                    ErrorMessage = TextProvider.GetValue("current_pass_required");
                    return;
                }
                if (StringCipher.GetHash(CurrentPin) != _hashedPinValue)
                {
                    ErrorMessage = TextProvider.GetValue("invalid_password");
                    return;
                }
            }
            // Setting or changing the PIN keeps biometrics on if they were already on, so a PIN
            // update never quietly drops LOGIN_BOTH.
            var loginType = "LOGIN_PIN";
            if (_appLoginType == "LOGIN_BOTH")
            {
                loginType = "LOGIN_BOTH";
            }
            // Pin.Value is passed as the PIN, which ChangeLockSettingsInAppAsyncUI also hashes for
            // the stored check value.
            await ChangeLockSettingsInAppAsyncUI(loginType, Pin.Value)
                .ConfigureAwait(true);
        }
        #endregion

        #region BUTTON EVENTS AND FUNCTIONS

        /// <summary>
        /// pin mode changed, change visibility of related components
        /// </summary>
        private void PinModeChanged()
        {
            // A toggle in either direction starts from normal card mode. Only a confirmed turn-off
            // sets the verify flag, inside ShowPinCardForDisablePin.
            _currentPinVerifyForCancel = false;
            // Turning the PIN off asks for confirmation and then for the current PIN. Declining
            // restores the toggle without any database change.
            if (!_appPinEnabled)
            {
                PlatformService.DisplayYesNo(
                    TextProvider.GetValue("warning"),
                    string.Format(
                        TextProvider.GetValue("turn_off_applock_warning"),
                        TextProvider.GetValue("password")),
                    (bool result) =>
                    {
                        if (!result)
                        {
                            _appPinEnabled = true;
                            _currentPinVerifyForCancel = false;
                            OnPropertyChanged("AppPinEnabled");
                        }
                        else
                        {
                            // The texts are set before the card opens, because
                            // ShowPinCardForDisablePin only raises their notifications and does
                            // not set them.
                            PinCardTitle = TextProvider.GetValue("verify_password");
                            PinCardButtonText = TextProvider.GetValue("verify");
                            ShowPinCardForDisablePin();
                        }
                    }, "Yes", "No");
            }
            else
            {
                // Turning the PIN on opens the card in create mode. The title and button keep
                // whatever UpdateUIMode or PreparePolicyChangeUI set last.
                ShowPinCardForEnablePin();
            }

        }
        /// <summary>
        /// biometric mode changed, change visibility of related components
        /// </summary>
        private void BiometricModeChanged()
        {
            // Biometrics need an existing PIN lock. With LOGIN_None the alert is shown and the
            // toggle is reset to off.
            if (_appLoginType == "LOGIN_None")
            {
                DisplayAlert(TextProvider.GetValue("action_not_supported"),
                    TextProvider.GetValue("cannot_enable_biometric_without_enable_pin"));
                _appBiometricEnabled = false;
                OnPropertyChanged("AppBiometricEnabled");
                return;
            }
            // Turning biometrics off needs confirmation and then a successful biometric check. A
            // cancel or a failed check restores the toggle to on.
            if (!_appBiometricEnabled)
            {
                PlatformService.DisplayYesNo(TextProvider.GetValue("warning"),
                    string.Format(TextProvider.GetValue("turn_off_applock_warning"), _bioLoginMessage),
                    (bool result) =>
                    {
                        if (!result)
                        {
                            _appBiometricEnabled = true;
                            OnPropertyChanged("AppBiometricEnabled");
                        }
                        else
                        {

                            // The biometric check runs only after the user says yes. Its result
                            // arrives in a callback, so the toggle may briefly show off before a
                            // failed check turns it back on.
                            _localAuthenticationService.AuthenticateLocally(async authResult =>
                            {
                                if (!authResult)
                                {
                                    _appBiometricEnabled = true;
                                    OnPropertyChanged("AppBiometricEnabled");
                                }
                                else
                                {
                                    // Turning biometrics off falls back to PIN only.
                                    // isBiometricChange keeps the PIN key material, and the step
                                    // afterwards saves EnforceLocalAuth through
                                    // UpdatePolicyAsyncUI outside merge mode.
                                    var loginType = "LOGIN_PIN";
                                    await ChangeLockSettingsInAppAsyncUI(loginType, null, true)
                                        .ConfigureAwait(true);
                                }
                            });

                        }
                    }, "Yes", "No");
            }
            else
            {
                // Turning biometrics on must pass a biometric check first. A failure resets the
                // toggle to off.
                _localAuthenticationService.AuthenticateLocally(async result =>
                {
                    if (!result)
                    {
                        _appBiometricEnabled = false;
                        OnPropertyChanged("AppBiometricEnabled");
                    }
                    else
                    {
                        // LOGIN_BOTH keeps the existing PIN and adds biometrics. Only the login
                        // type is stored, and the policy save that follows records
                        // EnforceLocalAuth as true.
                        var loginType = "LOGIN_BOTH";
                        await ChangeLockSettingsInAppAsyncUI(loginType, null, true)
                            .ConfigureAwait(true);
                    }
                });
            }
        }
        /// <summary>
        /// Update lock mode display
        /// </summary>
        private void UpdateLockModeDisplay()
        {
            // The lock switch cannot be turned off while any login type other than LOGIN_None is
            // active. The user must turn off the PIN or biometric mode first.
            if (!_appLockedEnabled && _appLoginType != "LOGIN_None")
            {
                // The field is forced back to true and notified by hand, so the switch visibly
                // snaps back without running this method again.
                _appLockedEnabled = true;
                OnPropertyChanged("AppLockedEnabled");
                PlatformService.ShowInformationMessage(
                    TextProvider.GetValue("warning"),
                    TextProvider.GetValue("disable_all_lock_modes"));
                return;
            }
            // Reached when the lock is switched on, or switched off while no login type is set. It
            // only shows a warning. The login type stays as it was and nothing is saved.
            PlatformService.DisplayAlert(TextProvider.GetValue("warning"),
                TextProvider.GetValue("turn_on_applock_warning"));
        }
        /// <summary>
        /// Change applock settings for app and save(encryptcheck still remains same)
        /// </summary>
        /// <param name="loginType">login type</param>
        /// <param name="pin">pin to encrypt master key if needed</param>
        private async Task ChangeLockSettingsInAppAsyncUI(
            string loginType,
            string pin = null,
            bool isBiometricChange = false)
        {
            // Every lock change needs the main key from the encryption service. If it is empty,
            // nothing is written and the generic invalid-password message is shown.
            var mainKeyToBeEncrypt = _encryptionService.GetKey();
            if (string.IsNullOrEmpty(mainKeyToBeEncrypt))
            {
                ErrorMessage = TextProvider.GetValue("invalid_password");
                return;
            }
            // A biometric-only change stores just the new login type. The PIN-encrypted key, the
            // check value and the PIN hash are left unchanged, and the UI is not rebuilt.
            if (isBiometricChange)
            {
                // The field is updated before the database write, so later checks on this page
                // already see the new type, even though UpdateUIMode is not run on this path.
                _appLoginType = loginType;
                await _localDatabaseService
                    .AddKeyValuePair("app_login_type_key", loginType)
                    .ConfigureAwait(true);
            }
            else
            {
                // pin is null when the lock is turned off. The main key is still encrypted and
                // stored under app_login_pin_key on every non-biometric change.
                var encryptedMainKeyWithPin = _encryptionKeyService
                    .EncryptMainKeyRegisterModeOnly(mainKeyToBeEncrypt, pin);
                // The check value is re-encrypted with the current key on every non-biometric
                // change, so it matches the stored key material.
                _encryptedCheckValue = _encryptionService.EncryptString("DNACLIENT");
                // The encrypted main key and the check value are written one after another, so
                // both reflect the same key on disk.
                await _localDatabaseService
                    .AddKeyValuePair("app_login_pin_key", encryptedMainKeyWithPin)
                    .ConfigureAwait(true);
                await _localDatabaseService
                    .AddKeyValuePair("app_login_encryptcheck_key", _encryptedCheckValue)
                    .ConfigureAwait(true);
                // The backup key and the PIN hash are rewritten only when a PIN mode is chosen and
                // a PIN is supplied. Turning the lock off removes both.
                if ((loginType == "LOGIN_PIN" || loginType == "LOGIN_BOTH") && (!string.IsNullOrEmpty(pin)))
                {
                    // The backup key uses the same main key and PIN, stored apart under
                    // app_backup_m_key.
                    var encryptedMainKeyWithPinBackup = _encryptionKeyService
                        .EncryptBackupKeyWithPIN(mainKeyToBeEncrypt, pin);
                    await _localDatabaseService
                        .AddKeyValuePair("app_backup_m_key", encryptedMainKeyWithPinBackup);
                    // The hash is taken from Pin.Value, not from the pin parameter. The only
                    // caller that passes a PIN passes Pin.Value, so both are the same.
                    _hashedPinValue = StringCipher.GetHash(Pin.Value);
                    await _localDatabaseService
                        .AddKeyValuePair("app_login_encrypted_pin_key", _hashedPinValue)
                        .ConfigureAwait(true);
                }
                else if (loginType == "LOGIN_None")
                {
                    // Turning the lock off removes the backup key and the PIN hash, while
                    // app_login_pin_key and the check value written above stay.
                    await _localDatabaseService.RemoveKeyValuePair("app_backup_m_key");
                    await _localDatabaseService.RemoveKeyValuePair("app_login_encrypted_pin_key")
                        .ConfigureAwait(true);
                }

                // The field and the stored login type are updated after the key material, so a
                // failure in an earlier write leaves the old login type in place.
                _appLoginType = loginType;
                await _localDatabaseService
                    .AddKeyValuePair("app_login_type_key", loginType)
                    .ConfigureAwait(true);
                // The login type is saved before UpdateUIMode runs, because UpdateUIMode rebuilds
                // the toggles and EditPinMode from _appLoginType.
                UpdateUIMode();
                // The card inputs are cleared and the card hidden, so the next opening starts
                // empty whatever mode it opens in.
                CurrentPin = "";
                Pin.Reset();
                ConfirmPin.Reset();
                ChangePinCardVisible = false;
            }
            // In merge mode a completed lock change marks the current step successful and moves to
            // the next one. After the last step the page navigates away without saving the local
            // policy.
            if (_policyMergeMode)
            {
                // This assumes the improvement list is still non-null in merge mode, because the
                // constructor only turned merge mode on when the list was present.
                PlatformService.PolicyImpromentObjectList
                    .ActionObjectList[_currentPolicyImprovementObjectIndex].IsSuccess = true;
                // Example: with two steps and the index at 0, the first step is marked done, the
                // index becomes 1 and PreparePolicyChangeUI shows the second. After that one the
                // index is 2, equal to the count, and the page navigates away.
                _currentPolicyImprovementObjectIndex++;
                if (PlatformService.PolicyImpromentObjectList.ActionObjectList.Count <=
                    _currentPolicyImprovementObjectIndex)
                {
                    await PlatformService.NavigateFromAsync().ConfigureAwait(true);
                    return;
                }
                else
                {
                    PreparePolicyChangeUI();
                }
            }
            else
            {
                // pinChanged is true because the user has just set or confirmed a PIN, so any
                // pending policy change is saved now instead of asking for yet another PIN.
                await UpdatePolicyAsyncUI(true).ConfigureAwait(true);
            }
        }
        /// <summary>
        /// Hide pin card
        /// </summary>
        private void HidePinCard()
        {
            // Cancelling the PIN card undoes the toggle that opened it. A cancelled disable keeps
            // the PIN on, and a cancelled first-time creation leaves the PIN off.
            if (_currentPinVerifyForCancel)
            {
                _appPinEnabled = true;
                OnPropertyChanged("AppPinEnabled");
            }
            else if (!(EditPinMode))
            {
                _appPinEnabled = false;
                OnPropertyChanged("AppPinEnabled");
            }
            // The verify flag is cleared in every case, so the next opening of the card starts in
            // a normal mode.
            _currentPinVerifyForCancel = false;
            ChangePinCardVisible = false;
        }
        /// <summary>
        /// Show pin card for enable pin for the app
        /// </summary>
        private void ShowPinCardForEnablePin()
        {
            // EditPinMode is set to false before the notifications, so CurrentPinVisible reports
            // no current-PIN field for a first PIN.
            EditPinMode = false;
            _currentPinVerifyForCancel = false;
            ErrorMessage = "";
            CurrentPin = "";
            // The validators are rebuilt each time, so the new PIN is checked against the working
            // policy's present rules, including values changed but not yet saved.
            CreatePinValidationObject();
            OnPropertyChanged("CurrentPinVisible");
            OnPropertyChanged("NewPinVisible");
            OnPropertyChanged("PinCardTitle");
            OnPropertyChanged("PinCardButtonText");
            ChangePinCardVisible = true;
        }
        /// <summary>
        /// Show pin card for disable pin for the app
        /// </summary>
        private void ShowPinCardForDisablePin()
        {
            // While biometrics are on, the PIN is required as their fallback, so the toggle is put
            // back on without opening the card.
            if (_appLoginType == "LOGIN_BOTH")
            {
                _appPinEnabled = true;
                OnPropertyChanged("AppPinEnabled");
                DisplayAlert(TextProvider.GetValue("action_not_supported"),
                    TextProvider.GetValue("cannot_disable_pin_when_biometric_using"));
                return;
            }
            ErrorMessage = "";
            CurrentPin = "";
            // Setting this flag makes CurrentPinVisible true and NewPinVisible false, which the
            // notifications below push to the card.
            _currentPinVerifyForCancel = true;
            OnPropertyChanged("CurrentPinVisible");
            OnPropertyChanged("NewPinVisible");
            OnPropertyChanged("PinCardTitle");
            OnPropertyChanged("PinCardButtonText");
            ChangePinCardVisible = true;
        }
        /// <summary>
        /// Show pin card for update pin for the app
        /// </summary>
        private void ShowPinCardForUpdatePin()
        {
            ErrorMessage = "";
            // Change mode asks for the current PIN, so UpdatePinSettings refuses an empty or wrong
            // one before saving the new PIN.
            EditPinMode = true;
            _currentPinVerifyForCancel = false;
            // Rebuilding here also picks up rules that UpdatePolicyAsyncUI tightened just before
            // it called this method.
            CreatePinValidationObject();
            OnPropertyChanged("CurrentPinVisible");
            OnPropertyChanged("NewPinVisible");
            OnPropertyChanged("PinCardTitle");
            OnPropertyChanged("PinCardButtonText");
            ChangePinCardVisible = true;
        }
        #endregion

        /// <summary>
        /// Show policy demand accounts
        /// </summary>
        /// <param name="policyName">policy name</param>
        private void ShowPolicyDemandAccounts(string policyName)
        {
            // Each key reads one enforcement list from PlatformService.ActivePolicy, not from the
            // working policy, so the dialog lists saved enforcement only. An unknown key gives an
            // empty list and an empty title in brackets.
            List<string> accNameList = new List<string>();
            string dialogTitle = "";
            switch (policyName)
            {
                case "biometric":
                    // The biometric dialog reuses the formatted label as its title instead of
                    // looking up the key, so it names the device's biometric kind.
                    dialogTitle = BiometricControlLabel;
                    if (PlatformService.ActivePolicy.EnforceLocalAuthList?.Count > 0)
                    {
                        accNameList.AddRange(PlatformService.ActivePolicy.EnforceLocalAuthList);
                    }

                    break;
                case "app_password_enabled":
                    dialogTitle = TextProvider.GetValue(policyName);
                    if (PlatformService.ActivePolicy.AppLockRequiredList?.Count > 0)
                    {
                        accNameList.AddRange(PlatformService.ActivePolicy.AppLockRequiredList);
                    }
                    break;
                case "must_contain_special":
                    dialogTitle = TextProvider.GetValue(policyName);
                    if (PlatformService.ActivePolicy.PINSpecialCharactorList?.Count > 0)
                    {
                        accNameList.AddRange(PlatformService.ActivePolicy.PINSpecialCharactorList);
                    }
                    break;
                case "must_contain_lower":
                    dialogTitle = TextProvider.GetValue(policyName);
                    if (PlatformService.ActivePolicy.PINLowercaseList?.Count > 0)
                    {
                        accNameList.AddRange(PlatformService.ActivePolicy.PINLowercaseList);
                    }
                    break;
                case "must_contain_upper":
                    dialogTitle = TextProvider.GetValue(policyName);
                    if (PlatformService.ActivePolicy.PINUppercaseList?.Count > 0)
                    {
                        accNameList.AddRange(PlatformService.ActivePolicy.PINUppercaseList);
                    }
                    break;
                case "must_contain_numbers":
                    dialogTitle = TextProvider.GetValue(policyName);
                    if (PlatformService.ActivePolicy.PINNumbersList?.Count > 0)
                    {
                        accNameList.AddRange(PlatformService.ActivePolicy.PINNumbersList);
                    }
                    break;
                case "max_similar_adj_length":
                    dialogTitle = TextProvider.GetValue(policyName);
                    if (PlatformService.ActivePolicy.PINMaxPairsList?.Count > 0)
                    {
                        // Numeric entries are shown with their demanded value. Example: an entry
                        // named Work with number 6 appears as Work(6).
                        accNameList.AddRange(
                            PlatformService.ActivePolicy.PINMaxPairsList.Select(
                                i => $"{i.Name}({i.Number})"));
                    }
                    break;
                case "max_seq_length":
                    dialogTitle = TextProvider.GetValue(policyName);
                    if (PlatformService.ActivePolicy.PINSeqList?.Count > 0)
                    {
                        accNameList.AddRange(
                            PlatformService.ActivePolicy.PINSeqList.Select(
                                i => $"{i.Name}({i.Number})"));
                    }
                    break;
                case "minimum_password_length":
                    dialogTitle = TextProvider.GetValue(policyName);
                    if (PlatformService.ActivePolicy.PINLengthList?.Count > 0)
                    {
                        accNameList.AddRange(
                            PlatformService.ActivePolicy.PINLengthList.Select(
                                i => $"{i.Name}({i.Number})"));
                    }
                    break;
                case "app_idle_time":
                    dialogTitle = TextProvider.GetValue(policyName);
                    if (PlatformService.ActivePolicy.AppIdleLockTimeList?.Count > 0)
                    {
                        accNameList.AddRange(
                            PlatformService.ActivePolicy.AppIdleLockTimeList.Select(
                                i => $"{i.Name}({i.Number})"));
                    }
                    break;
                case "max_password_retries":
                    dialogTitle = TextProvider.GetValue(policyName);
                    if (PlatformService.ActivePolicy.MaxPINTriesForLockList?.Count > 0)
                    {
                        accNameList.AddRange(
                            PlatformService.ActivePolicy.MaxPINTriesForLockList.Select(
                                i => $"{i.Name}({i.Number})"));
                    }
                    break;
                case "password_lockout_time":
                    dialogTitle = TextProvider.GetValue(policyName);
                    if (PlatformService.ActivePolicy.PinLockoutTimeList?.Count > 0)
                    {
                        accNameList.AddRange(
                            PlatformService.ActivePolicy.PinLockoutTimeList.Select(
                                i => $"{i.Name}({i.Number})"));
                    }
                    break;
            }
            // The collection is replaced rather than filled in place, so the explicit notification
            // is needed for the binding to pick up the new instance.
            PolicyDemandAccountNames = new System.Collections.ObjectModel.ObservableCollection<string>(accNameList);
            // Example: for minimum_password_length the title is the accounts_enforcing text
            // followed by that key's text in brackets.
            PolicyDemandDialogTitle = $"{TextProvider.GetValue("accounts_enforcing")}({dialogTitle})";
            OnPropertyChanged("PolicyDemandAccountNames");
            PolicyDemandAccountListVisible = true;
        }
        /// <summary>
        /// Create validation object for pin(as active policy changed)
        /// </summary>
        private void CreatePinValidationObject()
        {
            // The rules are cleared first, so repeated calls do not stack duplicate rules on the
            // same Pin object.
            Pin.Validations.Clear();
            Pin.Validations.Add(new StringNullOrEmptyValidationRule()
            {
                ValidationMessage = TextProvider.GetValue("new_pass_required")
            });
            // Every PIN gets the not-empty, length, sequence and adjacent-pair rules. The four
            // character-class rules are added only when the working policy requires that class.
            Pin.Validations.Add(new PinValidationRule(_activePolicy.PinLength)
            {
                ValidationMessage = string.Format(TextProvider.GetValue("valid_length_error"),
                    _activePolicy.PinLength)
            });
            if (_activePolicy.PINRequiredNumber)
            {
                Pin.Validations.Add(new NumericRule()
                {
                    ValidationMessage = TextProvider.GetValue("must_contain_numbers")
                });
            }
            if (_activePolicy.PINRequiredLowercaseCharacter)
            {
                Pin.Validations.Add(new LowerCharacterRule()
                {
                    ValidationMessage = TextProvider.GetValue("must_contain_lower")
                });
            }
            if (_activePolicy.PINRequiredUppercaseCharacter)
            {
                Pin.Validations.Add(new UpperCharacterRule()
                {
                    ValidationMessage = TextProvider.GetValue("must_contain_upper")
                });
            }
            if (_activePolicy.PINRequiredSpecialCharacter)
            {
                Pin.Validations.Add(new SpecialCharactorRule()
                {
                    ValidationMessage = TextProvider.GetValue("must_contain_special")
                });
            }
            // The sequence and pair rules get the working policy's limits, and their messages show
            // the same numbers, so the text always matches the check.
            Pin.Validations.Add(new SequenceCharactersRule(_activePolicy.MaxSequentialLength)
            {
                ValidationMessage = $"{TextProvider.GetValue("max_seq_length")}: {_activePolicy.MaxSequentialLength}"
            });
            Pin.Validations.Add(new AdjecentCharactersRule(_activePolicy.MaxSimilarPairs)
            {
                ValidationMessage = $"{TextProvider.GetValue("max_similar_adj_length")}: {_activePolicy.MaxSimilarPairs}"
            });
        }
        /// <summary>
        /// Prepare policy change UI
        /// </summary>
        private async void PreparePolicyChangeUI()
        {
            // Steps that are already marked successful are skipped in turn. Once the index passes
            // the last step, the page navigates back. This method is async void, so an exception
            // thrown during navigation is not returned to any caller.
            if (PlatformService.PolicyImpromentObjectList.ActionObjectList[_currentPolicyImprovementObjectIndex].IsSuccess)
            {
                // Skipping is needed because steps can already be marked done by an earlier pass
                // over the same list.
                _currentPolicyImprovementObjectIndex++;
                if (PlatformService.PolicyImpromentObjectList.ActionObjectList.Count <=
                    _currentPolicyImprovementObjectIndex)
                {
                    await PlatformService.NavigateFromAsync().ConfigureAwait(true);
                }
                else
                {
                    // Each recursive call moves one step on, so the depth is bounded by the number
                    // of steps already done.
                    PreparePolicyChangeUI();
                }
                return;
            }
            // Only the two actions below start a UI flow. Any other action leaves the page on this
            // step with nothing prompting the user.
            var action = PlatformService.PolicyImpromentObjectList.ActionObjectList[
                _currentPolicyImprovementObjectIndex].PolicyImpromentAction;
            switch (action)
            {
                // Setting the property, not the field, runs BiometricModeChanged, which starts the
                // biometric prompt for this step.
                case PolicyImpromentAction.ActivateLocalAuth:
                    AppBiometricEnabled = true;
                    break;
                // Whether the card changes or creates a PIN depends on EditPinMode at this moment,
                // so the title and button are set to match before the card opens.
                case PolicyImpromentAction.UpdatePIN:
                    if (EditPinMode)
                    {
                        PinCardTitle = TextProvider.GetValue("change_password");
                        PinCardButtonText = TextProvider.GetValue("change_password");
                        ShowPinCardForUpdatePin();
                    }
                    else
                    {
                        PinCardTitle = TextProvider.GetValue("createpassword_title");
                        PinCardButtonText = TextProvider.GetValue("createpassword_title");
                        ShowPinCardForEnablePin();
                    }
                    break;

            }
        }
        /// <summary>
        /// Update policy control options
        /// </summary>
        private void UpdatePolicyControlOptions()
        {
            // The backing fields are written directly, so the requirement setters do not write
            // into the working policy or run CheckForChanges during construction.
            _pinRequireSpecialChars = PlatformService.ActivePolicy.PINRequiredSpecialCharacter;
            _pinRequireNumbers = PlatformService.ActivePolicy.PINRequiredNumber;
            _pinRequireUppercase = PlatformService.ActivePolicy.PINRequiredUppercaseCharacter;
            _pinRequireLowercase = PlatformService.ActivePolicy.PINRequiredLowercaseCharacter;
            // The labels are filled before the merge check, so they show numbers in both modes.
            UpdateNumaricLabels();
            // In merge mode only the displayed values are refreshed. The can-change flags and the
            // numeric bounds are never computed, so they keep their default values.
            if (_policyMergeMode)
            {
                return;
            }
            //Can change or not
            CanChangeAppLockMode = true;
            DoesPolicySupportsBioChange = true;
            CanChangePinMustIncludeNumbers = true;
            CanChangePinMustIncludeCapsLetters = true;
            CanChangePinMustIncludeLowLetters = true;
            CanChangePinMustIncludeSpecialChars = true;
            if (PlatformService.ActivePolicy.AppLockRequiredList != null)
            {
                // The app lock toggle stays editable only when at most one account enforces it and
                // that account is the local policy. Any other enforcing account locks the toggle.
                CanChangeAppLockMode = (PlatformService.ActivePolicy.AppLockRequiredList.Count < 2
                                        && (PlatformService.ActivePolicy.AppLockRequiredList.All(i =>
                                            i == "Local DNA Policy")));
            }
            if (PlatformService.ActivePolicy.EnforceLocalAuthList != null)
            {
                // Example: an empty list or one holding only the local name gives true. A list
                // holding any other account, or two entries, gives false.
                DoesPolicySupportsBioChange = (PlatformService.ActivePolicy.EnforceLocalAuthList.Count < 2
                                              && (PlatformService.ActivePolicy.EnforceLocalAuthList.All(i =>
                                                  i == "Local DNA Policy")));
            }
            if (PlatformService.ActivePolicy.PINNumbersList != null)
            {
                CanChangePinMustIncludeNumbers = (PlatformService.ActivePolicy.PINNumbersList.Count < 2
                                                  && (PlatformService.ActivePolicy.PINNumbersList.All(i =>
                                                      i == "Local DNA Policy")));
            }
            if (PlatformService.ActivePolicy.PINUppercaseList != null)
            {
                CanChangePinMustIncludeCapsLetters = (PlatformService.ActivePolicy.PINUppercaseList.Count < 2
                                                   && (PlatformService.ActivePolicy.PINUppercaseList.All(i =>
                                                       i == "Local DNA Policy")));
            }
            if (PlatformService.ActivePolicy.PINLowercaseList != null)
            {
                CanChangePinMustIncludeLowLetters = (PlatformService.ActivePolicy.PINLowercaseList.Count < 2
                                                     && (PlatformService.ActivePolicy.PINLowercaseList.All(i =>
                                                         i == "Local DNA Policy")));
            }
            if (PlatformService.ActivePolicy.PINSpecialCharactorList != null)
            {
                CanChangePinMustIncludeSpecialChars = (PlatformService.ActivePolicy.PINSpecialCharactorList.Count < 2
                                                     && (PlatformService.ActivePolicy.PINSpecialCharactorList.All(i =>
                                                         i == "Local DNA Policy")));
            }

            // The minimum PIN length allowed is the largest length demanded by any account other
            // than the local policy, because every enforcing account must be satisfied at once.
            // For example, with enforced lengths 4 and 6 and a local entry of 8, the floor is 6.
            // With no list, an empty list or only the local entry, the floor is 1.
            if (PlatformService.ActivePolicy.PINLengthList != null
                && PlatformService.ActivePolicy.PINLengthList.Count > 0
                && !PlatformService.ActivePolicy.PINLengthList.All(i => i.Id == LocalPolicyId))
            {
                _lowestPinLengthPossible = PlatformService.ActivePolicy.PINLengthList
                    .Where(i => i.Id != LocalPolicyId)
                    .Max(i => i.Number);
            }
            else
            {
                _lowestPinLengthPossible = 1;
            }

            // The maximum sequence length allowed is the smallest value demanded by any non-local
            // account, because the strictest account wins. The local entry is left out so the user
            // can still loosen a value they set themselves. With no such account the ceiling is
            // int.MaxValue, which means no ceiling.
            if (PlatformService.ActivePolicy.PINSeqList != null
                && PlatformService.ActivePolicy.PINSeqList.Count > 0 &&
                !PlatformService.ActivePolicy.PINSeqList.All(i => i.Id == LocalPolicyId))
            {
                _heighestPinSeqPossible = PlatformService.ActivePolicy.PINSeqList
                    .Where(i => i.Id != LocalPolicyId)
                    .Min(i => i.Number);
            }
            else
            {
                _heighestPinSeqPossible = int.MaxValue;
            }

            // Adjacent pairs use the same rule as sequence length: the smallest value demanded by
            // the non-local accounts. Example: demands of 3 and 2 give a ceiling of 2.
            if (PlatformService.ActivePolicy.PINMaxPairsList != null
                && PlatformService.ActivePolicy.PINMaxPairsList.Count > 0
                && !PlatformService.ActivePolicy.PINMaxPairsList.All(i => i.Id == LocalPolicyId))
            {
                _heighestPinPairsPossible = PlatformService.ActivePolicy.PINMaxPairsList
                    .Where(i => i.Id != LocalPolicyId)
                    .Min(i => i.Number);
            }
            else
            {
                _heighestPinPairsPossible = int.MaxValue;
            }

            // Idle lock time is a ceiling. Example: accounts demanding 10 and 15 minutes allow at
            // most 10.
            if (PlatformService.ActivePolicy.AppIdleLockTimeList != null
                && PlatformService.ActivePolicy.AppIdleLockTimeList.Count > 0
                && !PlatformService.ActivePolicy.AppIdleLockTimeList.All(i => i.Id == LocalPolicyId))
            {
                _heighestIdleTimePossible = PlatformService.ActivePolicy.AppIdleLockTimeList
                    .Where(i => i.Id != LocalPolicyId)
                    .Min(i => i.Number);
            }
            else
            {
                _heighestIdleTimePossible = int.MaxValue;
            }

            // PIN retries are a ceiling as well, taken as the smallest retry count any non-local
            // account allows.
            if (PlatformService.ActivePolicy.MaxPINTriesForLockList != null
                && PlatformService.ActivePolicy.MaxPINTriesForLockList.Count > 0
                && !PlatformService.ActivePolicy.MaxPINTriesForLockList.All(i => i.Id == LocalPolicyId))
            {
                _heighestPinTriesPossible = PlatformService.ActivePolicy.MaxPINTriesForLockList
                    .Where(i => i.Id != LocalPolicyId)
                    .Min(i => i.Number);
            }
            else
            {
                _heighestPinTriesPossible = int.MaxValue;
            }
            // Lockout time is a lower bound and is computed with Max over the non-local entries,
            // so the largest demanded lockout becomes the floor. With no enforcing account the
            // floor is 0.
            if (PlatformService.ActivePolicy.PinLockoutTimeList != null
                && PlatformService.ActivePolicy.PinLockoutTimeList.Count > 0
                && !PlatformService.ActivePolicy.PinLockoutTimeList.All(i => i.Id == LocalPolicyId))
            {
                _lowestPinLockoutPossible = PlatformService.ActivePolicy.PinLockoutTimeList
                    .Where(i => i.Id != LocalPolicyId)
                    .Max(i => i.Number);
            }
            else
            {
                _lowestPinLockoutPossible = 0;
            }

            // These lines read Count without a null check, unlike the checks above. They assume
            // every enforcement list on the active policy is non-null whenever the view model is
            // built.
            AppIdleLockTimePolicyVisible = PlatformService.ActivePolicy.AppIdleLockTimeList.Count > 0;
            AppPinTriesPolicyVisible = PlatformService.ActivePolicy.MaxPINTriesForLockList.Count > 0;
            AppPinLockoutPolicyVisible = PlatformService.ActivePolicy.PinLockoutTimeList.Count > 0;
            AppMaxPairsPolicyVisible = PlatformService.ActivePolicy.PINMaxPairsList.Count > 0;
            AppMaxSequenceTimePolicyVisible = PlatformService.ActivePolicy.PINSeqList.Count > 0;
            AppPinLengthPolicyVisible = PlatformService.ActivePolicy.PINLengthList.Count > 0;

            // The save button starts hidden, since the working policy has not been edited yet.
            SaveChangeVisible = false;
        }

        private void UpdateNumaricLabels()
        {
            // Every label is rebuilt from the working policy. The Check methods write the same
            // formats for the one field they change.
            PinMaxSeqText = $"{TextProvider.GetValue("max_seq_length")} ({_activePolicy.MaxSequentialLength})";
            PinMaxPairsText = $"{TextProvider.GetValue("max_similar_adj_length")} ({_activePolicy.MaxSimilarPairs})";
            PinMinLengthText = $"{TextProvider.GetValue("minimum_password_length")} ({_activePolicy.PinLength})";
            AppIdleTime = $"{TextProvider.GetValue("app_idle_time")} ({_activePolicy.AppIdleLockTimeMinutes} mins)";
            MaxPinRetries = $"{TextProvider.GetValue("max_password_retries")} ({_activePolicy.MaxPINTriesForLock})";
            PinLockoutTime = $"{TextProvider.GetValue("password_lockout_time")} ({_activePolicy.PinLockoutTimeMinutes} mins)";
        }
        /// <summary>
        /// Update polcies that changed
        /// </summary>
        /// <param name="pinChanged">has pin changed in current operation</param>
        /// <returns></returns>
        private async Task UpdatePolicyAsyncUI(bool pinChanged)
        {

            // Nothing is saved in merge mode or when no local policy was loaded. This includes the
            // case where LoadSettingsAsyncUI has not run yet.
            if (_policyMergeMode || _localPolicy == null)
            {
                return;
            }
            // anythingChanged decides whether anything is written at all. newCheckRequired marks
            // changes that can make the current PIN fail the new rules.
            var anythingChanged = false;
            var newCheckRequired = false;
            //local policy changes
            if (PlatformService.ActivePolicy.EnforceLocalAuth != AppBiometricEnabled)
            {
                // Lock and biometric state are compared with the toggles, not the working policy,
                // because those toggles do not write into it. The new state goes into both
                // policies, and the local name is added to or removed from the enforcing list at
                // most once.
                _localPolicy.EnforceLocalAuth = AppBiometricEnabled;
                _activePolicy.EnforceLocalAuth = AppBiometricEnabled;
                if (AppBiometricEnabled)
                {
                    if (_activePolicy.EnforceLocalAuthList.All(i => i != LocalPolicyName))
                    {
                        _activePolicy.EnforceLocalAuthList.Add(LocalPolicyName);
                    }
                }
                else
                {
                    if (_activePolicy.EnforceLocalAuthList.Any(i => i == LocalPolicyName))
                    {
                        _activePolicy.EnforceLocalAuthList.Remove(LocalPolicyName);
                    }
                }
                anythingChanged = true;
            }
            if (PlatformService.ActivePolicy.LockAppRequired != AppLockedEnabled)
            {
                // Same handling as biometrics: the lock flag goes into both policies, and the
                // local name follows it in AppLockRequiredList.
                _localPolicy.LockAppRequired = AppLockedEnabled;
                _activePolicy.LockAppRequired = AppLockedEnabled;
                if (AppLockedEnabled)
                {
                    if (_activePolicy.AppLockRequiredList.All(i => i != LocalPolicyName))
                    {
                        _activePolicy.AppLockRequiredList.Add(LocalPolicyName);
                    }
                }
                else
                {
                    if (_activePolicy.AppLockRequiredList.Any(i => i == LocalPolicyName))
                    {
                        _activePolicy.AppLockRequiredList.Remove(LocalPolicyName);
                    }
                }
                anythingChanged = true;
            }
            if (PlatformService.ActivePolicy.PINRequiredNumber != _activePolicy.PINRequiredNumber)
            {
                // The four requirement toggles already wrote into the working policy, so here only
                // the local policy and the enforcing list are updated. Turning a requirement on
                // needs a new PIN check, and turning it off does not.
                _localPolicy.PINRequiredNumber = PinRequireNumbers;
                if (PinRequireNumbers)
                {
                    newCheckRequired = true;
                    if ((_activePolicy.PINNumbersList.All(i => i != LocalPolicyName)))
                    {
                        _activePolicy.PINNumbersList.Add(LocalPolicyName);
                    }
                }
                else
                {
                    if ((_activePolicy.PINNumbersList.Any(i => i == LocalPolicyName)))
                    {
                        _activePolicy.PINNumbersList.Remove(LocalPolicyName);
                    }
                }
                anythingChanged = true;
            }
            if (PlatformService.ActivePolicy.PINRequiredLowercaseCharacter != _activePolicy.PINRequiredLowercaseCharacter)
            {
                _localPolicy.PINRequiredLowercaseCharacter = PinRequireLowercase;
                if (PinRequireLowercase)
                {
                    newCheckRequired = true;
                    if ((_activePolicy.PINLowercaseList.All(i => i != LocalPolicyName)))
                    {
                        _activePolicy.PINLowercaseList.Add(LocalPolicyName);
                    }
                }
                else
                {
                    if ((_activePolicy.PINLowercaseList.Any(i => i == LocalPolicyName)))
                    {
                        _activePolicy.PINLowercaseList.Remove(LocalPolicyName);
                    }
                }
                anythingChanged = true;
            }
            if (PlatformService.ActivePolicy.PINRequiredUppercaseCharacter != _activePolicy.PINRequiredUppercaseCharacter)
            {
                _localPolicy.PINRequiredUppercaseCharacter = PinRequireUppercase;
                if (PinRequireUppercase)
                {
                    newCheckRequired = true;
                    if ((_activePolicy.PINUppercaseList.All(i => i != LocalPolicyName)))
                    {
                        _activePolicy.PINUppercaseList.Add(LocalPolicyName);
                    }
                }
                else
                {
                    if ((_activePolicy.PINUppercaseList.Any(i => i == LocalPolicyName)))
                    {
                        _activePolicy.PINUppercaseList.Remove(LocalPolicyName);
                    }
                }
                anythingChanged = true;
            }
            if (PlatformService.ActivePolicy.PINRequiredSpecialCharacter != _activePolicy.PINRequiredSpecialCharacter)
            {
                _localPolicy.PINRequiredSpecialCharacter = PinRequireSpecialChars;
                if (PinRequireSpecialChars)
                {
                    newCheckRequired = true;
                    if ((_activePolicy.PINSpecialCharactorList.All(i => i != LocalPolicyName)))
                    {
                        _activePolicy.PINSpecialCharactorList.Add(LocalPolicyName);
                    }
                }
                else
                {
                    if ((_activePolicy.PINSpecialCharactorList.Any(i => i == LocalPolicyName)))
                    {
                        _activePolicy.PINSpecialCharactorList.Remove(LocalPolicyName);
                    }
                }
                anythingChanged = true;
            }
            if (PlatformService.ActivePolicy.PinLength != _activePolicy.PinLength)
            {
                // Length, sequence and pair changes need a new PIN check. The local entry in the
                // numeric list is updated only when it is already there, never added.
                _localPolicy.PinLength = _activePolicy.PinLength;
                newCheckRequired = true;
                // Single throws if the local policy id appears more than once in a list. Each list
                // is expected to hold at most one local entry.
                if (_activePolicy.PINLengthList.Any(i => i.Id == LocalPolicyId))
                {
                    _activePolicy.PINLengthList
                        .Single(i => i.Id == LocalPolicyId).Number = _activePolicy.PinLength;
                }
                anythingChanged = true;
            }
            if (PlatformService.ActivePolicy.MaxSequentialLength != _activePolicy.MaxSequentialLength)
            {
                _localPolicy.MaxSequentialLength = _activePolicy.MaxSequentialLength;
                newCheckRequired = true;
                if (_activePolicy.PINSeqList.Any(i => i.Id == LocalPolicyId))
                {
                    _activePolicy.PINSeqList
                        .Single(i => i.Id == LocalPolicyId).Number = _activePolicy.MaxSequentialLength;
                }
                anythingChanged = true;
            }
            if (PlatformService.ActivePolicy.MaxSimilarPairs != _activePolicy.MaxSimilarPairs)
            {
                _localPolicy.MaxSimilarPairs = _activePolicy.MaxSimilarPairs;
                newCheckRequired = true;
                if (_activePolicy.PINMaxPairsList.Any(i => i.Id == LocalPolicyId))
                {
                    _activePolicy.PINMaxPairsList
                        .Single(i => i.Id == LocalPolicyId).Number = _activePolicy.MaxSimilarPairs;
                }
                anythingChanged = true;
            }
            if (PlatformService.ActivePolicy.AppIdleLockTimeMinutes != _activePolicy.AppIdleLockTimeMinutes)
            {
                // Idle time, retries and lockout do not affect the PIN's content, so their changes
                // never set newCheckRequired and are saved right away.
                _localPolicy.AppIdleLockTimeMinutes = _activePolicy.AppIdleLockTimeMinutes;
                if (_activePolicy.AppIdleLockTimeList.Any(i => i.Id == LocalPolicyId))
                {
                    _activePolicy.AppIdleLockTimeList
                        .Single(i => i.Id == LocalPolicyId).Number =
                        _activePolicy.AppIdleLockTimeMinutes;
                }
                anythingChanged = true;
            }
            if (PlatformService.ActivePolicy.MaxPINTriesForLock != _activePolicy.MaxPINTriesForLock)
            {
                _localPolicy.MaxPINTriesForLock = _activePolicy.MaxPINTriesForLock;
                if (_activePolicy.MaxPINTriesForLockList.Any(i => i.Id == LocalPolicyId))
                {
                    _activePolicy.MaxPINTriesForLockList
                        .Single(i => i.Id == LocalPolicyId).Number =
                        _activePolicy.MaxPINTriesForLock;
                }
                anythingChanged = true;
            }
            if (PlatformService.ActivePolicy.PinLockoutTimeMinutes != _activePolicy.PinLockoutTimeMinutes)
            {
                _localPolicy.PinLockoutTimeMinutes = _activePolicy.PinLockoutTimeMinutes;
                if (_activePolicy.PinLockoutTimeList.Any(i => i.Id == LocalPolicyId))
                {
                    _activePolicy.PinLockoutTimeList
                        .Single(i => i.Id == LocalPolicyId).Number =
                        _activePolicy.PinLockoutTimeMinutes;
                }
                anythingChanged = true;
            }

            // Example: if the card values were changed and then changed back, nothing differs and
            // the save button is simply hidden.
            if (!anythingChanged)
            {
                //nothing to do
                SaveChangeVisible = false;
                return;
            }

            // A stricter PIN rule that has not yet been met by a new PIN is not saved. Instead the
            // user is sent to change the PIN, and the save runs afterwards through
            // ChangeLockSettingsInAppAsyncUI with pinChanged set to true.
            if ((newCheckRequired) && !(pinChanged))
            {
                CreatePinValidationObject();
                ShowPinCardForUpdatePin();
            }
            else
            {
                // The working policy is saved as the active one and the local policy as the local
                // one, both as JSON, in one call.
                if (!await _localDatabaseService.UpdateLocalAndActivePolicies(
                    JsonConvert.SerializeObject(_activePolicy),
                    JsonConvert.SerializeObject(_localPolicy)).ConfigureAwait(true))
                {
                    // On failure the platform policy is left as it was, so the save button and the
                    // differences stay for another try.
                    LoggerService.Error(Tag, "couldn't save local policy update");
                    return;
                }
                // After a successful save the platform receives a copy, so later edits on this
                // page do not change the saved policy until the next save.
                PlatformService.ActivePolicy = _activePolicy.GetActivePolicyCopy();
                // After the platform policy has been replaced, the comparison finds no differences
                // and hides the button. If the button was hidden already, nothing needs
                // rechecking.
                if (_saveChangeVisible)
                {
                    CheckForChanges();
                }
            }

        }

        /// <summary>
        /// get data value from user entered editor content.
        /// </summary>
        /// <returns>number value</returns>
        private int GetNumberValue()
        {
            // A non-number gives -1, which every Check method treats as a rejection. A negative
            // number the user types is also rejected, without the invalid-value message.
            if (int.TryParse(NumberChangeValue, out var value))
            {
                return value;
            }
            ErrorMessage = TextProvider.GetValue("invalid_value");
            return -1;
        }
        /// <summary>
        /// check and validate Max idle time before lock for application
        /// </summary>
        /// <returns></returns>
        private bool CheckMaxIdleLockTime()
        {
            // A non-number or negative input stops here. GetNumberValue sets the message only for
            // a non-number.
            var number = GetNumberValue();
            if (number < 0)
            {
                return false;
            }
            // Example: with a ceiling of 10, typing 12 is rejected and 10 is accepted.
            if (number > _heighestIdleTimePossible)
            {
                ErrorMessage = $"value cannot be higher than {_heighestIdleTimePossible}. For more details please check accounts enforcing this value";
                return false;
            }
            // When the bound is int.MaxValue, meaning no enforcing account, the test is still
            // greater than 0, so 0 is always rejected.
            if (_heighestIdleTimePossible > 0 && number == 0)
            {
                ErrorMessage = "0 means not to use this feature. But one or more account already demanding this value and threfore it cannot be 0";
                return false;
            }
            // Only the working policy and its label change. Saving waits for SaveChangesCommand,
            // and the card's close action shows the save button.
            _activePolicy.AppIdleLockTimeMinutes = number;
            AppIdleTime = $"{TextProvider.GetValue("app_idle_time")} ({_activePolicy.AppIdleLockTimeMinutes} mins)";
            return true;
        }
        /// <summary>
        /// check and validate max pin tries for app lock
        /// </summary>
        /// <returns></returns>
        private bool CheckMaxPinTries()
        {
            // Same checks as idle time, against the retry ceiling.
            var number = GetNumberValue();
            if (number < 0)
            {
                return false;
            }
            // Example: with enforced retry counts of 5 and 3, the ceiling is 3, so 4 is rejected.
            if (number > _heighestPinTriesPossible)
            {
                ErrorMessage = $"value cannot be higher than {_heighestPinTriesPossible}. For more details please check accounts enforcing this value";
                return false;
            }
            if (_heighestPinTriesPossible > 0 && number == 0)
            {
                ErrorMessage = "0 means not to use this feature. But one or more account already demanding this value and threfore it cannot be 0";
                return false;
            }
            // The accepted count goes into the working policy only, and the label is rebuilt in
            // the same format as UpdateNumaricLabels.
            _activePolicy.MaxPINTriesForLock = number;
            MaxPinRetries = $"{TextProvider.GetValue("max_password_retries")} ({_activePolicy.MaxPINTriesForLock})";
            return true;
        }
        /// <summary>
        /// check and validate min pin lockout time for app
        /// </summary>
        /// <returns></returns>
        private bool CheckMinPinLockoutTime()
        {
            // Lockout time is a floor, so the bound test below is reversed compared with the
            // ceiling fields.
            var number = GetNumberValue();
            if (number < 0)
            {
                return false;
            }
            // Lockout and length are floors, so a value below the strictest demand fails. A floor
            // of 0 or 1 still lets the user type the smallest allowed value.
            if (number < _lowestPinLockoutPossible)
            {
                ErrorMessage = $"value cannot be lower than {_lowestPinLockoutPossible}. For more details please check accounts enforcing this value";
                return false;
            }
            if (_lowestPinLockoutPossible > 0 && number == 0)
            {
                ErrorMessage = "0 means not to use this feature. But one or more account already demanding this value and threfore it cannot be 0";
                return false;
            }
            // Example: with a floor of 5 minutes, typing 3 is rejected and 5 or 8 is written here.
            _activePolicy.PinLockoutTimeMinutes = number;
            PinLockoutTime = $"{TextProvider.GetValue("password_lockout_time")} ({_activePolicy.PinLockoutTimeMinutes} mins)";
            return true;
        }
        /// <summary>
        /// check and validate min pin length
        /// </summary>
        /// <returns></returns>
        private bool CheckMinPinLength()
        {
            // Minimum length is also a floor. Example: accounts demanding 4 and 6 give a floor of
            // 6, so typing 5 is rejected.
            var number = GetNumberValue();
            if (number < 0)
            {
                return false;
            }
            // With no enforcing account the floor is 1, so 0 fails here instead of in the zero
            // check below.
            if (number < _lowestPinLengthPossible)
            {
                ErrorMessage = $"value cannot be lower than {_lowestPinLengthPossible}. For more details please check accounts enforcing this value";
                return false;
            }
            if (_lowestPinLengthPossible > 0 && number == 0)
            {
                ErrorMessage = "0 means not to use this feature. But one or more account already demanding this value and threfore it cannot be 0";
                return false;
            }
            // Changing the length sets newCheckRequired when saved, so the user must then set a
            // PIN that meets it.
            _activePolicy.PinLength = number;
            PinMinLengthText = $"{TextProvider.GetValue("minimum_password_length")} ({_activePolicy.PinLength})";
            return true;
        }
        /// <summary>
        /// check and validate max pin pairs
        /// </summary>
        /// <returns></returns>
        private bool CheckMaxPinPairs()
        {
            // Same checks as the other ceilings, against the adjacent-pair ceiling.
            var number = GetNumberValue();
            if (number < 0)
            {
                return false;
            }
            // Example: with a ceiling of 2, typing 3 is rejected.
            if (number > _heighestPinPairsPossible)
            {
                ErrorMessage = $"value cannot be higher than {_heighestPinPairsPossible}. For more details please check accounts enforcing this value";
                return false;
            }
            if (_heighestPinPairsPossible > 0 && number == 0)
            {
                ErrorMessage = "0 means not to use this feature. But one or more account already demanding this value and threfore it cannot be 0";
                return false;
            }
            // An accepted value goes into the working policy and its label. The save later asks
            // for a new PIN, since pairs set newCheckRequired.
            _activePolicy.MaxSimilarPairs = number;
            PinMaxPairsText = $"{TextProvider.GetValue("max_similar_adj_length")} ({_activePolicy.MaxSimilarPairs})";
            return true;
        }
        /// <summary>
        /// check and validate max pin sequence
        /// </summary>
        /// <returns></returns>
        private bool CheckMaxPinSequence()
        {
            // Same checks as the other ceilings, against the sequence ceiling.
            var number = GetNumberValue();
            if (number < 0)
            {
                return false;
            }
            // Example: with accounts demanding 4 and 3, the ceiling is 3, so typing 4 is rejected.
            if (number > _heighestPinSeqPossible)
            {
                ErrorMessage = $"value cannot be higher than {_heighestPinSeqPossible}. For more details please check accounts enforcing this value";
                return false;
            }
            if (_heighestPinSeqPossible > 0 && number == 0)
            {
                ErrorMessage = "0 means not to use this feature. But one or more account already demanding this value and threfore it cannot be 0";
                return false;
            }
            // An accepted value updates the working policy and its label. Saving it later asks for
            // a new PIN as well.
            _activePolicy.MaxSequentialLength = number;
            PinMaxSeqText = $"{TextProvider.GetValue("max_seq_length")} ({_activePolicy.MaxSequentialLength})";
            return true;
        }
        /// <summary>
        /// Check for changes in policy
        /// </summary>
        private void CheckForChanges()
        {
            // Merge mode never shows the save button, since saving is skipped in that mode.
            if (_policyMergeMode)
            {
                return;
            }
            // Only the fields the user can edit are compared, and the enforcing-account lists are
            // ignored, so the save button shows only for real value changes.
            SaveChangeVisible = (_activePolicy.LockAppRequired != PlatformService.ActivePolicy.LockAppRequired ||
                                 _activePolicy.EnforceLocalAuth != PlatformService.ActivePolicy.EnforceLocalAuth ||
                                 _activePolicy.AppIdleLockTimeMinutes != PlatformService.ActivePolicy.AppIdleLockTimeMinutes ||
                                 _activePolicy.MaxPINTriesForLock != PlatformService.ActivePolicy.MaxPINTriesForLock ||
                                 _activePolicy.MaxSequentialLength != PlatformService.ActivePolicy.MaxSequentialLength ||
                                 _activePolicy.MaxSimilarPairs != PlatformService.ActivePolicy.MaxSimilarPairs ||
                                 _activePolicy.PinLength != PlatformService.ActivePolicy.PinLength ||
                                 _activePolicy.PinLockoutTimeMinutes != PlatformService.ActivePolicy.PinLockoutTimeMinutes ||
                                 _activePolicy.PINRequiredLowercaseCharacter != PlatformService.ActivePolicy.PINRequiredLowercaseCharacter ||
                                 _activePolicy.PINRequiredNumber != PlatformService.ActivePolicy.PINRequiredNumber ||
                                 _activePolicy.PINRequiredSpecialCharacter != PlatformService.ActivePolicy.PINRequiredSpecialCharacter ||
                                 _activePolicy.PINRequiredUppercaseCharacter != PlatformService.ActivePolicy.PINRequiredUppercaseCharacter);
        }
    }
}
