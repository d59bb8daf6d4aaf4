/*
 * Checks that a property holds an int array whose every element lies within an inclusive range,
 * and names the field in the error message when it does not.
 */
using System.ComponentModel.DataAnnotations;

namespace Zenratec.Hdp.Timeback.Attributes
{
    public class ArrayRangeAttribute: ValidationAttribute
    {
        private int _min;
        private int _max;
        public ArrayRangeAttribute(int min, int max)
        {
            _min = min;
            _max = max;
        }

        protected override ValidationResult? IsValid(object? value, ValidationContext context)
        {
            // A null or non-int[] value fails, and an empty array passes. With a range of 1 to 7,
            // [1, 7] passes and [0] fails.
            var valid = value is int[] numbers && numbers.All(x => x >= _min && x <= _max);
            if (!valid)
            {
                var memberName = context.DisplayName;
                return new ValidationResult($"The field {memberName} must contain values ranging from {_min} to {_max}.");
            }

            return ValidationResult.Success;
        }
    }
}
