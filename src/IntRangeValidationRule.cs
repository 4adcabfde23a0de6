/*
 * Validates integer text fields. The two-argument overload checks only that the text parses as an
 * int, while the overload that receives the binding expression also enforces the inclusive range
 * exposed by the bound item when that item implements IIntRange.
 */
using System.Windows.Controls;
using System.Windows.Data;

namespace home_file_manager
{
    public class IntRangeValidationRule : ValidationRule
    {
        public int Min { get; set; }
        public int Max { get; set; }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            if (value is string s && int.TryParse(s, out var _))
            {
                return ValidationResult.ValidResult;
            }
            return new ValidationResult(false, "整数値を入力してください");
        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo, BindingExpressionBase owner)
        {
            if (value is string s && int.TryParse(s, out var n))
            {
                // When the owner is not a BindingExpression or its data item lacks IIntRange, any
                // parsable integer passes.
                if (owner is System.Windows.Data.BindingExpression be)
                {
                    if (be.DataItem is IIntRange r)
                    {
                        // Both bounds are inclusive: with a range of 1 to 10, "10" passes and "11"
                        // returns the range message.
                        if (r.IntRangeMin <= n && n <= r.IntRangeMax)
                        {
                            return ValidationResult.ValidResult;
                        }
                        else
                        {
                            return new ValidationResult(false, $"{r.IntRangeMin}から{r.IntRangeMax}の範囲で入力してください");
                        }
                    }
                }
                return ValidationResult.ValidResult;
            }
            return new ValidationResult(false, "整数値を入力してください");
        }
    }
}
