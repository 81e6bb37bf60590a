using System.Collections.Generic;
using System.Linq;
using Ralmefen.DNA.Base.Util;

namespace Ralmefen.DNA.Base.Validations
{
    /// <summary>
    /// A bindable text value with the rules it must meet. Validate checks every rule and keeps the
    /// messages of those that fail, in rule order.
    /// </summary>
    public class ValidatableObject : SimpleBaseViewModel
    {
        private string _value;
        private List<string> _errors = new List<string>();
        private bool _isValid = true;

        public List<IValidationRule> Validations { get; } = new List<IValidationRule>();

        public string Value
        {
            get => _value;
            set
            {
                _value = value;
                OnPropertyChanged();
            }
        }

        public List<string> Errors
        {
            get => _errors;
            private set
            {
                _errors = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(FirstError));
            }
        }

        public string FirstError => Errors.FirstOrDefault();

        public bool IsValid
        {
            get => _isValid;
            private set
            {
                _isValid = value;
                OnPropertyChanged();
            }
        }

        public bool Validate()
        {
            Errors = Validations.Where(rule => !rule.Check(Value)).Select(rule => rule.ValidationMessage).ToList();
            IsValid = Errors.Count == 0;
            return IsValid;
        }

        /// <summary>
        /// Empties the value and forgets earlier errors; the rules stay.
        /// </summary>
        public void Reset()
        {
            Value = string.Empty;
            Errors = new List<string>();
            IsValid = true;
        }
    }
}
