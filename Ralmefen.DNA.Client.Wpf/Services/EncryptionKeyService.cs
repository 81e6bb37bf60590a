/*
 * Protects the main key and backup keys with Windows DPAPI (ProtectedData) scoped to the current
 * user, using the PIN as entropy. The same user account and the same PIN are therefore both needed
 * to unprotect. Values not tied to a PIN use a fixed default entropy. DecryptMainKey confirms the
 * PIN by decrypting a stored check value with the recovered key and comparing it to a constant.
 * Key methods log failures and return null, while the device-value methods let exceptions
 * propagate.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Client.Wpf.Services
{
    public class EncryptionKeyService : BaseEncryptionKeyService
    {
        private const string Tag = "EKeyService";
        private const string CheckValue = "DNACLIENT";
        private const string DefaultEntropy = "ENTROPY_PLACEHOLDER";

        private readonly ILoggerService _loggerService;
        public EncryptionKeyService(ILoggerService loggerService,IPlatformService platformService, ILocalDatabaseService localDatabaseService) : base(loggerService,localDatabaseService,platformService )
        {
            _loggerService = loggerService;
        }

        /// <summary>
        /// A wrong PIN makes Unprotect throw, and the catch turns that into null. A key that
        /// unprotects but fails the check-value comparison also returns null, without logging.
        /// RemoveLockedDataFromDb runs only after the check matches.
        /// </summary>
        public override async Task<string> DecryptMainKey(string encryptedMainKey, string pin,string encryptedCheckValue,bool isNoAuthenticateMode)
        {
            try
            {
                var buffer=DecryptData(Base64Utils.Base64StringToByteArray(encryptedMainKey), DataProtectionScope.CurrentUser,pin);
                var decryptKey= System.Text.Encoding.UTF8.GetString(buffer);
                var result=StringCipher.Decrypt(encryptedCheckValue,
                        decryptKey,PlatformService.EncryptionKeySize,PlatformService.EncryptionByteLength);
                if(result!=CheckValue)
                    return null;
                await RemoveLockedDataFromDb();
                return decryptKey;
            }
            catch (Exception e)
            {
                _loggerService.Error(Tag, "failed to decrypt main key. "+ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// The result is Base64 text that DecryptMainKey and DecryptBackupKeyWithPIN reverse with
        /// the same PIN.
        /// </summary>
        public override string EncryptMainKeyRegisterModeOnly(
            string mainKeyToBeEncrypted, string pin)
        {
            try
            {
                var buffer= EncryptData(Encoding.UTF8.GetBytes(mainKeyToBeEncrypted), DataProtectionScope.CurrentUser,pin);
                return Base64Utils.ByteArrayToBase64String(buffer);
            }
            catch (Exception e)
            {
                _loggerService.Error(Tag, "failed to encrypt main key. "+ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// Uses the default entropy, not a PIN. An empty value is rejected by EncryptData with an
        /// ArgumentException, which is not caught here.
        /// </summary>
        public override string GetDeviceEncryptedValue(string value)
        {
            return Base64Utils.ByteArrayToBase64String(EncryptData(Encoding.UTF8.GetBytes(value),DataProtectionScope.CurrentUser));
        }

        public override string GetDeviceDecryptedValue(string value)
        {
            var buffer = DecryptData(Base64Utils.Base64StringToByteArray(value), DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(buffer);
        }
        /// <summary>
        /// Backup keys use the same scheme as the main key, so DecryptBackupKeyWithPIN reverses
        /// this.
        /// </summary>
        public override string EncryptBackupKeyWithPIN(string mainKeyToBeEncrypted, string pin)
        {
            return EncryptMainKeyRegisterModeOnly(mainKeyToBeEncrypted, pin);
        }

        public override string DecryptBackupKeyWithPIN(string mainKeyToBeDecrypted, string pin)
        {
            try
            {
                var buffer=DecryptData(Base64Utils.Base64StringToByteArray(mainKeyToBeDecrypted), DataProtectionScope.CurrentUser,pin);
                return System.Text.Encoding.UTF8.GetString(buffer);
            }
            catch (Exception e)
            {
                _loggerService.Error(Tag, "failed to decrypt backup main key. "+ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        /// <summary>
        /// A null or empty key falls back to DefaultEntropy. ASCII encoding turns non-ASCII PIN
        /// characters into '?', so such characters all yield the same entropy bytes. Empty buffers
        /// are rejected before DPAPI is called.
        /// </summary>
        private static byte[] EncryptData(byte[] Buffer, DataProtectionScope scope,string key=null)
        {
            if (string.IsNullOrEmpty(key))
                key = DefaultEntropy;
            if (Buffer == null)
                throw new ArgumentNullException("Buffer");
            if (Buffer.Length == 0)
                throw new ArgumentException("Buffer");
            var codeBytes= Encoding.ASCII.GetBytes(key);
            return ProtectedData.Protect(Buffer, codeBytes, scope);
        }

        /// <summary>
        /// The scope and entropy must match the ones used in EncryptData; otherwise Unprotect
        /// throws a CryptographicException.
        /// </summary>
        private static byte[] DecryptData(byte[] Buffer, DataProtectionScope scope,string key=null)
        {
            if (string.IsNullOrEmpty(key))
                key = DefaultEntropy;
            if (Buffer == null)
                throw new ArgumentNullException("Buffer");
            if (Buffer.Length == 0)
                throw new ArgumentException("Buffer");
            var codeBytes= Encoding.ASCII.GetBytes(key);
            return ProtectedData.Unprotect(Buffer, codeBytes, scope);
        }

        /// <summary>
        /// Does nothing, since no biometric key is stored on this platform.
        /// </summary>
        public override void RemoveBiometricKey()
        {
          
        }
    }
}
