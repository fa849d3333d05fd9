using System.Collections.Generic;
using System.Linq;

namespace PelneNex.Core.Configuration
{
    /// <summary>
    /// Result of configuration validation
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// Whether the configuration is valid
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// List of validation errors
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();

        /// <summary>
        /// Gets the error message as a single string
        /// </summary>
        public string GetErrorMessage()
        {
            // An empty Errors list gives an empty string, not null.
            return string.Join("\n", Errors);
        }

        /// <summary>
        /// Creates a successful validation result
        /// </summary>
        public static ValidationResult Success()
        {
            // Errors stays as the empty list from the initializer, so callers can enumerate it
            // without a null check.
            return new ValidationResult { IsValid = true };
        }

        /// <summary>
        /// Creates a failed validation result
        /// </summary>
        public static ValidationResult Failure(params string[] errors)
        {
            // Calling Failure with no arguments yields IsValid false with an empty Errors list, so
            // check IsValid rather than the error count.
            return new ValidationResult
            {
                IsValid = false,
                Errors = errors.ToList()
            };
        }
    }
}
