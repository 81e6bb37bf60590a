using System;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Utils;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base.Services
{
    /// <summary>
    /// Main algorithm for encrypting/decrypting data.
    /// Generic algorithm that works with pin and with/without password (aka bio auth).
    /// For MaxTries > 0 it verifies how many times the user tried to login and cancels the login process and clears valuable resources if needed.
    /// </summary>
    public abstract class BaseEncryptionKeyService : IEncryptionKeyService
    {
        /// <summary>
        /// Counts failed logins, capped at _maxTries; reloaded from the "app_login_tries" record
        /// before each check or update.
        /// </summary>
        private readonly ILoggerService _loggerService;
        private readonly ILocalDatabaseService _localDatabaseService;
        protected IPlatformService PlatformService { get; private set; }
        private int _loginTriesCount;
        private int _maxTries;
        private int _pinLockoutTimes;

        public BaseEncryptionKeyService(ILoggerService loggerService, ILocalDatabaseService localDatabaseService, IPlatformService platformService)
        {
            _loggerService = loggerService;
            _localDatabaseService = localDatabaseService;
            PlatformService = platformService;
        }

        // These methods must be overridden.
        public abstract string EncryptMainKeyRegisterModeOnly(string mainKeyToBeEncrypted, string pin);

        public abstract string GetDeviceEncryptedValue(string value);
        public abstract string GetDeviceDecryptedValue(string value);

        public abstract void RemoveBiometricKey();

        /// <summary>
        /// Must run before any lock check. Until then _maxTries is 0, which turns off counting and
        /// locking.
        /// </summary>
        public void Setup(int maxTries, int pinLockoutTime)
        {
            _maxTries = maxTries;
            _pinLockoutTimes = pinLockoutTime;
        }

        /// <summary>
        /// This method is called before trying to log into the app
        /// (PIN or password or fingerprint authentication).
        /// If the user performed many login attempts, the app will be locked.
        /// </summary>
        public async Task<bool> CheckIsLockedForLogin(Action<string> showLockMessageCallback)
        {
            // A missing policy or a MaxPINTriesForLock of 0 or less means the app is never
            // reported as locked.
            if (PlatformService.ActivePolicy?.MaxPINTriesForLock > 0)
            {
                if (await CheckIsLockedForLogin())
                {
                    int secondsLeft = 0;

                    // Used when no tries record exists; otherwise it is replaced by the actual
                    // time left.
                    string time = PlatformService.ActivePolicy.PinLockoutTimeDisplay(TextProvider.GetValue("seconds_sim"), TextProvider.GetValue("minutes_sim"));

                    var appLoginTriesKeyValue = await _localDatabaseService.GetKeyValueAsync("app_login_tries");
                    if (appLoginTriesKeyValue != null)
                    {
                        // The stored ticks came from DateTime.Now in SaveLockedDataToDb, so they
                        // are read back as local time.
                        var lastLoginFailTime = new DateTime(appLoginTriesKeyValue.ExpiryTime, DateTimeKind.Local);
                        // Example: expiry 125 seconds from now gives "2 minutes and 5 seconds",
                        // while 60 gives "60 seconds".
                        secondsLeft = (int)(lastLoginFailTime - DateTime.Now).TotalSeconds;

                        // More than one minute left
                        if (secondsLeft > 60)
                        {
                            time = $"{secondsLeft / 60} {TextProvider.GetValue("minutes_sim")} {TextProvider.GetValue("and")} " +
                                   $"{secondsLeft % 60} {TextProvider.GetValue("seconds_sim")}";
                        }
                        else
                        {
                            time = $"{secondsLeft} {TextProvider.GetValue("seconds_sim")}";
                        }
                    }

                    string errorMessage = string.Format(TextProvider.GetValue("app_locked"), time);

                    PlatformService.BeginInvokeOnMainThread(() => showLockMessageCallback(errorMessage));

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// This method is called when the user entered an invalid PIN.
        /// The app will clear the valuable data and lock itself, if the user 
        /// had many failed attempts.
        /// </summary>
        public async Task InvalidLoginPin(Action<string> showLockMessageCallback)
        {
            string errorMessage = null;

            //show error msg with number of invalid trials
            if (PlatformService.ActivePolicy?.MaxPINTriesForLock > 0)
            {
                // This updates _loginTriesCount, which GetLoginTriesLeft reads below, so it must
                // run first.
                bool hasCounterLocked = await UpdateLockTriesAndCheckForLock().ConfigureAwait(true);

                string time = PlatformService.ActivePolicy.PinLockoutTimeDisplay(TextProvider.GetValue("seconds_sim"), TextProvider.GetValue("minutes_sim"));
                if (hasCounterLocked)
                {
                    errorMessage = string.Format(TextProvider.GetValue("app_locked"), time);
                }
                else
                {
                    // Example: _maxTries 5 and a stored count of 2 gives 3 tries left after this
                    // failure.
                    errorMessage = string.Format(TextProvider.GetValue("invalid_pin_and_error_count"), GetLoginTriesLeft(), time);
                }
            }
            else
            {
                errorMessage = TextProvider.GetValue("invalid_pin");
            }

            PlatformService.BeginInvokeOnMainThread(() => showLockMessageCallback(errorMessage));
        }

        /// <summary>
        /// This method is called when the user logs in to the app
        /// by providing the PIN (in non-biometric auth).
        /// </summary>       
        public virtual async Task<string> DecryptMainKey(string encryptedMainKey, string pin, string encryptedCheckValue, bool isNoAuthenticateMode)
        {
            // The key is recovered without the PIN. A correct key is shown only by the check value
            // decrypting to the marker.
            string decryptKey = DecryptMainKeyWithoutPIN(encryptedMainKey);
            string decryptCheckValue = StringCipher.Decrypt(encryptedCheckValue, decryptKey, PlatformService.EncryptionKeySize, PlatformService.EncryptionByteLength);
            if (decryptCheckValue != "DNACLIENT")
            {
                // Null means the check failed. Counting the failure is up to the caller, through
                // InvalidLoginPin.
                return null;
            }

            // Verification passed. Clear valuable data from DB
            await RemoveLockedDataFromDb();

            return decryptKey;
        }

        /// <summary>
        /// This method is called when the user attempts to register and login
        /// (in non-biometric authentication).
        /// The user can register/login by PIN or by password.
        /// </summary>       
        protected string EncryptMainKeyRegisterModeOnlyWithoutPIN(string mainKeyToBeEncrypted)
        {
            return StringCipher.Encrypt(mainKeyToBeEncrypted, AppSettings.HardCodedEncryptionKey, PlatformService.EncryptionKeySize, PlatformService.EncryptionByteLength);
        }

        /// <summary>
        /// This method is called when the user attempts to login from the app
        /// (in non-biometric authentication).
        /// The user can login by PIN or by password.
        /// </summary>       
        protected string DecryptMainKeyWithoutPIN(string mainKeyToBeDecrypted)
        {
            return StringCipher.Decrypt(mainKeyToBeDecrypted, AppSettings.HardCodedEncryptionKey, PlatformService.EncryptionKeySize, PlatformService.EncryptionByteLength);
        }

        /// <summary>
        /// This method is called when the shake gesture is performed
        /// (in biometric authentication).
        /// </summary>       
        public virtual string EncryptBackupKeyWithPIN(string mainKeyToBeEncrypted, string pin)
        {
            return StringCipher.Encrypt(mainKeyToBeEncrypted, pin, PlatformService.EncryptionKeySize, PlatformService.EncryptionByteLength);
        }

        /// <summary>
        /// This method is called when the shake gesture is performed
        /// (in biometric authentication).
        /// </summary>       
        public virtual string DecryptBackupKeyWithPIN(string mainKeyToBeDecrypted, string pin)
        {
            try
            {
                //Decryption may fail if pin is wrong
                return StringCipher.Decrypt(mainKeyToBeDecrypted, pin, PlatformService.EncryptionKeySize, PlatformService.EncryptionByteLength);
            }
            catch (Exception)
            {
                // Every exception becomes null, so callers cannot tell a wrong PIN from any other
                // failure.
                return null;
            }
        }

        public async Task<string> GetDeviceId(Func<string, string> getDecryptedValueCallback, Func<string, string> getEncryptedValueCallback)
        {
            string uid = null;

            var uidKeyValue = await _localDatabaseService.GetKeyValueAsync("device_key").ConfigureAwait(false);
            // A missing or empty record is treated alike: a new GUID is made and stored encrypted
            // through the callback.
            if (string.IsNullOrEmpty(uidKeyValue?.Value))
            {
                uid = Guid.NewGuid().ToString();
                bool keyValueResult = await _localDatabaseService.AddKeyValuePair("device_key", getEncryptedValueCallback(uid), 0, false).ConfigureAwait(false);
                if (!keyValueResult)
                {
                    // Null instead of the new GUID, so a caller never uses an id that was not
                    // saved and would differ on the next call.
                    return null;
                }
            }
            else
            {
                uid = getDecryptedValueCallback(uidKeyValue.Value);
            }

            return uid;
        }

        /// <summary>
        /// Removes from storage critical information.
        /// This method is needed so that if the app is being uninstalled
        /// (all other storage is cleared) we keep the record that this device
        /// is locked. So the hacker will not be able to try to brute force password.
        /// </summary>
        protected async Task RemoveLockedDataFromDb()
        {
            // Deleting the record resets both the failure count and the lock expiry.
            await _localDatabaseService.RemoveKeyValuePair("app_login_tries");
        }

        #region Private 

        private async Task<bool> CheckIsLockedForLogin()
        {
            // A _maxTries of 0 disables locking, whatever the policy says.
            if (_maxTries == 0)
                return false;

            _loginTriesCount = await LoadLockedDataFromDb();
            if (_loginTriesCount >= _maxTries)
            {
                return true;
            }

            return false;
        }

        private async Task SaveLockedDataToDb()
        {
            DateTime lockExpireTime = DateTime.Now;
            lockExpireTime = lockExpireTime.AddSeconds(_pinLockoutTimes);

            // Example: a lockout of 300 seconds stores the ticks of now plus 300 seconds. A
            // lockout of 0 stores 0.
            long expireTime = _pinLockoutTimes == 0 ? 0 : lockExpireTime.Ticks;
            await
                _localDatabaseService.AddKeyValuePair(
                    "app_login_tries",
                    _loginTriesCount.ToString(),
                    expireTime,
                    true);
        }

        private async Task<bool> UpdateLockTriesAndCheckForLock()
        {
            if (_maxTries == 0)
                return false;

            _loginTriesCount = await LoadLockedDataFromDb();
            // The count never goes past _maxTries, so the tries left bottom out at 0.
            if (_loginTriesCount < _maxTries)
                ++_loginTriesCount;
            else
                _loginTriesCount = _maxTries;

            // Every failure rewrites the record, so each failed attempt, even while locked,
            // restarts the lockout window.
            await SaveLockedDataToDb();

            return _loginTriesCount >= _maxTries;
        }

        private int GetLoginTriesLeft()
        {
            // With counting off there is no real limit, and 100 is reported.
            if (_maxTries == 0)
                return 100;
            return _maxTries - _loginTriesCount;
        }

        private async Task<int> LoadLockedDataFromDb()
        {
            var appLoginTriesKeyValue = await _localDatabaseService.GetKeyValueAsync("app_login_tries");

            // No record means no failed attempts so far.
            if (appLoginTriesKeyValue == null)
                return 0;

            // A stored value that is not an integer makes int.Parse throw.
            return int.Parse(appLoginTriesKeyValue.Value);
        }
        #endregion
    }
}
