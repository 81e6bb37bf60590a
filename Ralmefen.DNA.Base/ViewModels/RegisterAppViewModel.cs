/*
 * Runs first-run app registration. The user can set a PIN, add biometric unlock, or continue
 * without a lock, and the choice is saved before the app moves to the master view. CompleteLogin
 * creates a fresh random main key and has the key service wrap it, using the PIN when one is
 * given. It loads the key into the encryption service and tests it by encrypting a fixed marker.
 * The wrapped key, the marker ciphertext and the login type are then stored as key-value pairs.
 * Init decides whether biometrics are offered, so it must run before any PIN is created.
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
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base.ViewModels
{
    public class RegisterAppViewModel : BaseViewModel
    {
        /// <summary>
        /// Set only in Init, and only on iOS or Android; on other platforms it stays false, so the
        /// biometric offer after creating a PIN is skipped.
        /// </summary>
        private bool _canSupportBiometric;

        private bool _createPinEnabled;

        private bool _showBiometricButton;

        private string _bioMetricName;

        private ValidatableObject _pin;

        private ValidatableObject _confirmPin;

        private string _bioLoginMessage;

        private readonly ILocalDatabaseService _localDatabaseService;
        private readonly ILocalAuthenticateService _localAuthenticateService;
        private readonly IEncryptionService _encriptionService;
        private readonly IEncryptionKeyService _encriptionKeyService;

        public bool CreatePinEnabled
        {
            get => _createPinEnabled;
            set
            {
                _createPinEnabled = value;
                OnPropertyChanged("CreatePinEnabled");
            }
        }
        public bool ShowBiometricButton
        {
            get => _showBiometricButton;
            set
            {
                _showBiometricButton = value;
                OnPropertyChanged("ShowBiometricButton");
            }
        }

        public string BioMetricName
        {
            get => _bioMetricName;
            set
            {
                _bioMetricName = value;
                OnPropertyChanged("BioMetricName");
            }
        }

        public ValidatableObject Pin
        {
            get => _pin;
            set
            {
                _pin = value;
                OnPropertyChanged("Pin");
            }
        }

        public ValidatableObject ConfirmPin
        {
            get => _confirmPin;
            set
            {
                _confirmPin = value;
                OnPropertyChanged("ConfirmPin");
            }
        }

        public string BioLoginMessage
        {
            get => _bioLoginMessage;
            set
            {
                _bioLoginMessage = value;
                OnPropertyChanged("BioLoginMessage");
            }
        }

        public ICommand CancelPinCommand { get; private set; }
        public ICommand CreatePinCommand { get; private set; }
        public ICommand PinValidationCommand { get; private set; }
        public ICommand ConfirmPinValidationCommand { get; private set; }
        public ICommand BiometricLoginCommand { get; private set; }
        public ICommand ContinueWithoutPinCommand { get; private set; }
        public ICommand ContinueToAppCommand { get; private set; }
        public ICommand OpenRalmefenWebCommand { get; private set; }

        /// <summary>
        /// Init calls this without checking it, so the view must assign it before calling Init.
        /// </summary>
        public Action FocusPinCallback { get; set; }
        public string AppVersionString { get; set; }
        public RegisterAppViewModel(ILoggerService loggerService,
            IPlatformService platformService,
            IAppStyles appStyles,
            ILocalDatabaseService localDatabaseService,
            IEncryptionService encriptionService,
            IEncryptionKeyService encryptionKeyService,
            ILocalAuthenticateService localAuthenticateService,
            IDeviceService deviceService) : base(loggerService,
                                                 appStyles,
                                                 platformService,
                                                 "RegisterAppLoginVM")
        {
            _localDatabaseService = localDatabaseService;
            _localAuthenticateService = localAuthenticateService;
            _encriptionService = encriptionService;
            _encriptionKeyService = encryptionKeyService;

            AppVersionString = deviceService.GetAppVersion();

            CancelPinCommand = new ActionCommand(() =>
            {

            });

            CreatePinCommand = new ActionCommand(async () =>
            {
                await CreatePin();
            });

            Pin = new ValidatableObject
            {
                Value = ""
            };

            // The rule is built with 4, and its message inserts the same number through the
            // localized format string.
            Pin.Validations.Add(new PinValidationRule(4)
            {
                ValidationMessage = string.Format(TextProvider.GetValue("valid_length_error"), 4)
            });

            ConfirmPin = new ValidatableObject()
            {
                Value = ""
            };

            // The delegate reads Pin.Value each time validation runs, so the confirm field is
            // compared against the current PIN, not the value captured at construction.
            ConfirmPin.Validations.Add(new ConfirmPinValidationRule(() => Pin.Value)
            {
                ValidationMessage = TextProvider.GetValue("confirm_password_validation_error")
            });

            // The create button starts disabled and is switched on only by the two validation
            // commands once both fields pass.
            CreatePinEnabled = false;

            // Each validation command checks only its own field, but enablement uses both IsValid
            // flags, so the other field's flag stays as of its last check.
            PinValidationCommand = new ActionCommand(() =>
            {
                Pin.Validate();
                ErrorMessage = Pin.Errors.FirstOrDefault() ?? "";
                CreatePinEnabled = Pin.IsValid && ConfirmPin.IsValid;
            });

            ConfirmPinValidationCommand = new ActionCommand(() =>
            {
                ConfirmPin.Validate();
                ErrorMessage = ConfirmPin.Errors.FirstOrDefault() ?? "";
                CreatePinEnabled = Pin.IsValid && ConfirmPin.IsValid;
            });

            BiometricLoginCommand = new ActionCommand(() =>
            {
                SetupBiometricLogon();
            });

            // Passes isPin false, so the main key is wrapped with a null PIN, the login type is
            // stored as LOGIN_None and the app lock is turned off.
            ContinueWithoutPinCommand = new ActionCommand(async () =>
            {
                IsBusy = true;
                await CompleteLogin(null, false, false);
            });

            OpenRalmefenWebCommand = new ActionCommand(async () =>
            {
                await PlatformService.OpenInBrowser("http://www.vendor-security.example");
            });

            ContinueToAppCommand = new ActionCommand(() =>
            {
                NavigateToMaster();
            });

            ErrorMessage = "";
        }

        public void Init()
        {
            // Starts as None, so on other platforms no biometric message is set and the check
            // below matches nothing.
            LocalAuthentications localAuthentications = LocalAuthentications.None;

            if(PlatformService.IsIOS() || PlatformService.IsAndroid() )
            {
                localAuthentications = _localAuthenticateService.CanSupportAuthentication();
                _canSupportBiometric = localAuthentications != LocalAuthentications.None;
            }

            // Each supported kind gets its own unlock label; any other value leaves
            // BioLoginMessage unchanged.
            if (localAuthentications == LocalAuthentications.FaceId)
            {
                BioLoginMessage = TextProvider.GetValue("unlock_with") + " Face Id";
            }
            else if (localAuthentications == LocalAuthentications.TouchId)
            {
                BioLoginMessage = TextProvider.GetValue("unlock_with") + " Touch Id";
            }
            else if (localAuthentications == LocalAuthentications.FingerPrint)
            {
                BioLoginMessage = TextProvider.GetValue("unlock_with") + " Fingerprint";
            }
            else if (localAuthentications == LocalAuthentications.Face)
            {
                BioLoginMessage = TextProvider.GetValue("unlock_with") + " Face";
            }

            FocusPinCallback.Invoke();
            IsBusy = false;
        }

        private void SetupBiometricLogon()
        {
            IsBusy = true;
            ErrorMessage = "";
            // The callback runs after the platform prompt. On failure it clears busy and keeps the
            // user on this page. On success it overwrites the stored login type with LOGIN_BOTH.
            // ConfigureAwait(true) resumes on the captured context before navigating.
            _localAuthenticateService.AuthenticateLocally(new Action<bool>(async (result) =>
            {
                if (!result)
                {
                    IsBusy = false;
                    return;
                }

                await _localDatabaseService.AddKeyValuePair("app_login_type_key", "LOGIN_BOTH", 0, false).ConfigureAwait(true);

                NavigateToMaster();
            }));
        }

        /// <summary>
        /// Both fields are validated again even if the button was enabled, Pin first. The first
        /// error of the first failing field is shown, and nothing is stored on failure.
        /// </summary>
        private async Task CreatePin()
        {
            IsBusy = true;
            ErrorMessage = "";
            if (!Pin.Validate())
            {
                ErrorMessage = Pin.Errors.FirstOrDefault() ?? "";
                IsBusy = false;
                return;
            }
            if (!ConfirmPin.Validate())
            {
                ErrorMessage = ConfirmPin.Errors.FirstOrDefault() ?? "";
                IsBusy = false;
                return;
            }

            await CompleteLogin(Pin.Value, true, false);
        }

        /// <summary>
        /// Builds the main key from a GUID string turned into UTF-8 bytes and then Base64. For
        /// example, a 36-character GUID gives 36 bytes, which become 48 Base64 characters. The key
        /// and isBio parameters are not read here; the PIN comes from Pin.Value when isPin is true.
        /// </summary>
        private async Task CompleteLogin(string key, bool isPin, bool isBio)
        {
            var mainKey = Guid.NewGuid().ToString();
             byte[] bytes = System.Text.Encoding.UTF8.GetBytes(mainKey);
            var mainKeyToBeEncrypt = Convert.ToBase64String(bytes);

            var wrappedEncyptionKeyPIN = _encriptionKeyService.EncryptMainKeyRegisterModeOnly(mainKeyToBeEncrypt, isPin ? Pin.Value : null);
            // The key must be set before EncryptString, so the check value is encrypted with the
            // new main key rather than any key set earlier.
            _encriptionService.SetKey(mainKeyToBeEncrypt);

            var encryptCheckValue = _encriptionService.EncryptString("DNACLIENT");
            // A null result means encryption failed. The error is posted on the main thread, and
            // the method returns before anything is stored or any navigation happens.
            if (encryptCheckValue == null)
            {
                PlatformService.BeginInvokeOnMainThread(() =>
                {
                    ErrorMessage = TextProvider.GetValue("failed_to_encrypt_data");
                });
                return;
            }

            // The wrapped key and check value are stored before the branch, so both the PIN and
            // no-PIN paths persist them.
            await _localDatabaseService.AddKeyValuePair("app_login_pin_key", wrappedEncyptionKeyPIN, 0, false);
            await _localDatabaseService.AddKeyValuePair("app_login_encryptcheck_key", encryptCheckValue, 0, false);

            if (isPin)
            {
                // Only the PIN path stores a backup copy of the main key encrypted with the PIN,
                // plus a hash of the PIN, before recording LOGIN_PIN and turning on the app lock.
                var backupKeyToBeEncrypt = _encriptionKeyService.EncryptBackupKeyWithPIN(mainKeyToBeEncrypt, Pin.Value);
                await _localDatabaseService.AddKeyValuePair("app_backup_m_key", backupKeyToBeEncrypt, 0, false);

                var newPinLoginKey = StringCipher.GetHash(Pin.Value);
                await _localDatabaseService.AddKeyValuePair("app_login_encrypted_pin_key", newPinLoginKey, 0, false);
                await _localDatabaseService.AddKeyValuePair("app_login_type_key", "LOGIN_PIN", 0, false);
                PlatformService.AppLockEnabled = true;

                // When biometrics are available the method returns early, and navigation then
                // depends on the dialog. No goes straight to the master view. Yes shows the
                // biometric button and starts biometric setup, which navigates only if
                // authentication succeeds.
                if (_canSupportBiometric)
                {
                    PlatformService.DisplayYesNo(
                     TextProvider.GetValue("try_biometric_logon"),
                     TextProvider.GetValue("can_enable_biometric_logon_as_well"),
                     new Action<bool>((result) =>
                     {
                         if (!result){
                             NavigateToMaster();
                             return;
                         }

                   
                         ShowBiometricButton = true;
                         SetupBiometricLogon();
                     }),
                     "Yes", "No");
                    return;
                }
            }
            else
            {
                // Without a PIN, no backup key or PIN hash is written; only the login type and the
                // app lock flag change.
                await _localDatabaseService.AddKeyValuePair("app_login_type_key", "LOGIN_None", 0, false);

                PlatformService.AppLockEnabled = false;
            }

            NavigateToMaster();
        }

        /// <summary>
        /// Because this is async void, callers cannot await it. Account details are refreshed
        /// first, and only after that finishes does the app navigate to the master view.
        /// </summary>
        private async void NavigateToMaster()
        {
            await PlatformService.UpdateAccountsDetails();
            PlatformService.NavigateToOnUI(typeof(MasterViewModel), null, false);

        }
    }
}
