/*
 * Combines lock and PIN policies from the local device and all stored accounts into one
 * ActivePolicy where each rule takes the strictest value found.
 * GetMergePolicyWithSkipingForAccountId reads stored policy items, InitializePolicyObject makes
 * sure the per-rule lists exist, and MergePolicy folds each policy in while recording which
 * accounts asked for each rule. CheckIfBackgroundChangeNotPossible applies this to an incoming
 * account policy, decides whether the user must set or change a PIN or set up local
 * authentication, and stores the results on IPlatformService.
 */
using Ralmefen.DNA.Base.Database;
using Ralmefen.DNA.Base.Enums;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Utils;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ralmefen.DNA.Base.Helpers
{
    public static class PolicyHelper
    {
        /// <summary>
        /// Replaces each null per-rule list with an empty one and keeps existing lists; MergePolicy
        /// appends to these lists without null checks, so this must run on a policy first.
        /// </summary>
        public static void InitializePolicyObject(ActivePolicy policy)
        {
            if (policy.AppLockRequiredList == null)
            {
                policy.AppLockRequiredList = new List<string>();
            }
            if (policy.EnforceLocalAuthList == null)
            {
                policy.EnforceLocalAuthList = new List<string>();
            }
            if (policy.PINLengthList == null)
            {
                policy.PINLengthList = new List<NumaricPolicyItem>();
            }
            if (policy.PINLowercaseList == null)
            {
                policy.PINLowercaseList = new List<string>();
            }
            if (policy.PINMaxPairsList == null)
            {
                policy.PINMaxPairsList = new List<NumaricPolicyItem>();
            }
            if (policy.PINNumbersList == null)
            {
                policy.PINNumbersList = new List<string>();
            }
            if (policy.PINSeqList == null)
            {
                policy.PINSeqList = new List<NumaricPolicyItem>();
            }
            if (policy.PINSpecialCharactorList == null)
            {
                policy.PINSpecialCharactorList = new List<string>();
            }
            if(policy.PINUppercaseList == null)
            {
                policy.PINUppercaseList = new List<string>();
            }
            if (policy.AppIdleLockTimeList == null)
            {
                policy.AppIdleLockTimeList = new List<NumaricPolicyItem>();
            }
            if (policy.MaxPINTriesForLockList == null)
            {
                policy.MaxPINTriesForLockList = new List<NumaricPolicyItem>();
            }
            if (policy.PinLockoutTimeList == null)
            {
                policy.PinLockoutTimeList = new List<NumaricPolicyItem>();
            }
        }

        /// <summary>
        /// Folds one account policy into activePolicy. Boolean rules are ORed in and each rule's
        /// list gets the account name. For MaxSequentialLength, MaxSimilarPairs,
        /// AppIdleLockTimeMinutes and MaxPINTriesForLock, 0 means no limit and the smallest nonzero
        /// value wins; for PinLength and PinLockoutTimeMinutes the largest wins. Lists are not
        /// deduplicated, so merging the same account twice records it twice.
        /// </summary>
        public static void MergePolicy(ActivePolicy activePolicy, DNAPolicy policy, string accountName, string accountId)
        {
            // A policy that does not require app lock contributes nothing, not even its PIN rules
            // or idle time.
            if (!policy.LockAppRequired)
            {
                return;
            }

            if (policy.EnforceLocalAuth)
            {
                activePolicy.EnforceLocalAuth = true;
                activePolicy.EnforceLocalAuthList.Add(accountName);
            }

            if (policy.LockAppRequired)
            {
                activePolicy.LockAppRequired = true;
                activePolicy.AppLockRequiredList.Add(accountName);
            }

            if (policy.PINRequiredNumber)
            {
                activePolicy.PINRequiredNumber = true;
                activePolicy.PINNumbersList.Add(accountName);
            }

            if (policy.PINRequiredUppercaseCharacter)
            {
                activePolicy.PINRequiredUppercaseCharacter = true;
                activePolicy.PINUppercaseList.Add(accountName);
            }

            if (policy.PINRequiredLowercaseCharacter)
            {
                activePolicy.PINRequiredLowercaseCharacter = true;
                activePolicy.PINLowercaseList.Add(accountName);
            }

            if (policy.PINRequiredSpecialCharacter)
            {
                activePolicy.PINRequiredSpecialCharacter = true;
                activePolicy.PINSpecialCharactorList.Add(accountName);
            }

            if(policy.MaxSequentialLength > 0)
            {
                // Example: active 0 and incoming 6 gives 6; a later incoming 4 gives 4; a later 5
                // leaves 4. The list still records all three accounts with their own values.
                if(activePolicy.MaxSequentialLength == 0 || policy.MaxSequentialLength < activePolicy.MaxSequentialLength)
                {
                    activePolicy.MaxSequentialLength = policy.MaxSequentialLength;
                }

                activePolicy.PINSeqList.Add(new NumaricPolicyItem
                {
                    Id = accountId,
                    Name = accountName,
                    Number = policy.MaxSequentialLength
                });
            }

            if (policy.MaxSimilarPairs > 0)
            {
                if (activePolicy.MaxSimilarPairs == 0 || policy.MaxSimilarPairs < activePolicy.MaxSimilarPairs)
                {
                    activePolicy.MaxSimilarPairs = policy.MaxSimilarPairs;
                }

                activePolicy.PINMaxPairsList.Add(new NumaricPolicyItem
                {
                    Id = accountId,
                    Name = accountName,
                    Number = policy.MaxSimilarPairs
                });
            }

            if (policy.PinLength > 0)
            {
                // A longer minimum PIN is stricter, so the maximum is kept; active 4 and incoming
                // 6 gives 6.
                if (policy.PinLength > activePolicy.PinLength)
                {
                    activePolicy.PinLength = policy.PinLength;
                }

                activePolicy.PINLengthList.Add(new NumaricPolicyItem
                {
                    Id = accountId,
                    Name = accountName,
                    Number = policy.PinLength
                });
            }

            if (policy.AppIdleLockTimeMinutes > 0)
            {
                if (activePolicy.AppIdleLockTimeMinutes == 0 || policy.AppIdleLockTimeMinutes < activePolicy.AppIdleLockTimeMinutes)
                {
                    activePolicy.AppIdleLockTimeMinutes = policy.AppIdleLockTimeMinutes;
                }

                activePolicy.AppIdleLockTimeList.Add(new NumaricPolicyItem
                {
                    Id = accountId,
                    Name = accountName,
                    Number = policy.AppIdleLockTimeMinutes
                });
            }

            if(policy.MaxPINTriesForLock > 0)
            {
                if(activePolicy.MaxPINTriesForLock == 0 || policy.MaxPINTriesForLock < activePolicy.MaxPINTriesForLock)
                {
                    activePolicy.MaxPINTriesForLock = policy.MaxPINTriesForLock;
                }

                activePolicy.MaxPINTriesForLockList.Add(new NumaricPolicyItem
                {
                    Id = accountId,
                    Name = accountName,
                    Number = policy.MaxPINTriesForLock
                });
            }

            if (policy.PinLockoutTimeMinutes > 0)
            {
                // A longer lockout is stricter, so the largest lockout time is kept, unlike the
                // idle time above where the shortest wins.
                if (policy.PinLockoutTimeMinutes > activePolicy.PinLockoutTimeMinutes)
                {
                    activePolicy.PinLockoutTimeMinutes = policy.PinLockoutTimeMinutes;
                }

                activePolicy.PinLockoutTimeList.Add(new NumaricPolicyItem
                {
                    Id = accountId,
                    Name = accountName,
                    Number = policy.PinLockoutTimeMinutes
                });
            }
        }

        /// <summary>
        /// Returns the required follow-up actions and whether the current PIN falls short of the
        /// incoming account policy. Returns (null, false) when no login type is stored or the
        /// policy items cannot be read; in both cases CandidateMergePolicy stays null and
        /// PolicyImpromentObjectList is not updated.
        /// </summary>
        public static async Task<(PolicyImpromentObjectList, bool)> CheckIfBackgroundChangeNotPossible(ILocalDatabaseService localDatabaseService, ILocalAuthenticateService localAuthenticateService, IPlatformService platformService,
			DNAPolicy accountPolicy, string accountName, Guid accountId)
        {
            // Cleared first so an early return never leaves a candidate from a previous call.
            platformService.CandidateMergePolicy = null;

            var currentLoginTypeObj = await localDatabaseService.GetKeyValueAsync("app_login_type_key").ConfigureAwait(true);
            if (currentLoginTypeObj == null || string.IsNullOrEmpty(currentLoginTypeObj.Value))
            {
				return (null, false);
            }

            // LOGIN_BOTH counts as having a PIN as well; any other stored value counts as no PIN.
            bool isPinSetuped = currentLoginTypeObj.Value == "LOGIN_PIN" || currentLoginTypeObj.Value == "LOGIN_BOTH";
            bool isPinAndBio = currentLoginTypeObj.Value == "LOGIN_BOTH";


            var policyImproments = new PolicyImpromentObjectList()
            {
                Stamp = Guid.NewGuid(),
                ActionObjectList = new List<PolicyImprovementObject>()
            };

			// Device authentication support is only checked on iOS and Android; elsewhere
			// SetupLocalAuth is never requested.
			var canSupportAuth = false;
			if (platformService.IsIOS() || platformService.IsAndroid())
			{
				canSupportAuth = localAuthenticateService.CanSupportAuthentication() != default(LocalAuthentications);
			}

            bool changePinNeed = false;
            // These checks compare against platformService.ActivePolicy, the policy now in force,
            // not the candidate built below: a PIN change is needed when the incoming account adds
            // a character rule not already required or asks for a longer PIN.
            if (accountPolicy.LockAppRequired)
            {
                if (accountPolicy.EnforceLocalAuth && !isPinAndBio && canSupportAuth)
                {
                    policyImproments.ActionObjectList.Add(new PolicyImprovementObject
                    {
                        IsRequired = true,
                        PolicyImpromentAction = PolicyImpromentAction.SetupLocalAuth
                    });
                }

                if (!platformService.ActivePolicy.PINRequiredLowercaseCharacter && accountPolicy.PINRequiredLowercaseCharacter)
                {
                    changePinNeed = true;
                }

                if (!platformService.ActivePolicy.PINRequiredUppercaseCharacter && accountPolicy.PINRequiredUppercaseCharacter)
                {
                    changePinNeed = true;
                }

                if (!platformService.ActivePolicy.PINRequiredNumber && accountPolicy.PINRequiredNumber)
                {
                    changePinNeed = true;
                }

                if (!platformService.ActivePolicy.PINRequiredSpecialCharacter && accountPolicy.PINRequiredSpecialCharacter)
                {
                    changePinNeed = true;
                }

                if (platformService.ActivePolicy.PinLength < accountPolicy.PinLength)
                {
                    changePinNeed = true;
                }

                // For limit rules 0 means unlimited. Example: current limit 4 and incoming 3 is
                // stricter, so a change is needed; current 0 with incoming 3 also needs one;
                // current 3 with incoming 4 does not.
                if (accountPolicy.MaxSequentialLength != 0)
                {
                    if (platformService.ActivePolicy.MaxSequentialLength == 0 || platformService.ActivePolicy.MaxSequentialLength > accountPolicy.MaxSequentialLength)
                    {
                        changePinNeed = true;
                    }
                }

                if (accountPolicy.MaxSimilarPairs != 0)
                {
                    if (platformService.ActivePolicy.MaxSimilarPairs == 0 || platformService.ActivePolicy.MaxSimilarPairs > accountPolicy.MaxSimilarPairs)
                    {
                        changePinNeed = true;
                    }
                }
            }

			var dbPolicyItems = await localDatabaseService.GetPolicyItems().ConfigureAwait(true);
			if (dbPolicyItems == null)
			{
                return (null, false);
			}

            // Rebuilds the merged policy without this account's stored entry, then merges the
            // incoming policy in its place, so an updated policy replaces the old one rather than
            // adding to it.
            var policy = GetMergePolicyWithSkipingForAccountId(dbPolicyItems, accountId);
            MergePolicy( policy, accountPolicy, accountName, accountId.ToString());

            // With app lock required but no PIN yet, UpdatePIN is added as a required action and
            // the flag is forced true.
            if (accountPolicy.LockAppRequired)
            {
                if (!isPinSetuped)
                {
                    changePinNeed = true;
                    policyImproments.ActionObjectList.Add(new PolicyImprovementObject
                    {
                        IsRequired = true,
                        PolicyImpromentAction = PolicyImpromentAction.UpdatePIN
                    });
                }
            }
            
            // Results are kept on the platform service as shared state; the merged policy is
            // stored only as a candidate and ActivePolicy itself is not replaced here.
            platformService.PolicyImpromentObjectList = policyImproments;
            platformService.CandidateMergePolicy = policy;

            return (policyImproments, changePinNeed);
        }

        /// <summary>
        /// Builds the combined policy from stored items, skipping the one whose Id equals
        /// deleteAccountId. The IsLocal item becomes the base, the last one winning if there are
        /// several, and the rest are merged in as accounts. Items whose PolicyString fails to
        /// deserialize are skipped silently. With no local item, AppSettings.LocalPolicy is the
        /// base.
        /// </summary>
        public static ActivePolicy GetMergePolicyWithSkipingForAccountId(List<DbPolicyItem> dbPolicyItems, Guid deleteAccountId)
        {
			ActivePolicy localPolicy = null;
			var accountPolicyList = new List<DNAPolicyAccount>();

			foreach (var mdbPolicyItem in dbPolicyItems)
			{
				try
				{
                    if(mdbPolicyItem.Id == deleteAccountId)
                    {
                        continue;
                    }

					var mdnaPolicy = JsonConvert.DeserializeObject<DNAPolicy>(mdbPolicyItem.PolicyString);

					if (mdbPolicyItem.IsLocal)
					{
						localPolicy = ActivePolicy.GetFromDnaPolicy(mdnaPolicy);
						continue;
					}

					accountPolicyList.Add(new DNAPolicyAccount
					{
						AccountId = mdbPolicyItem.Id.ToString(),
						AccountName = mdbPolicyItem.AccountName,
						Policy = mdnaPolicy
					});
				}
				catch (Exception)
				{
				}
			}

			if (localPolicy == null)
			{
				localPolicy = ActivePolicy.GetFromDnaPolicy(AppSettings.LocalPolicy);
			}

			// Lists must exist before any MergePolicy call. Merging the base into itself leaves
			// its values unchanged, since no value is stricter than itself, and only registers it
			// under a fixed name and id in each rule list, provided it requires app lock.
			InitializePolicyObject(localPolicy);
			MergePolicy(localPolicy, localPolicy, "Local DNA Policy", "d62d6d9f-ecc6-49c7-8699-a74510e8a422");

			foreach (var accountPolicy in accountPolicyList)
			{
				MergePolicy(localPolicy, accountPolicy.Policy, accountPolicy.AccountName, accountPolicy.AccountId);
			}

            return localPolicy;
		}
    }
}
