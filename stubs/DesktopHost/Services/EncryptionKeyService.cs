// Stand-in for the WPF head's EncryptionKeyService (001 Services/EncryptionKeyService.cs), which protects the main
// key with Windows DPAPI (CurrentUser scope, the PIN as entropy). DPAPI is not on .NET for Linux: here the user's
// DPAPI secret is a random key kept in the data folder (user.key), and the PIN (or the same default entropy) is
// joined to it; the data is encrypted with the project's StringCipher. A wrong PIN fails to decrypt, as with DPAPI.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Common;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.DesktopHost.Services
{
    public class EncryptionKeyService : BaseEncryptionKeyService
    {
        private const string Tag = "EKeyService";
        private const string CheckValue = "DNACLIENT";
        private const string DefaultEntropy = "ENTROPY_PLACEHOLDER";

        private readonly ILoggerService _loggerService;

        public EncryptionKeyService(ILoggerService loggerService, IPlatformService platformService, ILocalDatabaseService localDatabaseService)
            : base(loggerService, localDatabaseService, platformService)
        {
            _loggerService = loggerService;
        }

        public override async Task<string> DecryptMainKey(string encryptedMainKey, string pin, string encryptedCheckValue, bool isNoAuthenticateMode)
        {
            try
            {
                var decryptKey = Unprotect(encryptedMainKey, pin);
                var result = StringCipher.Decrypt(encryptedCheckValue, decryptKey, PlatformService.EncryptionKeySize, PlatformService.EncryptionByteLength);
                if (result != CheckValue)
                    return null;
                await RemoveLockedDataFromDb();
                return decryptKey;
            }
            catch (Exception e)
            {
                _loggerService.Error(Tag, "failed to decrypt main key. " + ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        public override string EncryptMainKeyRegisterModeOnly(string mainKeyToBeEncrypted, string pin)
        {
            try
            {
                return Protect(mainKeyToBeEncrypted, pin);
            }
            catch (Exception e)
            {
                _loggerService.Error(Tag, "failed to encrypt main key. " + ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        public override string GetDeviceEncryptedValue(string value) => Protect(value, null);

        public override string GetDeviceDecryptedValue(string value) => Unprotect(value, null);

        public override string EncryptBackupKeyWithPIN(string mainKeyToBeEncrypted, string pin) => EncryptMainKeyRegisterModeOnly(mainKeyToBeEncrypted, pin);

        public override string DecryptBackupKeyWithPIN(string mainKeyToBeDecrypted, string pin)
        {
            try
            {
                return Unprotect(mainKeyToBeDecrypted, pin);
            }
            catch (Exception e)
            {
                _loggerService.Error(Tag, "failed to decrypt backup main key. " + ExceptionUtil.GetMessage(e));
                return null;
            }
        }

        public override void RemoveBiometricKey()
        {
        }

        private string Protect(string data, string pin)
        {
            if (string.IsNullOrEmpty(data))
                throw new ArgumentException("Buffer");
            return StringCipher.Encrypt(data, UserSecret() + (string.IsNullOrEmpty(pin) ? DefaultEntropy : pin), PlatformService.EncryptionKeySize, PlatformService.EncryptionByteLength);
        }

        private string Unprotect(string data, string pin)
        {
            if (string.IsNullOrEmpty(data))
                throw new ArgumentException("Buffer");
            return StringCipher.Decrypt(data, UserSecret() + (string.IsNullOrEmpty(pin) ? DefaultEntropy : pin), PlatformService.EncryptionKeySize, PlatformService.EncryptionByteLength);
        }

        /// <summary>The user's DPAPI secret: made once per data folder.</summary>
        private static string UserSecret()
        {
            // Unlike DPAPI, whose CurrentUser key comes from the Windows user profile, this secret
            // is only the user.key file in the data folder. Deleting or replacing that file, or
            // pointing --data elsewhere, makes every value protected before it unreadable, with or
            // without the right PIN.
            var path = HostSettings.File("user.key");
            lock (typeof(EncryptionKeyService))
            {
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(HostSettings.DataPath);
                    File.WriteAllText(path, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
                }
                return File.ReadAllText(path);
            }
        }
    }
}
