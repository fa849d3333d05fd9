/*
 * Checks a PointcareConfiguration field by field and collects every problem as a Russian message,
 * instead of stopping at the first one. Validate reads the object given to the constructor each
 * time it runs, so later edits to that object are seen by the next call. The result is valid only
 * when no message was added.
 */
using PelneNex.Core.Configuration;
using PelneNex.PointcareV3.Constants;
using System;
using System.Collections.Generic;

namespace PelneNex.PointcareV3.Configuration
{
    public class PointcareConfigValidator : IConfigurationValidator
    {
        private readonly PointcareConfiguration _config;

        public PointcareConfigValidator(PointcareConfiguration config)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public ValidationResult Validate()
        {
            var errors = new List<string>();

            // базовый URL серверной части
            if (string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
            {
                errors.Add("Адрес серверной части не указан");
            }
            else
            {
                try
                {
                    // new Uri throws for relative or malformed text, which the catch reports as a
                    // format error; a parsed URI with an empty host gets its own message.
                    var uri = new Uri(_config.ServerBaseUrl);
                    if (string.IsNullOrEmpty(uri.Host))
                    {
                        errors.Add("Некорректный адрес серверной части");
                    }
                }
                catch
                {
                    errors.Add("Некорректный формат адреса серверной части");
                }
            }

            // порты
            if (_config.PointcareListenPort <= 0 || _config.PointcareListenPort > 65535)
                errors.Add("Порт для приёма Pointcare должен быть от 1 до 65535");

            // Uses the same 1–65535 range as the listen port, so 0 and negative values are
            // rejected.
            if (_config.ResultServerPort <= 0 || _config.ResultServerPort > 65535)
                errors.Add("Порт сервера результатов должен быть от 1 до 65535");

            // интервал опроса
            if (_config.PollingIntervalSeconds < 0 || _config.PollingIntervalSeconds > 300)
                errors.Add("Интервал опроса должен быть от 0 до 300 секунд (0 = отключён)");

            // интервал опроса уведомлений
            if (_config.NotificationsPollingIntervalSeconds < PointcareConstants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS || _config.NotificationsPollingIntervalSeconds > PointcareConstants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS)
                errors.Add($"Интервал опроса уведомлений должен быть от {PointcareConstants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS} до {PointcareConstants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS} секунд");

            // код оборудования
            if (string.IsNullOrWhiteSpace(_config.EquipmentId))
            {
                errors.Add("Код оборудования не указан");
            }
            else
            {
                // Length is checked before characters, so an id that is both too long and holds
                // bad characters gets only the length message.
                if (_config.EquipmentId.Length < PointcareConstants.MIN_EQUIPMENT_ID_LENGTH || _config.EquipmentId.Length > PointcareConstants.MAX_EQUIPMENT_ID_LENGTH)
                {
                    errors.Add($"Код оборудования должен быть от {PointcareConstants.MIN_EQUIPMENT_ID_LENGTH} до {PointcareConstants.MAX_EQUIPMENT_ID_LENGTH} символов");
                }
                else if (!IsValidEquipmentId(_config.EquipmentId))
                {
                    errors.Add("Код оборудования содержит недопустимые символы (разрешены: A-Z, a-z, 0-9, -, _)");
                }
            }

            // Errors keeps the order in which the checks above ran.
            return new ValidationResult
            {
                IsValid = errors.Count == 0,
                Errors = errors
            };
        }

        private bool IsValidEquipmentId(string id)
        {
            foreach (char ch in id)
            {
                // Only ASCII letters, digits, '-' and '_' pass, so Cyrillic or accented letters
                // fail even though char.IsLetter would accept them.
                if (!(ch >= 'A' && ch <= 'Z') &&
                    !(ch >= 'a' && ch <= 'z') &&
                    !(ch >= '0' && ch <= '9') &&
                    ch != '-' && ch != '_')
                {
                    return false;
                }
            }
            return true;
        }
    }
}
