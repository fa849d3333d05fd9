using PelneNex.Core.Configuration;

namespace PelneNex.PointcareV3.Core.Configuration
{
    /// <summary>
    /// Интерфейс для валидации конфигурации анализатора
    /// </summary>
    public interface IConfigurationValidator
    {
        /// <summary>
        /// Выполняет валидацию конфигурации
        /// </summary>
        /// <returns>Результат валидации конфигурации</returns>
        ValidationResult Validate();
    }
}
