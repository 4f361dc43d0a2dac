using System.Globalization;
using System.Windows.Controls;

namespace EventLogConsolidator.Controls.ValidationRules
{
    /// <summary>
    /// ValidationRule that checkes if input value is in specified range
    /// </summary>
    public class RangeValidationRule : ValidationRule
    {
        public int Min { get; set; }
        public int Max { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string error = null;
            int val = 0;

            // Text that does not parse fails as well. Both bounds are inclusive.
            if (!int.TryParse(value.ToString(), out val) || val < Min || val > Max)
            {
                error = string.Format("Please enter value in range from {0} to {1}", Min, Max);
            }

            return new ValidationResult(error == null, error);
        }
    }
}
