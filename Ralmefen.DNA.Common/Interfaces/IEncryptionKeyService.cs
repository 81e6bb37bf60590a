/*
 * Declares the key and PIN operations as signatures only. The mix of Task and plain return types
 * shows which calls the caller must await.
 */
using System;
using System.Threading.Tasks;

namespace Ralmefen.DNA.Common.Interfaces
{
    /// <summary>
    /// Key and PIN operations. The lock-related calls report lock messages through a callback
    /// instead of returning them.
    /// </summary>
    public interface IEncryptionKeyService
    {
        Task<bool> CheckIsLockedForLogin(Action<string> showLockMessageCallback);
        Task InvalidLoginPin(Action<string> showLockMessageCallback);
        /// <summary>
        /// Callers that leave out isNoAuthenticateMode get false, its default value.
        /// </summary>
        Task<string> DecryptMainKey(string encryptedMainKey, string pin, string encryptedCheckValue, bool isNoAuthenticateMode = false);
        string EncryptMainKeyRegisterModeOnly(string mainKeyToBeEncrypted, string pin);
        void Setup(int maxTries, int pinLockTime);
        /// <summary>
        /// The caller supplies both callbacks, and each maps one string to another string.
        /// </summary>
        Task<string> GetDeviceId(Func<string, string> getDecryptedValueCallback,
            Func<string, string> getEncryptedValueCallback);

        string GetDeviceEncryptedValue(string value);
        string GetDeviceDecryptedValue(string value);
        string EncryptBackupKeyWithPIN(string mainKeyToBeEncrypted, string pin);
        string DecryptBackupKeyWithPIN(string mainKeyToBeDecrypted, string pin);
        void RemoveBiometricKey();
    }
}
