using System.Collections.Generic;
using Ralmefen.DNA.Base.Helpers;

namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// DNAPolicy with extra Policy parameters
    /// </summary>
    public class ActivePolicy : DNAPolicy
    {
        /// <summary>
        /// Should the Lock App be required?
        /// </summary>
        public List<string> AppLockRequiredList { get; set; }

        /// <summary>
        /// Is Local Auth enforced?
        /// </summary>
        public List<string> EnforceLocalAuthList { get; set; }
        /// <summary>
        /// Should PIN contains Uppercase?
        /// </summary>
        public List<string> PINUppercaseList { get; set; }
        /// <summary>
        /// Should PIN contains Lowercase?
        /// </summary>
        public List<string> PINLowercaseList { get; set; }
        /// <summary>
        /// Should PIN contains special charactor?
        /// </summary>
        public List<string> PINSpecialCharactorList { get; set; }
        /// <summary>
        /// Should PIN contains numbers?
        /// </summary>
        public List<string> PINNumbersList { get; set; }
        /// <summary>
        /// Min required PIN Length?
        /// </summary>
        public List<NumaricPolicyItem> PINLengthList { get; set; }
        /// <summary>
        /// Max Sequential length?
        /// </summary>
        public List<NumaricPolicyItem> PINSeqList { get; set; }
        /// <summary>
        /// Max Similar Pairs?
        /// </summary>
        public List<NumaricPolicyItem> PINMaxPairsList { get; set; }

        /// <summary>
        /// Idle time of App before applying app lock
        /// </summary>
        public List<NumaricPolicyItem> AppIdleLockTimeList { get; set; }
        /// <summary>
        /// Max PIN Tries
        /// </summary>
        public List<NumaricPolicyItem> MaxPINTriesForLockList { get; set; }
        /// <summary>
        /// Pin lock time
        /// </summary>
        public List<NumaricPolicyItem> PinLockoutTimeList { get; set; }

        /// <summary>
        /// Copy the list items from Given DNAPolicy object to this ActivePolicy object.
        /// Return new ActivePolicy object.
        /// </summary>
        /// <param name="policy"></param>
        /// <returns></returns>
        public static ActivePolicy GetFromDnaPolicy(DNAPolicy policy)
        {
            // Only the scalar policy values are copied; every per-item list stays null on the
            // result, so callers must not assume the lists exist until GetActivePolicyCopy or a
            // setter fills them.
            return new ActivePolicy
            {
                AppIdleLockTimeMinutes = policy.AppIdleLockTimeMinutes,
                EnforceLocalAuth = policy.EnforceLocalAuth,
                ForceChangePIN = policy.ForceChangePIN,
                LockAppRequired = policy.LockAppRequired,
                MaxPINTriesForLock = policy.MaxPINTriesForLock,
                MaxSequentialLength = policy.MaxSequentialLength,
                MaxSimilarPairs = policy.MaxSimilarPairs,
                PinLength = policy.PinLength,
                PinLockoutTimeMinutes = policy.PinLockoutTimeMinutes,
                PINRequiredLowercaseCharacter = policy.PINRequiredLowercaseCharacter,
                PINRequiredNumber = policy.PINRequiredNumber,
                PINRequiredSpecialCharacter = policy.PINRequiredSpecialCharacter,
                PINRequiredUppercaseCharacter = policy.PINRequiredUppercaseCharacter,
                SavePasswords = policy.SavePasswords,
                SavePins = policy.SavePins
            };
        }

        /// <summary>
        /// Return a copy of current ActivePolicy object
        /// </summary>
        /// <returns></returns>
        public ActivePolicy GetActivePolicyCopy()
        {
            // Each null list is replaced by an empty one so consumers can iterate without null
            // checks. Non-null lists are shared by reference with this object, not cloned, so
            // adding to a list in the copy also changes the source.
            return new ActivePolicy
            {
                AppLockRequiredList = AppLockRequiredList ?? new List<string>(),
                AppIdleLockTimeMinutes = AppIdleLockTimeMinutes,
                EnforceLocalAuth = EnforceLocalAuth,
                EnforceLocalAuthList = EnforceLocalAuthList ?? new List<string>(),
                ForceChangePIN = ForceChangePIN,
                LockAppRequired = LockAppRequired,
                MaxPINTriesForLock = MaxPINTriesForLock,
                MaxSequentialLength = MaxSequentialLength,
                MaxSimilarPairs = MaxSimilarPairs,
                PinLength = PinLength,
                PINLengthList = PINLengthList ?? new List<NumaricPolicyItem>(),
                PinLockoutTimeMinutes = PinLockoutTimeMinutes,
                PINLowercaseList = PINLowercaseList ?? new List<string>(),
                PINMaxPairsList = PINMaxPairsList ?? new List<NumaricPolicyItem>(),
                PINNumbersList = PINNumbersList ?? new List<string>(),
                PINRequiredLowercaseCharacter = PINRequiredLowercaseCharacter,
                PINRequiredNumber = PINRequiredNumber,
                PINRequiredSpecialCharacter = PINRequiredSpecialCharacter,
                PINRequiredUppercaseCharacter = PINRequiredUppercaseCharacter,
                PINSeqList = PINSeqList ?? new List<NumaricPolicyItem>(),
                PINSpecialCharactorList = PINSpecialCharactorList ?? new List<string>(),
                PINUppercaseList = PINUppercaseList ?? new List<string>(),
                SavePasswords = SavePasswords,
                SavePins = SavePins,
                AppIdleLockTimeList = AppIdleLockTimeList ?? new List<NumaricPolicyItem>(),
                MaxPINTriesForLockList = MaxPINTriesForLockList ?? new List<NumaricPolicyItem>(),
                PinLockoutTimeList = PinLockoutTimeList ?? new List<NumaricPolicyItem>()
            };
        }
    }
}
