/*
 * Defines a contract with one parameterless Validate call that returns a ValidationResult.
 */
using PelneNex.Core.Models;

namespace PelneNex.Core.Configuration
{
    public interface IConfigurationValidator
    {
        ValidationResult Validate();
    }
}
