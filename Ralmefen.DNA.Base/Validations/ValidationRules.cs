using System;
using System.Linq;

namespace Ralmefen.DNA.Base.Validations
{
    public interface IValidationRule
    {
        string ValidationMessage { get; set; }

        bool Check(string value);
    }

    public class StringNullOrEmptyValidationRule : IValidationRule
    {
        public string ValidationMessage { get; set; }

        public bool Check(string value) => !string.IsNullOrEmpty(value);
    }

    /// <summary>
    /// The PIN must be at least the given length.
    /// </summary>
    public class PinValidationRule : IValidationRule
    {
        private readonly int _length;

        public PinValidationRule(int length)
        {
            _length = length;
        }

        public string ValidationMessage { get; set; }

        public bool Check(string value) => (value ?? string.Empty).Length >= _length;
    }

    public class NumericRule : IValidationRule
    {
        public string ValidationMessage { get; set; }

        public bool Check(string value) => (value ?? string.Empty).Any(char.IsDigit);
    }

    public class UpperCharacterRule : IValidationRule
    {
        public string ValidationMessage { get; set; }

        public bool Check(string value) => (value ?? string.Empty).Any(char.IsUpper);
    }

    public class LowerCharacterRule : IValidationRule
    {
        public string ValidationMessage { get; set; }

        public bool Check(string value) => (value ?? string.Empty).Any(char.IsLower);
    }

    /// <summary>
    /// At least one character that is neither a letter nor a digit.
    /// </summary>
    public class SpecialCharactorRule : IValidationRule
    {
        public string ValidationMessage { get; set; }

        public bool Check(string value) => (value ?? string.Empty).Any(c => !char.IsLetterOrDigit(c));
    }

    /// <summary>
    /// No run of consecutive characters (ascending like "1234" or descending like "dcba") longer
    /// than the maximum. A maximum of 0 sets no limit.
    /// </summary>
    public class SequenceCharactersRule : IValidationRule
    {
        private readonly int _maxLength;

        public SequenceCharactersRule(int maxLength)
        {
            _maxLength = maxLength;
        }

        public string ValidationMessage { get; set; }

        public bool Check(string value)
        {
            if (_maxLength <= 0 || string.IsNullOrEmpty(value))
            {
                return true;
            }

            int up = 1, down = 1;
            for (int i = 1; i < value.Length; i++)
            {
                up = value[i] == value[i - 1] + 1 ? up + 1 : 1;
                down = value[i] == value[i - 1] - 1 ? down + 1 : 1;
                if (up > _maxLength || down > _maxLength)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// No character repeated next to itself more than the maximum number of times in a row
    /// ("1112" repeats 1 three times). A maximum of 0 sets no limit.
    /// </summary>
    public class AdjecentCharactersRule : IValidationRule
    {
        private readonly int _maxLength;

        public AdjecentCharactersRule(int maxLength)
        {
            _maxLength = maxLength;
        }

        public string ValidationMessage { get; set; }

        public bool Check(string value)
        {
            if (_maxLength <= 0 || string.IsNullOrEmpty(value))
            {
                return true;
            }

            int run = 1;
            for (int i = 1; i < value.Length; i++)
            {
                run = value[i] == value[i - 1] ? run + 1 : 1;
                if (run > _maxLength)
                {
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// The value must equal the PIN the function gives at the time of the check.
    /// </summary>
    public class ConfirmPinValidationRule : IValidationRule
    {
        private readonly Func<string> _getPin;

        public ConfirmPinValidationRule(Func<string> getPin)
        {
            _getPin = getPin;
        }

        public string ValidationMessage { get; set; }

        public bool Check(string value) => (value ?? string.Empty) == (_getPin() ?? string.Empty);
    }
}
