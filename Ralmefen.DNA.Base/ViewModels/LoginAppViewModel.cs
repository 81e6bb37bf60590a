/*
 * Decides at startup how the app is unlocked and recovers the main encryption key for local data.
 * Init reads the login type and the encrypted values from the local key-value store: with no login
 * type, or with a required value missing, it goes to registration; "LOGIN_None" decrypts or
 * recreates the key without a PIN; "LOGIN_BOTH" shows biometric login and prompts automatically
 * once; any other type shows PIN entry. The PIN path checks the lockout, compares a hash of the
 * entered PIN, decrypts the main key and falls back to the backup key, while the biometric path
 * decrypts with no PIN. Each successful path gives the key to the encryption service and calls
 * NavigateToMaster. Init must run before either login command, since both read the fields it
 * fills.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Common.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;

namespace Ralmefen.DNA.Base.ViewModels
{
    /// <summary>
    /// Login app logic
    /// </summary>
    public class LoginAppViewModel : BaseViewModel
    {
        /// <summary>
        /// Set once biometric decryption of the main key fails; from then on LoginCommand skips the
        /// normal decryption and goes straight to the backup key.
        /// </summary>
        private bool _biometricDecryptionFailed;
        private bool _showBio;
        private bool _showPin;
        private bool _tryAgainVisible;
        private string _bioLoginMessage;
        private bool _bothLoginAvailable;
        private readonly ILoggerService _loggerService;
        private readonly ILocalDatabaseService _localDatabaseService;
        private readonly ILocalAuthenticateService _localAuthenticateService;
        private readonly IEncryptionService _encryptionService;
        private readonly IEncryptionKeyService _encryptionKeyService;
        private readonly IAnalyticsService _analyticsService;


        /// <summary>
        /// Stored hash of the PIN; LoginCommand compares StringCipher.GetHash of the entered PIN
        /// against it.
        /// </summary>
        private string _encryptedPinValue;
        /// <summary>
        /// Encrypted main key from "app_login_pin_key", decrypted with the entered PIN or, by the
        /// biometric path, with a null PIN.
        /// </summary>
        private string _encryptedKeyValue;
        /// <summary>
        /// Backup copy of the main key from "app_backup_m_key", decrypted with the PIN by
        /// TryWithBackupKey.
        /// </summary>
        private string _backupEncryptedKeyValue;
        /// <summary>
        /// Encrypted check value; decrypting it with a candidate main key must give "DNACLIENT" for
        /// TryWithBackupKey to accept that key.
        /// </summary>
        private string _encryptedCheckValue;
        /// <summary>
        /// Static, so every instance shares it: once a biometric prompt has started it stays true
        /// until NavigateToMaster resets it, which stops Init from prompting again when the login
        /// page is created anew.
        /// </summary>
        private static bool _invokedBiomatricAutomatically;
        

        /// <summary>
        /// Binding show biometric login
        /// </summary>
        public bool ShowBio
        {
            get { return _showBio; }
            set
            {
                _showBio = value;
                OnPropertyChanged(nameof(ShowBio));
            }
        }

        /// <summary>
        /// Binding show pin login
        /// </summary>
        public bool ShowPin
        {
            get { return _showPin; }
            set
            {
                _showPin = value;
                OnPropertyChanged(nameof(ShowPin));
            }
        }

        /// <summary>
        /// Biometric try again
        /// </summary>
        public bool TryAgainVisible
        {
            // Hidden while busy even when the flag is set: with _tryAgainVisible true and IsBusy
            // true the getter returns false, which is why UpdateBusyStatus raises this property's
            // change.
            get { return _tryAgainVisible && !IsBusy; }
            set
            {
                _tryAgainVisible = value;
                OnPropertyChanged(nameof(TryAgainVisible));
            }
        }

        /// <summary>
        /// Biometric type
        /// </summary>
        public string BioLoginMessage
        {
            get { return _bioLoginMessage; }
            set
            {
                _bioLoginMessage = value;
                OnPropertyChanged(nameof(BioLoginMessage));
            }
        }

        /// <summary>
        /// Binding app version
        /// </summary>
        public string AppVersionString { get; set; }
        
        /// <summary>
        /// Bind enter pin
        /// </summary>
        public string Pin { get; set; }

        /// <summary>
        /// Check both login
        /// </summary>
        public bool BothLoginAvailable
        {
            // Also false while busy. The setter raises no change notification, so Init and
            // UpdateBusyStatus raise it themselves.
            get { return _bothLoginAvailable && !IsBusy; }
            set { _bothLoginAvailable = value; }
        }

        /// <summary>
        /// Login through pin action
        /// </summary>
        public ICommand LoginCommand { get; private set; }

        /// <summary>
        /// Login through biometric action
        /// </summary>
        public ICommand BiometricLoginCommand { get; private set; }

        /// <summary>
        /// Open Ralmefen website
        /// </summary>
        public ICommand OpenRalmefenWebCommand { get; private set; }

        /// <summary>
        /// Try with pin action
        /// </summary>
        public ICommand TryWithPinCommand { get; private set; }

        /// <summary>
        /// Try with biometric action
        /// </summary>
        public ICommand TryWithBioCommand { get; private set; }

        /// <summary>
        /// Focus callback for pin when biometric fails, which is invked from UI
        /// </summary>
        public Action FocusPinCallback { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="loggerService"></param>
        /// <param name="platformService"></param>
        /// <param name="appStyles"></param>
        /// <param name="localDatabaseService"></param>
        /// <param name="encryptionService"></param>
        /// <param name="encryptionKeyService"></param>
        /// <param name="localAuthenticateService"></param>
        /// <param name="deviceService"></param>
        /// <param name="analyticsService"></param>
        public LoginAppViewModel(ILoggerService loggerService, IPlatformService platformService, IAppStyles appStyles,
            ILocalDatabaseService localDatabaseService, IEncryptionService encryptionService, IEncryptionKeyService encryptionKeyService, ILocalAuthenticateService localAuthenticateService, IDeviceService deviceService, 
            IAnalyticsService analyticsService) : base(loggerService, appStyles, platformService, "StartupVM")
        {
            _loggerService = loggerService;
            _localDatabaseService = localDatabaseService;
            _localAuthenticateService = localAuthenticateService;
            _encryptionService = encryptionService;
            _encryptionKeyService = encryptionKeyService;
            _analyticsService = analyticsService;
            // Drops any key left over from an earlier session, so the encryption service holds no
            // key until one of the login paths sets it.
            _encryptionService.ClearKey(); //clear already added key, if exists
            AppVersionString = deviceService.GetAppVersion();
            // Starts empty, so a submit before anything is typed fails the empty check in
            // LoginCommand; ClearMainKeyAndCreateNewKey also reads this value.
            Pin = "";
            BiometricLoginCommand = new ActionCommand(BiometricLogin);

            // Only switches the view to PIN entry; no authentication runs.
            TryWithPinCommand = new ActionCommand(() =>
            {
                ShowBio = false;
                ShowPin = true;
            });

            // Switches back to the biometric view and starts a biometric attempt straight away.
            TryWithBioCommand = new ActionCommand(() =>
            {
                ShowPin = false;
                ShowBio = true;
                BiometricLogin();
            });
            

            LoginCommand = new ActionCommand(async () =>
            {
                ErrorMessage = "";
                UpdateBusyStatus(true);

                // An empty or null PIN is rejected before the lockout check and never reaches
                // InvalidLoginPin.
                if (string.IsNullOrEmpty(Pin))
                {
                    ErrorMessage = TextProvider.GetValue("invalid_password");
                    UpdateBusyStatus(false);
                    return;
                }

                // CheckIsLockedForLogin returns true while logins are locked; its callback has
                // already set the message and cleared the busy state, so a locked result only
                // needs to stop here.
                var lockedForMessage = await _encryptionKeyService.CheckIsLockedForLogin((message) =>
                {
                    ErrorMessage = message;
                    UpdateBusyStatus(false);
                });

                if (lockedForMessage)
                {
                    return;
                }
                
                // Only hashes are compared. On a mismatch InvalidLoginPin reports through its
                // callback, which also clears the busy state.
                var pinToCheck = StringCipher.GetHash(Pin);
                
                if (_encryptedPinValue != pinToCheck)
                {
                    await _encryptionKeyService.InvalidLoginPin((message)=> 
                    {
                        ErrorMessage = message;
                        UpdateBusyStatus(false);
                    });

                    return;
                }

                string mainKey;
                // After a biometric decryption failure the primary encrypted key is not tried
                // again and the backup key is used directly.
                if (_biometricDecryptionFailed)
                {
                    mainKey = await TryWithBackupKey(Pin);
                    if (mainKey == null)
                    {
                        return;
                    }
                }
                else
                {
                    // A null result and the marker "key-na" both count as failure and fall back to
                    // the backup key; TryWithBackupKey reports its own errors, so a null from it
                    // just ends the command.
                    mainKey = await _encryptionKeyService.DecryptMainKey(_encryptedKeyValue, Pin, _encryptedCheckValue);
                    if (mainKey == null || mainKey == "key-na")
                    {
                        mainKey = await TryWithBackupKey(Pin);
                        if (mainKey == null)
                        {
                            return;
                        }
                    }
                }
                // The busy state stays on along this successful path while NavigateToMaster moves
                // to the master page.
                _encryptionService.SetKey(mainKey);
                NavigateToMaster();
            });
            OpenRalmefenWebCommand = new ActionCommand(async () => { await PlatformService.OpenInBrowser("http://www.vendor.example"); });
            ErrorMessage = "";
            UpdateBusyStatus(false);
        }

        /// <summary>
        /// Decrypts the backup key with the PIN, then confirms it by decrypting the check value and
        /// expecting "DNACLIENT", the same text ClearMainKeyAndCreateNewKey encrypts. On success it
        /// encrypts the main key again with the PIN and stores it under "app_login_pin_key", so
        /// later PIN logins can decrypt that entry directly. On either failure it shows the
        /// clean-data message on the main thread and returns null.
        /// </summary>
        private async Task<string> TryWithBackupKey(string pin)
        {
            var mainKey = _encryptionKeyService.DecryptBackupKeyWithPIN(_backupEncryptedKeyValue, pin);
            if (string.IsNullOrEmpty(mainKey))
            {
                PlatformService.BeginInvokeOnMainThread(() =>
                {
                    ErrorMessage = TextProvider.GetValue("cannot_decrypt_key_clean_data");
                    UpdateBusyStatus(false);
                });
                // Logs only whether the stored backup value was empty, never the value itself.
                _analyticsService.LogEvent("Backup Key Failed", string.IsNullOrEmpty(_backupEncryptedKeyValue) ? "backup key empty" : "backup key not empty");
                return null;
            }

            // Uses the platform's key size and byte length; any result other than exactly
            // "DNACLIENT" rejects the key.
            var verification = StringCipher.Decrypt(_encryptedCheckValue, mainKey, PlatformService.EncryptionKeySize, PlatformService.EncryptionByteLength);
            if (verification != "DNACLIENT")
            {
                PlatformService.BeginInvokeOnMainThread(() =>
                {
                    ErrorMessage = TextProvider.GetValue("cannot_decrypt_key_clean_data");
                    UpdateBusyStatus(false);
                });
                return null;
            }

            var enc = _encryptionKeyService.EncryptMainKeyRegisterModeOnly(mainKey, pin);
            await _localDatabaseService.AddKeyValuePair("app_login_pin_key", enc);
            return mainKey;
        }

        /// <summary>
        /// Deletes the encrypted data, then stores the new main key encrypted with the current Pin,
        /// plus a check value made by encrypting "DNACLIENT" under the new key. SetKey must come
        /// before EncryptString so the check value is encrypted with the new key. It is called on
        /// the "LOGIN_None" path, where Pin still holds the empty string set in the constructor.
        /// </summary>
        private async Task<bool> ClearMainKeyAndCreateNewKey(string mainKeyToBeEncrypt)
        {
            await _localDatabaseService.DeleteEncryptedData();
            var encryptedMainKeyResult = _encryptionKeyService.EncryptMainKeyRegisterModeOnly(mainKeyToBeEncrypt, Pin);
            _encryptionService.SetKey(mainKeyToBeEncrypt);
            var encryptCheckValue = _encryptionService.EncryptString("DNACLIENT");
            await _localDatabaseService.AddKeyValuePair("app_login_pin_key", encryptedMainKeyResult);
            await _localDatabaseService.AddKeyValuePair("app_login_encryptcheck_key", encryptCheckValue);
            return true;
        }

        /// <summary>
        /// Initialize all data here
        /// </summary>
        /// <returns></returns>
        public async Task Init()
        {
            // The lockout time is passed in seconds: a policy of 5 minutes gives 5 * 60 = 300.
            _encryptionKeyService.Setup(PlatformService.ActivePolicy.MaxPINTriesForLock, PlatformService.ActivePolicy.PinLockoutTimeMinutes * 60);
            var loginType = await _localDatabaseService.GetKeyValueAsync("app_login_type_key");
            // No login type, or a null value, routes to registration before any other value is
            // read.
            if (loginType?.Value == null)
            {
                PlatformService.NavigateToOnUI(typeof(RegisterAppViewModel));
                return;
            }
            var loginPin = await _localDatabaseService.GetKeyValueAsync("app_login_pin_key");
            _encryptedKeyValue = loginPin?.Value;

            var encryptcheckKey = await _localDatabaseService.GetKeyValueAsync("app_login_encryptcheck_key");
            _encryptedCheckValue = encryptcheckKey?.Value;

            var encryptedpinKey = await _localDatabaseService.GetKeyValueAsync("app_login_encrypted_pin_key");
            _encryptedPinValue = encryptedpinKey?.Value;

            var backupKey = await _localDatabaseService.GetKeyValueAsync("app_backup_m_key");
            _backupEncryptedKeyValue = backupKey?.Value;

            // These values are required: the encrypted key and the check value always, and the PIN
            // hash whenever PIN login is possible ("LOGIN_BOTH" or "LOGIN_PIN"). If any is
            // missing, four login keys are removed and registration opens; the backup key entry is
            // not removed here.
            if (string.IsNullOrEmpty(_encryptedKeyValue) || string.IsNullOrEmpty(_encryptedCheckValue) ||
                ((loginType.Value == "LOGIN_BOTH" || loginType.Value == "LOGIN_PIN") && string.IsNullOrEmpty(_encryptedPinValue)))
            {
                await _localDatabaseService.RemoveKeyValuePair("app_login_type_key");
                await _localDatabaseService.RemoveKeyValuePair("app_login_pin_key");
                await _localDatabaseService.RemoveKeyValuePair("app_login_encryptcheck_key");
                await _localDatabaseService.RemoveKeyValuePair("app_login_encrypted_pin_key");
                PlatformService.NavigateToOnUI(typeof(RegisterAppViewModel));
                PlatformService.BeginInvokeOnMainThread(() =>
                {
                    UpdateBusyStatus(false);
                });
                return;
            }

            // "LOGIN_None" unlocks without user input: app lock is turned off and the key is
            // decrypted with a null PIN and the last argument set to true.
            if (loginType.Value == "LOGIN_None")
            {
                PlatformService.AppLockEnabled = false;

                //backward compatibility fix
                var enckey = await _encryptionKeyService.DecryptMainKey(_encryptedKeyValue, null, _encryptedCheckValue, true);
                // If that decryption gives null, a fresh main key is made and stored. Example: a
                // Guid string has 36 characters, which UTF-8 encodes to 36 bytes and Base64 turns
                // into 48 characters.
                if (enckey == null)
                {
                    var bytes = System.Text.Encoding.UTF8.GetBytes(Guid.NewGuid().ToString());
                    var mainKeyToBeEncrypt = Convert.ToBase64String(bytes);
                    var defultCreationResult = await ClearMainKeyAndCreateNewKey(mainKeyToBeEncrypt);
                    if (!defultCreationResult)
                    {
                        throw new InvalidOperationException("Main key failed");
                    }
                    enckey = mainKeyToBeEncrypt;
                }

                _encryptionService.SetKey(enckey);
                NavigateToMaster();
                PlatformService.BeginInvokeOnMainThread(() =>
                {
                    UpdateBusyStatus(false);
                });
                return;
            }

            // Every other login type reaches this point with app lock enabled.
            PlatformService.AppLockEnabled = true;

            if (loginType.Value == "LOGIN_BOTH")
            {
                // The setter raises no notification, so the change is announced separately on the
                // main thread.
                BothLoginAvailable = true;
                PlatformService.BeginInvokeOnMainThread(() =>
                {
                    OnPropertyChanged(nameof(BothLoginAvailable));
                });
            }

            if (loginType.Value == "LOGIN_BOTH")
            {
                // The device's biometric kind picks the label; a kind not listed below leaves
                // BioLoginMessage unchanged.
                var deviceLoginType = _localAuthenticateService.CanSupportAuthentication();
                PlatformService.BeginInvokeOnMainThread(() =>
                {
                    ShowPin = false;
                    ShowBio = true;
                    TryAgainVisible = true;
                    if (deviceLoginType == LocalAuthentications.FaceId)
                    {
                        BioLoginMessage = TextProvider.GetValue("unlock_with") + " Face Id";
                    }
                    else if (deviceLoginType == LocalAuthentications.TouchId)
                    {
                        BioLoginMessage = TextProvider.GetValue("unlock_with") + " Touch Id";
                    }
                    else if (deviceLoginType == LocalAuthentications.FingerPrint)
                    {
                        BioLoginMessage = TextProvider.GetValue("unlock_with") + " Fingerprint";
                    }
                    else if (deviceLoginType == LocalAuthentications.Face)
                    {
                        BioLoginMessage = TextProvider.GetValue("unlock_with") + " Face";
                    }
                });

                //do not call it repeatedly, because, device may reject it
                if (!_invokedBiomatricAutomatically)
                {
                    // The static flag limits the automatic prompt to one per run of the login flow
                    // until a successful login resets it; later attempts come from
                    // BiometricLoginCommand or TryWithBioCommand.
                    PlatformService.BeginInvokeOnMainThread(() =>
                    {
                        BiometricLogin();
                    });
                }
            }
            else
            {
                // Any other type, including "LOGIN_PIN", shows PIN entry. FocusPinCallback is
                // invoked without a null check, so the view must set it before Init reaches this
                // point.
                PlatformService.BeginInvokeOnMainThread(() =>
                {
                    ShowBio = false;
                    ShowPin = true;
                    FocusPinCallback();
                    UpdateBusyStatus(false);
                });
            }
        }

        /// <summary>
        /// Checks the lockout, marks the automatic prompt as used, then asks for local
        /// authentication. If AuthenticateLocally returns false, only the busy state is cleared. On
        /// success the main key is decrypted with no PIN; on a rejected attempt the try-again
        /// option returns.
        /// </summary>
        private async void BiometricLogin()
        {
            var lockedForMessage =await _encryptionKeyService.CheckIsLockedForLogin((message) =>
            {
                ErrorMessage = message;
                UpdateBusyStatus(false);
            });

            if (lockedForMessage)
            {
                return;
            }

            _invokedBiomatricAutomatically = true;
            if (!_localAuthenticateService.AuthenticateLocally(async (result) =>
                {
                    PlatformService.BeginInvokeOnMainThread(() =>
                    {
                        ErrorMessage = "";
                        UpdateBusyStatus(true);
                    });
                    if (result)
                    {
                        // A null PIN asks the key service for the biometric decryption path.
                        var mainKey = await _encryptionKeyService.DecryptMainKey(_encryptedKeyValue, null, _encryptedCheckValue);
                        if (mainKey == null || mainKey== "key-na")
                        {
                            // Recorded so that later PIN logins go straight to the backup key; the
                            // view then switches to PIN entry and hides the both-login and
                            // try-again options.
                            _biometricDecryptionFailed = true;
                            PlatformService.BeginInvokeOnMainThread(() =>
                            {
                                BothLoginAvailable = false;
                                // The field is written directly; UpdateBusyStatus on the next line
                                // raises the TryAgainVisible change.
                                _tryAgainVisible = false;
                                UpdateBusyStatus(false);
                                ShowBio = false;
                                ShowPin = true;
                                FocusPinCallback();
                                DisplayMessage(TextProvider.GetValue("decryption_failed_try_pin"));
                            });
                            return;
                        }
                        _encryptionService.SetKey(mainKey);
                        NavigateToMaster();
                    }
                    else
                    {
                        // A rejected attempt shows try-again again and clears busy, leaving the
                        // user on the biometric view.
                        PlatformService.BeginInvokeOnMainThread(() =>
                        {
                            _tryAgainVisible = true;
                            UpdateBusyStatus(false);
                        });
                    }
                }))
            {
                PlatformService.BeginInvokeOnMainThread(() =>
                {
                    UpdateBusyStatus(false);
                });
            }
        }

        /// <summary>
        /// Also raises changes for TryAgainVisible and BothLoginAvailable, because both getters
        /// depend on IsBusy.
        /// </summary>
        private void UpdateBusyStatus(bool status)
        {
            IsBusy = status;
            OnPropertyChanged(nameof(TryAgainVisible));
            OnPropertyChanged(nameof(BothLoginAvailable));
        }

        /// <summary>
        /// Resets the static prompt flag so the next login screen prompts automatically again,
        /// starts the interaction timer, refreshes account details before opening the master page,
        /// and updates push tokens after navigation. It is async void, so callers do not wait for
        /// it.
        /// </summary>
        private async void NavigateToMaster()
        {
            _invokedBiomatricAutomatically = false;
            PlatformService.SetAppInteractionEventAndTimer();
            await PlatformService.UpdateAccountsDetails();
            PlatformService.NavigateToOnUI(typeof(MasterViewModel));
            await PlatformService.UpdatePushTokens();
        }
    }
}
