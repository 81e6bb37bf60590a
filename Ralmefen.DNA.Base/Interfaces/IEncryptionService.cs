namespace Ralmefen.DNA.Base.Interfaces
{
    /// <summary>
    /// Encrypts app data with the main key held in memory while the app is unlocked.
    /// </summary>
    public interface IEncryptionService
    {
        void SetKey(string key);
        string GetKey();
        void ClearKey();
        string EncryptString(string plainText);
        string DecryptString(string cipherText);
    }
}
