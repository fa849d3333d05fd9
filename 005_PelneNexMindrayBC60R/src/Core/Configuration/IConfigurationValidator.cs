namespace PelneNex.MindrayBC60R.Core.Configuration
{
    /// <summary>
    /// Интерфейс валидатора конфигурации
    /// </summary>
    public interface IConfigurationValidator
    {
        /// <summary>
        /// Implementations return the collected problems; callers decide whether startup may
        /// continue.
        /// </summary>
        ValidationResult Validate();
    }
}
