using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Common;

namespace Ralmefen.DNA.Base.Services
{
    /// <summary>
    /// Holds the app's main key while the app is unlocked and encrypts local values with it
    /// (StringCipher, sized by the platform).
    /// </summary>
    public class EncryptionService : IEncryptionService
    {
        private readonly IPlatformService _platformService;
        private string _key;

        public EncryptionService(IPlatformService platformService)
        {
            _platformService = platformService;
        }

        public void SetKey(string key)
        {
            _key = key;
        }

        public string GetKey()
        {
            return _key;
        }

        public void ClearKey()
        {
            _key = null;
        }

        /// <summary>
        /// A null value (a FIDO2 step without a PIN) stays null.
        /// </summary>
        public string EncryptString(string value)
        {
            return value == null ? null : StringCipher.Encrypt(value, _key, _platformService.EncryptionKeySize, _platformService.EncryptionByteLength);
        }

        public string DecryptString(string value)
        {
            return StringCipher.Decrypt(value, _key, _platformService.EncryptionKeySize, _platformService.EncryptionByteLength);
        }
    }
}
