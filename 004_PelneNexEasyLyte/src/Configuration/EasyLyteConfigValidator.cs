using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using PelneNex.Core.Adapters;
using PelneNex.Core.Configuration;

namespace PelneNex.EasyLyte.Configuration
{
    /// <summary>
    /// Валидатор конфигурации EasyLyte: адрес и порт адаптера, код оборудования
    /// </summary>
    public class EasyLyteConfigValidator : IConfigurationValidator
    {
        private readonly AdapterConfiguration _config;

        public EasyLyteConfigValidator(AdapterConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        /// <summary>
        /// The COM port is not checked here: MainForm starts the port only when one is set and
        /// present.
        /// </summary>
        public ValidationResult Validate()
        {
            var errors = new List<string>();

            // RemoteAdapterClient refuses to send without host and port
            if (string.IsNullOrWhiteSpace(_config.AdapterHost))
                errors.Add("Адрес адаптера не указан");

            if (_config.AdapterPort <= 0 || _config.AdapterPort > 65535)
                errors.Add("Порт адаптера должен быть от 1 до 65535");

            // Код оборудования: как у остальных программ, 5-100 символов A-Z, a-z, 0-9, -, _
            if (string.IsNullOrWhiteSpace(_config.EquipmentId))
                errors.Add("Код оборудования не указан");
            else if (_config.EquipmentId.Length < 5 || _config.EquipmentId.Length > 100)
                errors.Add("Код оборудования должен быть от 5 до 100 символов");
            else if (!Regex.IsMatch(_config.EquipmentId, "^[A-Za-z0-9_-]+$"))
                errors.Add("Код оборудования содержит недопустимые символы (разрешены: A-Z, a-z, 0-9, -, _)");

            return new ValidationResult
            {
                IsValid = errors.Count == 0,
                Errors = errors
            };
        }
    }
}
