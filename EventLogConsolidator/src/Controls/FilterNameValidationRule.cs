/*
 * Validates a filter name from a WPF binding. The rule rejects null or empty input, and otherwise
 * rejects any name equal to one in ExistingNames when compared ignoring case under the current
 * culture. With no existing names, every non-empty name passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace EventLogConsolidator.Controls
{
    public class FilterNameValidationRule : ValidationRule
    {
        private IEnumerable<string> _data;

        public IEnumerable<string> ExistingNames
        {
            get { return _data; }
            set { _data = value; }
        }

        public override ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
        {
            // A value that is not a string becomes null through "as" and fails here as empty.
            if (string.IsNullOrEmpty(value as string))
                return new ValidationResult(false, "Field cannot be empty.");

            if (ExistingNames == null || ExistingNames.Count() == 0)
                return new ValidationResult(true, null);

            if (ExistingNames.Contains(value as string, System.StringComparer.CurrentCultureIgnoreCase) == true)
            {
                return new ValidationResult(false, "Filter with the same name already exists.");
            }
            else
            {
                return new ValidationResult(true, null);
            }
        }
    }
}
