using System.Collections.Generic;
using System.Linq;

namespace PelneNex.MindrayBC60R.Core.Configuration
{
    /// <summary>
    /// Result of configuration validation operation
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether the validation passed
        /// </summary>
        public bool IsValid { get; set; }

        /// <summary>
        /// Gets or sets the list of validation errors
        /// </summary>
        public List<string> Errors { get; set; } = new List<string>();

        /// <summary>
        /// Gets a formatted string of all validation errors
        /// </summary>
        /// <returns>Newline-separated error messages</returns>
        public string GetErrorMessage()
        {
            // With no errors this returns an empty string. Success() and a default instance both
            // have an empty list.
            return string.Join("\n", Errors);
        }

        /// <summary>
        /// Creates a successful validation result
        /// </summary>
        /// <returns>A ValidationResult with IsValid = true and no errors</returns>
        public static ValidationResult Success()
        {
            // A new ValidationResult defaults IsValid to false, so only this factory or an
            // explicit assignment marks a result as valid.
            return new ValidationResult { IsValid = true };
        }

        /// <summary>
        /// Creates a failed validation result with error messages
        /// </summary>
        /// <param name="errors">Validation error messages</param>
        /// <returns>A ValidationResult with IsValid = false and the specified errors</returns>
        public static ValidationResult Failure(params string[] errors)
        {
            // Failure called with no arguments still gives IsValid = false with an empty Errors
            // list. A null array passed explicitly makes ToList throw.
            return new ValidationResult 
            { 
                IsValid = false, 
                Errors = errors.ToList() 
            };
        }
    }
}
