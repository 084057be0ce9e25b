/*
 * Defines a WPF validation rule that rejects bound input when the value is null or its text form
 * is empty.
 */
namespace ClientPlugins.Timelines.GoogleCalendar
{
    using System.Globalization;
    using System.Windows.Controls;

    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object? value, CultureInfo cultureInfo)
        {
            var result = new ValidationResult(true, null);
            // Only empty text fails here; whitespace such as " " has length 1 and passes.
            if (value == null || value.ToString().Length <= 0)
            {
                // The error text comes from the localized resources.
                result = new ValidationResult(false, Properties.Resources.EnterValue);
            }

            return result;
        }
    }
}
