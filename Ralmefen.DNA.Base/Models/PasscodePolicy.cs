/*
 * Defines the local PIN and lock policy, and how it is derived and compared. GetFromRemoteObject
 * maps a DNARemotePolicy field by field, and GetCopy copies all fifteen settings. The two Compare
 * methods report whether any checked setting differs, and the second looks only at the PIN
 * composition rules. DNAPolicyAccount attaches a policy to an account id and name, and
 * PinLockoutTimeDisplay formats the lockout time using unit words the caller supplies.
 */
namespace Ralmefen.DNA.Base.Models
{
    /// <summary>
    /// Pairs an account id and name with a DNAPolicy; AccountId is a string here, not a Guid.
    /// </summary>
    public class DNAPolicyAccount
    {
        public string AccountId { get; set; }

        public string AccountName { get; set; }

        public DNAPolicy Policy { get; set; }
    }

    public class DNAPolicy
    {
        public bool LockAppRequired { get; set; }

        public bool EnforceLocalAuth { get; set; }

        public bool ForceChangePIN { get; set; }

        public bool PINRequiredUppercaseCharacter { get; set; }

        public bool PINRequiredLowercaseCharacter { get; set; }

        public bool PINRequiredSpecialCharacter { get; set; }

        public bool PINRequiredNumber { get; set; }

        public int PinLength { get; set; }

        public int MaxSequentialLength { get; set; }

        public int MaxSimilarPairs { get; set; }

        public bool SavePasswords { get; set; }

        public bool SavePins { get; set; }

        public int AppIdleLockTimeMinutes { get; set; }

        public int MaxPINTriesForLock { get; set; }

        public int PinLockoutTimeMinutes { get; set; }

        /// <summary>
        /// Every field is a bool or an int, so this member-by-member copy shares nothing with the
        /// source. Any property added to DNAPolicy must also be added here, or the copy will hold
        /// its default value.
        /// </summary>
        public DNAPolicy GetCopy()
        {
            return new DNAPolicy
            {
                AppIdleLockTimeMinutes = AppIdleLockTimeMinutes,
                EnforceLocalAuth = EnforceLocalAuth,
                ForceChangePIN = ForceChangePIN,
                LockAppRequired = LockAppRequired,
                MaxPINTriesForLock = MaxPINTriesForLock,
                MaxSequentialLength = MaxSequentialLength,
                MaxSimilarPairs = MaxSimilarPairs,
                PinLength = PinLength,
                PinLockoutTimeMinutes = PinLockoutTimeMinutes,
                PINRequiredLowercaseCharacter = PINRequiredLowercaseCharacter,
                PINRequiredNumber = PINRequiredNumber,
                PINRequiredSpecialCharacter = PINRequiredSpecialCharacter,
                PINRequiredUppercaseCharacter = PINRequiredUppercaseCharacter,
                SavePasswords = SavePasswords,
                SavePins = SavePins
            };
        }

        /// <summary>
        /// ForceChangePIN is not read from the remote policy and is always true in the result.
        /// Names differ between the two types; for example, PasswordLength becomes PinLength and
        /// PasswordCharRepeating becomes MaxSimilarPairs. A null policy throws
        /// NullReferenceException.
        /// </summary>
        public static DNAPolicy GetFromRemoteObject(DNARemotePolicy policy)
        {
            return new DNAPolicy()
            {
                EnforceLocalAuth = policy.EnableLockWithLocalAuthentication,
                ForceChangePIN = true,
                LockAppRequired = policy.EnableLockWithPassword,
                PINRequiredNumber = policy.EnableMustIncludeNumbers,
                PINRequiredUppercaseCharacter = policy.EnableMustIncludeUppercaseLetters,
                PINRequiredLowercaseCharacter = policy.EnableMustIncludeLowercaseLetters,
                PINRequiredSpecialCharacter = policy.EnableMustIncludeSpecialLetters,
                PinLength = policy.PasswordLength,
                SavePasswords = policy.EnableAllowSavingPassword,
                SavePins = policy.EnableAllowSavingPin,
                MaxSequentialLength = policy.PasswordMaxSequence,
                MaxSimilarPairs = policy.PasswordCharRepeating,
                AppIdleLockTimeMinutes = policy.AppIdleLock,
                MaxPINTriesForLock = policy.PasswordRetries,
                PinLockoutTimeMinutes = policy.PasswordLockoutTime
            };
        }

        /// <summary>
        /// Returns true when the policies differ. It checks fourteen settings in turn and stops at
        /// the first mismatch. ForceChangePIN is not compared, so two policies that differ only
        /// there count as equal. A null argument gives false, the same result as no difference.
        /// </summary>
        public static bool CompareTwoPolicies(DNAPolicy policy1, DNAPolicy policy2)
        {

            if (policy1 == null || policy2 == null)
            {
                return false;
            }
            else if (policy1.AppIdleLockTimeMinutes != policy2.AppIdleLockTimeMinutes)
            {
                return true;
            }
            else if (policy1.EnforceLocalAuth != policy2.EnforceLocalAuth)
            {
                return true;
            }
            else if (policy1.LockAppRequired != policy2.LockAppRequired)
            {
                return true;
            }
            else if (policy1.MaxPINTriesForLock != policy2.MaxPINTriesForLock)
            {
                return true;
            }
            else if (policy1.MaxSequentialLength != policy2.MaxSequentialLength)
            {
                return true;
            }
            else if (policy1.MaxSimilarPairs != policy2.MaxSimilarPairs)
            {
                return true;
            }
            else if (policy1.PinLength != policy2.PinLength)
            {
                return true;
            }
            else if (policy1.PinLockoutTimeMinutes != policy2.PinLockoutTimeMinutes)
            {
                return true;
            }
            else if (policy1.PINRequiredLowercaseCharacter != policy2.PINRequiredLowercaseCharacter)
            {
                return true;
            }
            else if (policy1.PINRequiredNumber != policy2.PINRequiredNumber)
            {
                return true;
            }
            else if (policy1.PINRequiredSpecialCharacter != policy2.PINRequiredSpecialCharacter)
            {
                return true;
            }
            else if (policy1.PINRequiredUppercaseCharacter != policy2.PINRequiredUppercaseCharacter)
            {
                return true;
            }
            else if (policy1.SavePasswords != policy2.SavePasswords)
            {
                return true;
            }
            else if (policy1.SavePins != policy2.SavePins)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses the same convention, where true means different, but checks only the seven settings
        /// that shape a valid PIN: length, maximum sequence, similar pairs and the four required
        /// character classes. A change only to lock timing or saving flags returns false here.
        /// </summary>
        public static bool CompareTwoPoliciesForPinChange(DNAPolicy policy1, DNAPolicy policy2)
        {

            if (policy1 == null || policy2 == null)
            {
                return false;
            }
            else if (policy1.MaxSequentialLength != policy2.MaxSequentialLength)
            {
                return true;
            }
            else if (policy1.MaxSimilarPairs != policy2.MaxSimilarPairs)
            {
                return true;
            }
            else if (policy1.PinLength != policy2.PinLength)
            {
                return true;
            }
            else if (policy1.PINRequiredLowercaseCharacter != policy2.PINRequiredLowercaseCharacter)
            {
                return true;
            }
            else if (policy1.PINRequiredNumber != policy2.PINRequiredNumber)
            {
                return true;
            }
            else if (policy1.PINRequiredSpecialCharacter != policy2.PINRequiredSpecialCharacter)
            {
                return true;
            }
            else if (policy1.PINRequiredUppercaseCharacter != policy2.PINRequiredUppercaseCharacter)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Zero minutes is shown in seconds. For example, 0 with "seconds" returns "0 seconds" and
        /// 5 with "minutes" returns "5 minutes". Other values, including negative ones, get no
        /// special handling.
        /// </summary>
        public string PinLockoutTimeDisplay(string secondsStr, string minutesStr)
        {
            if(PinLockoutTimeMinutes == 0)
            {
                return string.Concat("0 ", secondsStr);
            }

            return string.Format("{0} {1}", PinLockoutTimeMinutes, minutesStr);
        }
    }
}
