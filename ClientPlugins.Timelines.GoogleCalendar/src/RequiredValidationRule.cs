/*
 * WPF validation rule that fails with the message "Required" when the value's string form is
 * empty, and passes for any other value.
 */
using System.Globalization;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var validationResult = new ValidationResult(true, null);
            // Null is treated as an empty string, so it fails as empty instead of throwing on
            // ToString.
            if (value == null)
            {
                value = string.Empty;
            }

            if (value.ToString().Length <= 0)
            {
                validationResult = new ValidationResult(false, "Required");
            }
            return validationResult;
        }
    }
}
