/*
 * Collects a new token PIN and its confirmation and checks both against rules built from the token
 * policy in the request. The constructor builds the rule lists. ValidatePin refreshes the visible
 * rule list and the status icon each time it runs. IsValidPin combines the PIN check with the
 * confirmation check. The owner supplies the submit action and reads Pin.Value once IsValidPin is
 * true.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Ralmefen.DNA.Base.Helpers;
using Ralmefen.DNA.Base.Interfaces;
using Ralmefen.DNA.Base.Models;
using Ralmefen.DNA.Base.Services;
using Ralmefen.DNA.Base.Util;
using Ralmefen.DNA.Base.Validations;
using Ralmefen.DNA.Common.Interfaces;

namespace Ralmefen.DNA.Base.ViewModels
{
    /// <summary>
    /// PIN and confirmation entry for a new token PIN. The rules come from the token policy in the
    /// request, built the same way ChangeSecurityCodeViewModel builds its new-code rules.
    /// </summary>
    public class PinValidationViewModel : BaseViewModel
    {
        /// <summary>
        /// One line of the rules list: its message and whether the current PIN meets it.
        /// </summary>
        public class ValidationRuleItem
        {
            public string ValidationMessage { get; set; }
            public bool IsValid { get; set; }
        }

        private string _pinVerifiedImageSource;
        private bool _validationRulesVisible;

        /// <summary>
        /// Its first validation is always the empty check, added before any policy rule; the rules
        /// list relies on that order when it skips one entry.
        /// </summary>
        public ValidatableObject Pin { get; private set; }
        public ValidatableObject ConfirmPin { get; private set; }
        public ObservableCollection<ValidationRuleItem> ValidationRules { get; private set; }
        public string PinGuideMessage { get; private set; }

        public string PinVerifiedImageSource
        {
            get => _pinVerifiedImageSource;
            set => SetProperty(ref _pinVerifiedImageSource, value);
        }

        public bool ValidationRulesVisible
        {
            get => _validationRulesVisible;
            set => SetProperty(ref _validationRulesVisible, value);
        }

        /// <summary>
        /// Runs both checks, so the error labels show why a PIN is refused.
        /// </summary>
        public bool IsValidPin
        {
            get
            {
                var pinValid = ValidatePin();
                var confirmValid = ConfirmPin.Validate();
                return pinValid && confirmValid;
            }
        }

        public ICommand PinValidationCommand { get; private set; }
        public ICommand ConfirmPinValidationCommand { get; private set; }
        public ICommand ShowValidationRulesCommand { get; private set; }
        public ICommand HideValidationRulesCommand { get; private set; }
        public ICommand SubmitActionCommand { get; private set; }

        public PinValidationViewModel(ILoggerService loggerService, IAppStyles appStyles, IPlatformService platformService, PinValidationRequest request, Func<Task> submitAction)
            : base(loggerService, appStyles, platformService, "PinValidationVM")
        {
            // Both values start as empty strings rather than null, so the first validation and
            // rule checks work on a string.
            Pin = new ValidatableObject { Value = "" };
            ConfirmPin = new ValidatableObject { Value = "" };
            ValidationRules = new ObservableCollection<ValidationRuleItem>();

            Pin.Validations.Add(new StringNullOrEmptyValidationRule
            {
                ValidationMessage = TextProvider.GetValue("new_pass_required")
            });
            // A MinPinLength of zero or less adds no length rule; for example 6 adds a rule whose
            // message is formatted with 6.
            if (request.MinPinLength > 0)
            {
                Pin.Validations.Add(new PinValidationRule(request.MinPinLength)
                {
                    ValidationMessage = string.Format(TextProvider.GetValue("valid_length_error"), request.MinPinLength)
                });
            }
            if (!string.IsNullOrEmpty(request.PinCharacters))
            {
                // Each comma-separated entry adds one rule, so "N,U" adds the numeric and
                // upper-case rules. Entries are compared exactly, so any other text adds nothing,
                // and a repeated letter adds its rule twice.
                foreach (var charItem in request.PinCharacters.Split(','))
                {
                    if (charItem == "N")
                        Pin.Validations.Add(new NumericRule { ValidationMessage = TextProvider.GetValue("must_contain_numbers") });
                    else if (charItem == "U")
                        Pin.Validations.Add(new UpperCharacterRule { ValidationMessage = TextProvider.GetValue("must_contain_upper") });
                    else if (charItem == "S")
                        Pin.Validations.Add(new SpecialCharactorRule { ValidationMessage = TextProvider.GetValue("must_contain_special") });
                    else if (charItem == "L")
                        Pin.Validations.Add(new LowerCharacterRule { ValidationMessage = TextProvider.GetValue("must_contain_lower") });
                }
            }
            // The sequence and similarity limits are only enforced when positive, and their
            // messages end with the limit, e.g. ": 3".
            if (request.PinSequence > 0)
            {
                Pin.Validations.Add(new SequenceCharactersRule(request.PinSequence)
                {
                    ValidationMessage = $"{TextProvider.GetValue("max_seq_length")}: {request.PinSequence}"
                });
            }
            if (request.Similarity > 0)
            {
                Pin.Validations.Add(new AdjecentCharactersRule(request.Similarity)
                {
                    ValidationMessage = $"{TextProvider.GetValue("max_similar_adj_length")}: {request.Similarity}"
                });
            }
            // The lambda reads Pin.Value each time the confirmation is validated, so a PIN edited
            // after the confirmation is still compared with its current value.
            ConfirmPin.Validations.Add(new ConfirmPinValidationRule(() => Pin.Value)
            {
                ValidationMessage = TextProvider.GetValue("confirm_password_validation_error")
            });

            // Every rule is listed, the empty check aside, so the user sees them all before typing.
            foreach (var rule in Pin.Validations.Skip(1))
            {
                // Every item starts unmet, because no PIN has been checked yet.
                ValidationRules.Add(new ValidationRuleItem { ValidationMessage = rule.ValidationMessage, IsValid = false });
            }
            // A PinHistory of 4 puts 4 into the guide text; zero or less leaves the guide empty.
            PinGuideMessage = request.PinHistory > 0 ? string.Format(TextProvider.GetValue("pin_history_guide"), request.PinHistory) : string.Empty;

            PinValidationCommand = new ActionCommand(() => ValidatePin());
            ConfirmPinValidationCommand = new ActionCommand(() => ConfirmPin.Validate());
            ShowValidationRulesCommand = new ActionCommand(() => ValidationRulesVisible = true);
            HideValidationRulesCommand = new ActionCommand(() => ValidationRulesVisible = false);
            // The action belongs to the owner, so submitting here runs whatever step the owner is
            // in.
            SubmitActionCommand = new AsyncCommand(submitAction);
        }

        /// <summary>
        /// Validates the PIN and marks each listed rule as met or not.
        /// </summary>
        private bool ValidatePin()
        {
            // The result also includes the empty check, which is not in the displayed list, so an
            // empty PIN shows as invalid even though no listed rule names it.
            var isValid = Pin.Validate();
            // The list is rebuilt rather than updated, so its order always matches Pin.Validations
            // minus the first entry.
            ValidationRules.Clear();
            foreach (var rule in Pin.Validations.Skip(1))
            {
                // Each rule is checked separately against the current value, so the user sees
                // which rules are met and which are not.
                ValidationRules.Add(new ValidationRuleItem { ValidationMessage = rule.ValidationMessage, IsValid = rule.Check(Pin.Value) });
            }
            // A green check appears only when every rule passed; any failure shows the red info
            // icon.
            PinVerifiedImageSource = BaseImageHelper.GetPlatformImage(PlatformService, isValid ? "ic_check_green" : "ic_info_red");
            return isValid;
        }
    }
}
