/*
 * Unit tests for three pieces of shared logic: PIN rule chains on ValidatableObject, merging of
 * stored policies through PolicyHelper, and TextProvider lookups. The PIN tests stack rules on one
 * ValidatableObject and check that Validate collects each failing rule's message in the order the
 * rules were added, with FirstError taken from the front. The policy tests build rows whose
 * PolicyString is JSON, merge them with or without one account, and read back what
 * CheckIfBackgroundChangeNotPossible wrote to a recording IPlatformService fake. The text tests
 * register services once per class with a file reader fake over the WPF head's resource folder,
 * then call TextProvider statically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autofac;
using Newtonsoft.Json;
using Ralmefen.DNA.Base.Database;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Tests.BaseServices;
using Ralmefen.DNA.Base.Validations;
using Ralmefen.DNA.Common.Models;
using Xunit;

namespace Ralmefen.DNA.Base.Tests.Rules
{
    public class PinRulesTests
    {
        // The rules as SettingsViewModel builds them for a policy that demands everything.
        private static ValidatableObject StrictPin(string value)
        {
            // Messages come out in the order rules are added here, so the expected strings in the
            // theory below follow this order.
            var pin = new ValidatableObject { Value = value };
            pin.Validations.Add(new StringNullOrEmptyValidationRule { ValidationMessage = "required" });
            // Minimum length 6: the five-character "aB1!x" fails it, while the seven-character
            // "Ab1!xxx" passes.
            pin.Validations.Add(new PinValidationRule(6) { ValidationMessage = "length" });
            pin.Validations.Add(new NumericRule { ValidationMessage = "number" });
            pin.Validations.Add(new LowerCharacterRule { ValidationMessage = "lower" });
            pin.Validations.Add(new UpperCharacterRule { ValidationMessage = "upper" });
            pin.Validations.Add(new SpecialCharactorRule { ValidationMessage = "special" });
            // Limit 3 on runs of consecutive characters, counted both ways: ascending "abcdef" and
            // descending "dcba" both break it.
            pin.Validations.Add(new SequenceCharactersRule(3) { ValidationMessage = "sequence" });
            // Limit 2 on repeats of one character: "xx" passes and "xxx" fails.
            pin.Validations.Add(new AdjecentCharactersRule(2) { ValidationMessage = "adjacent" });
            return pin;
        }

        /// <summary>
        /// An empty expected string means every rule passes. "" fails the six content rules but
        /// neither the sequence nor the adjacency rule, and "aB1!x" has every character class, so
        /// only length fails.
        /// </summary>
        [Theory]
        [InlineData("", "required,length,number,lower,upper,special")]
        [InlineData("aB1!x", "length")]
        [InlineData("abcdef", "number,upper,special,sequence")]
        [InlineData("Ab1!dcba", "sequence")]
        [InlineData("Ab1!xxx", "adjacent")]
        [InlineData("Ab1!xx9z", "")]
        public void EachBrokenRuleGivesItsMessageInRuleOrder(string value, string expected)
        {
            var pin = StrictPin(value);

            // Validate returns true only when no rule adds an error.
            var valid = pin.Validate();

            Assert.Equal(expected, string.Join(",", pin.Errors));
            Assert.Equal(expected == "", valid);
            // FirstError is null for a valid value and otherwise the first message, e.g. "number"
            // for "abcdef".
            Assert.Equal(expected == "" ? null : expected.Split(',')[0], pin.FirstError);
        }

        [Fact]
        public void ZeroLimitsAllowAnySequenceAndRepeat()
        {
            // "11112345" holds four equal characters in a row and the ascending run 12345, and a
            // non-zero limit would reject both.
            var pin = new ValidatableObject { Value = "11112345" };
            pin.Validations.Add(new SequenceCharactersRule(0));
            pin.Validations.Add(new AdjecentCharactersRule(0));

            Assert.True(pin.Validate());
        }

        [Fact]
        public void ConfirmationFollowsThePinAtCheckTimeAndResetClearsErrors()
        {
            var pin = new ValidatableObject { Value = "1357" };
            var confirm = new ValidatableObject { Value = "1357" };
            // The rule takes a delegate, so it reads the PIN's current value on each Validate
            // rather than the value at construction.
            confirm.Validations.Add(new ConfirmPinValidationRule(() => pin.Value) { ValidationMessage = "mismatch" });

            Assert.True(confirm.Validate());
            // Changing only the PIN makes the same, unchanged confirmation invalid.
            pin.Value = "2468";
            Assert.False(confirm.Validate());
            Assert.Equal("mismatch", confirm.FirstError);

            // Reset clears the errors, marks the object valid and sets Value to an empty string,
            // not null.
            confirm.Reset();
            Assert.True(confirm.IsValid);
            Assert.Empty(confirm.Errors);
            Assert.Equal(string.Empty, confirm.Value);
        }
    }

    public class PolicyHelperTests
    {
        /// <summary>
        /// Id of the local policy row; the merge reports it as a string in PINLengthList.
        /// </summary>
        private const string LocalId = "d62d6d9f-ecc6-49c7-8699-a74510e8a422";
        /// <summary>
        /// A new id each run, used as the account that the merge can leave out.
        /// </summary>
        private static readonly Guid AccountA = Guid.NewGuid();

        /// <summary>
        /// A policy given as a string is stored as is, which lets a row carry text that is not
        /// JSON; anything else is serialized with Json.NET.
        /// </summary>
        private static DbPolicyItem Item(Guid id, string name, bool isLocal, object policy) =>
            new DbPolicyItem { Id = id, AccountName = name, IsLocal = isLocal, PolicyString = policy as string ?? JsonConvert.SerializeObject(policy) };

        /// <summary>
        /// Built fresh on each call, so no test or fake shares rows with another. The rows are the
        /// local policy, a stricter account A, an account B without LockAppRequired, and a row
        /// whose JSON cannot be read.
        /// </summary>
        private static List<DbPolicyItem> Items() => new List<DbPolicyItem>
        {
            Item(Guid.Parse(LocalId), "local", true, new DNAPolicy { LockAppRequired = true, PinLength = 4, MaxSequentialLength = 4, MaxSimilarPairs = 4, AppIdleLockTimeMinutes = 10, MaxPINTriesForLock = 5, PinLockoutTimeMinutes = 5 }),
            Item(AccountA, "A", false, new DNAPolicy { LockAppRequired = true, PINRequiredUppercaseCharacter = true, PinLength = 6, MaxSequentialLength = 3, MaxSimilarPairs = 2, AppIdleLockTimeMinutes = 5, MaxPINTriesForLock = 3, PinLockoutTimeMinutes = 10 }),
            // Without LockAppRequired a policy adds nothing, not even its PIN rules.
            Item(Guid.NewGuid(), "B", false, new DNAPolicy { LockAppRequired = false, PINRequiredNumber = true, PinLength = 9 }),
            Item(Guid.NewGuid(), "broken", false, "not json"),
        };

        [Fact]
        public void MergeKeepsTheStrictestValueOfEachRuleAndCanLeaveOneAccountOut()
        {
            // Guid.Empty matches none of these ids, so no row is skipped.
            var merged = PolicyHelper.GetMergePolicyWithSkipingForAccountId(Items(), Guid.Empty);

            // Length and lockout take the larger value; the other limits take the smaller:
            // PinLength max(4,6)=6, MaxSequentialLength min(4,3)=3, MaxSimilarPairs min(4,2)=2,
            // idle time min(10,5)=5, tries min(5,3)=3, lockout max(5,10)=10. B's length 9 and the
            // unreadable row leave no trace.
            Assert.Equal((6, 3, 2, 5, 3, 10), (merged.PinLength, merged.MaxSequentialLength, merged.MaxSimilarPairs,
                merged.AppIdleLockTimeMinutes, merged.MaxPINTriesForLock, merged.PinLockoutTimeMinutes));
            Assert.True(merged.PINRequiredUppercaseCharacter);
            // B asks for a number, but B is ignored, so the merged policy does not ask for one.
            Assert.False(merged.PINRequiredNumber);
            // Lists the names of the accounts that asked for uppercase; only A did.
            Assert.Equal(new[] { "A" }, merged.PINUppercaseList);
            // Ids of the rows that contributed a PIN length, in row order: local first, then A.
            Assert.Equal(new[] { LocalId, AccountA.ToString() }, merged.PINLengthList.Select(i => i.Id));

            var withoutA = PolicyHelper.GetMergePolicyWithSkipingForAccountId(Items(), AccountA);

            // With A skipped, only the local row is left: length 4, sequence limit 4, idle time 10
            // and no uppercase.
            Assert.Equal((4, 4, 10), (withoutA.PinLength, withoutA.MaxSequentialLength, withoutA.AppIdleLockTimeMinutes));
            Assert.False(withoutA.PINRequiredUppercaseCharacter);

            // Zero on the local policy means no limit, so the account's limits apply.
            var noLocalLimits = PolicyHelper.GetMergePolicyWithSkipingForAccountId(new List<DbPolicyItem>
            {
                Item(Guid.Parse(LocalId), "local", true, new DNAPolicy { LockAppRequired = true, PinLength = 4 }), Items()[1]
            }, Guid.Empty);

            // The local row now sets only PinLength, so A's 3, 2, 5 and 3 come through unchanged.
            Assert.Equal((3, 2, 5, 3), (noLocalLimits.MaxSequentialLength, noLocalLimits.MaxSimilarPairs,
                noLocalLimits.AppIdleLockTimeMinutes, noLocalLimits.MaxPINTriesForLock));
        }

        /// <summary>
        /// The active policy is the merge without A, so it holds only the local limits (length 4,
        /// no uppercase). The checks below compare an incoming policy for A against it.
        /// </summary>
        private static (ILocalDatabaseService, IPlatformService, ActivePolicy) Fakes(string loginType)
        {
            var active = PolicyHelper.GetMergePolicyWithSkipingForAccountId(Items(), AccountA);
            // GetKeyValueAsync answers with the given login type under whatever key is asked, or
            // with null when loginType is null. Calls not matched here fall back to ProxyFake's
            // defaults.
            var database = ProxyFake.Create<ILocalDatabaseService>((name, args) => name switch
            {
                "GetKeyValueAsync" => Task.FromResult(loginType == null ? null : new KeyValue { Key = (string)args[0], Value = loginType }),
                "GetPolicyItems" => Task.FromResult(Items()),
                _ => null
            });
            // Only the ActivePolicy getter is answered; setters are just recorded, so LastSet can
            // read them back.
            var platform = ProxyFake.Create<IPlatformService>((name, args) => name == "get_ActivePolicy" ? active : null);
            return (database, platform, active);
        }

        /// <summary>
        /// A property set reaches the proxy as a call named set_ plus the property name. Last
        /// throws if the property was never set.
        /// </summary>
        private static T LastSet<T>(IPlatformService platform, string property) =>
            (T)ProxyFake.CallsOf(platform).Last(c => c.Name == "set_" + property).Args[0];

        [Fact]
        public async Task StricterAccountPolicyNeedsAPinChangeAndAPinWhenNoneIsSet()
        {
            var accountPolicy = new DNAPolicy { LockAppRequired = true, PINRequiredUppercaseCharacter = true, PinLength = 6 };
            var auth = ProxyFake.Create<ILocalAuthenticateService>();

            var (database, platform, _) = Fakes("LOGIN_PIN");
            var (actions, changePin) = await PolicyHelper.CheckIfBackgroundChangeNotPossible(database, auth, platform, accountPolicy, "A", AccountA);

            // Uppercase and length 6 are stricter than the active length 4, so a PIN change is
            // needed, yet with a PIN login no improvement actions are listed.
            Assert.True(changePin);
            Assert.Empty(actions.ActionObjectList);
            // The merged policy the check proposes is published on the platform as
            // CandidateMergePolicy.
            var candidate = LastSet<ActivePolicy>(platform, nameof(IPlatformService.CandidateMergePolicy));
            Assert.True(candidate.PINRequiredUppercaseCharacter);
            Assert.Equal(6, candidate.PinLength);

            (database, platform, _) = Fakes("LOGIN_NONE");
            (actions, changePin) = await PolicyHelper.CheckIfBackgroundChangeNotPossible(database, auth, platform, new DNAPolicy { LockAppRequired = true }, "A", AccountA);

            // With LOGIN_NONE as the stored login type, even a policy that only requires the lock
            // gives a PIN change and exactly one UpdatePIN action.
            Assert.True(changePin);
            Assert.Equal(PolicyImpromentAction.UpdatePIN, Assert.Single(actions.ActionObjectList).PolicyImpromentAction);
            // The same list instance that is returned to the caller is also stored on the
            // platform.
            Assert.Same(actions, LastSet<PolicyImpromentObjectList>(platform, nameof(IPlatformService.PolicyImpromentObjectList)));
        }

        [Fact]
        public async Task NoStoredLoginTypeGivesNoResultAndClearsTheCandidate()
        {
            var (database, platform, _) = Fakes(null);

            var result = await PolicyHelper.CheckIfBackgroundChangeNotPossible(database, ProxyFake.Create<ILocalAuthenticateService>(), platform,
                new DNAPolicy { LockAppRequired = true, PinLength = 8 }, "A", AccountA);

            // With no stored login type, the check returns neither actions nor a PIN change.
            Assert.Equal(((PolicyImpromentObjectList)null, false), result);
            // The candidate is still set, but to null, which clears any earlier proposal.
            Assert.Null(LastSet<ActivePolicy>(platform, nameof(IPlatformService.CandidateMergePolicy)));
        }
    }

    public class TextProviderTests
    {
        // The resource file as the WPF head ships it (001 Resources, read by FileReaderService).
        private static string ResourceFolder([CallerFilePath] string path = null) =>
            Path.Combine(Path.GetDirectoryName(path), "..", "..", "Ralmefen.DNA.Client.Wpf", "Resources");

        /// <summary>
        /// A static constructor runs once, before the first test of this class, so registration
        /// happens a single time.
        /// </summary>
        static TextProviderTests()
        {
            var builder = new ContainerBuilder();
            builder.RegisterInstance(ProxyFake.Create<IFileReaderService>((name, args) =>
            {
                // ResourceFolder is called without an argument, so CallerFilePath supplies this
                // source file's compile-time path and the folder is found relative to the source
                // tree.
                var file = Path.Combine(ResourceFolder(), (string)args[0]);
                // A missing file answers null instead of throwing.
                return Task.FromResult(File.Exists(file) ? File.ReadAllText(file) : null);
            }));
            // The returned container is not kept; the tests only call TextProvider's static
            // methods afterwards.
            BaseAppNavigation.BaseRegisterServices(builder, PlatformType.WPF);
        }

        [Fact]
        public void KnownKeyGivesItsTextAndUnknownKeyGivesTheKey()
        {
            Assert.Equal("Yes", TextProvider.GetValue("yes"));
            // An unknown key comes back unchanged rather than as an error.
            Assert.Equal("no_such_text_key", TextProvider.GetValue("no_such_text_key"));
        }

        [Fact]
        public void ServerErrorCodesMapThroughServerErrorHelper()
        {
            // A known code gets the "Server error" prefix and its mapped text, and an unknown code
            // such as 999 keeps the prefix with the caller's message.
            Assert.Equal("Server error 401: Incorrect credentials.", TextProvider.GetServerErrorMessage(401, "Sign-in failed"));
            Assert.Equal("Server error 999: Sign-in failed", TextProvider.GetServerErrorMessage(999, "Sign-in failed"));
            // A null code gives the caller's message alone.
            Assert.Equal("Sign-in failed", TextProvider.GetServerErrorMessage(null, "Sign-in failed"));
            // The Only variant returns the mapped text without the prefix.
            Assert.Equal("Incorrect credentials.", TextProvider.GetServerErrorMessageOnly(401));
        }

        [Fact]
        public void TransportCodesGiveTheirTextElseTheCallersMessage()
        {
            Assert.Equal(TextProvider.GetValue("network_timeout_error"), TextProvider.GetNetworkErrorMessage(DNARestConstants.Timeout, "raw"));
            // A code with no transport text, such as 418, returns the caller's message.
            Assert.Equal("raw", TextProvider.GetNetworkErrorMessage(418, "raw"));
        }
    }
}
