using Ralmefen.DNA.Base.Models;

namespace Ralmefen.DNA.Base.Utils
{
    public static class AppSettings
    {
        /// <summary>
        /// Key for the app's own data that must be readable before the PIN is known.
        /// </summary>
        public const string HardCodedEncryptionKey = "Ralmefen-DNA-Local-Key";

        /// <summary>
        /// The policy the user starts with, before any account adds its own. Every value is set,
        /// so the merge lists always hold a local entry for each rule.
        /// </summary>
        public static DNAPolicy LocalPolicy => new DNAPolicy
        {
            LockAppRequired = true,
            EnforceLocalAuth = false,
            PinLength = 4,
            MaxSequentialLength = 4,
            MaxSimilarPairs = 4,
            AppIdleLockTimeMinutes = 5,
            MaxPINTriesForLock = 5,
            PinLockoutTimeMinutes = 5,
            SavePasswords = true,
            SavePins = true
        };
    }
}
