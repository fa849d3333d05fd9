/*
 * Checks a MindrayBS240Configuration and collects every problem as a readable message instead of
 * stopping at the first one. Validate goes through the server URL, connection mode and ports,
 * polling intervals and equipment code in that order, adding messages to one list. It reports
 * IsValid only when that list stays empty. The connection mode decides which port settings are
 * checked, and the equipment code length limits come from MindrayBC60RConstants.
 */
using System;
using System.Collections.Generic;
using PelneNex.Core.Configuration;
using PelneNex.MindrayBC60R.Constants;

namespace PelneNex.MindrayBS240.Configuration
{
    /// <summary>
    /// Простой валидатор конфигурации напрямую в MindrayBS240
    /// </summary>
    public class MindrayBS240ConfigValidator : IConfigurationValidator
    {
        private readonly MindrayBS240Configuration _config;

        public MindrayBS240ConfigValidator(MindrayBS240Configuration config)
        {
            // A null configuration is rejected here, so Validate can read its properties without
            // null checks.
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public ValidationResult Validate()
        {
            var errors = new List<string>();

            // Проверка адреса серверной части
            if (string.IsNullOrWhiteSpace(_config.ServerBaseUrl))
            {
                errors.Add("Адрес серверной части не указан");
            }
            else
            {
                try
                {
                    // The Uri constructor throws on relative or malformed strings, and the catch
                    // below turns that into an error message. A string that parses but has no
                    // host, such as a local file URI, gets a separate message.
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

            // A null mode counts as "listen". The value is trimmed and compared
            // case-insensitively, so " Connect " selects connect mode. Any other value, typos
            // included, falls through to the listen-port check.
            var connectionMode = (_config.AnalyzerConnectionMode ?? "listen").Trim();
            if (string.Equals(connectionMode, "connect", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrWhiteSpace(_config.AnalyzerHost))
                {
                    errors.Add("Укажите IP-адрес или имя хоста анализатора (режим подключения к прибору)");
                }

                // The valid TCP port range is 1–65535, so 0 and negative values are rejected.
                if (_config.AnalyzerPort <= 0 || _config.AnalyzerPort > 65535)
                {
                    errors.Add("Порт анализатора должен быть от 1 до 65535");
                }

                if (_config.AnalyzerConnectRetrySeconds < 1 || _config.AnalyzerConnectRetrySeconds > 600)
                {
                    errors.Add("Интервал повтора подключения к анализатору: 1–600 сек");
                }
            }
            else if (_config.MindrayBS240ListenPort <= 0 || _config.MindrayBS240ListenPort > 65535)
            {
                errors.Add("Порт для приёма анализатора должен быть от 1 до 65535");
            }

            if (_config.ResultServerPort <= 0 || _config.ResultServerPort > 65535)
            {
                errors.Add("Порт сервера результатов должен быть от 1 до 65535");
            }

            // Zero is accepted here because the message treats 0 as disabled polling.
            if (_config.PollingIntervalSeconds < 0 || _config.PollingIntervalSeconds > 300)
            {
                errors.Add("Интервал опроса должен быть от 0 до 300 секунд (0 = отключён)");
            }

            // Интервал опроса уведомлений
            if (_config.NotificationsPollingIntervalSeconds < 15 ||
                _config.NotificationsPollingIntervalSeconds > 3600)
            {
                errors.Add($"Интервал опроса уведомлений: от {15} " +
                         $"до {3600} сек");
            }

            // Валидация кода оборудования
            if (string.IsNullOrWhiteSpace(_config.EquipmentId))
            {
                errors.Add("Код оборудования не указан");
            }
            else
            {
                // Length is checked before characters, so an equipment code produces at most one
                // of these two messages.
                if (_config.EquipmentId.Length < MindrayBC60RConstants.MIN_EQUIPMENT_ID_LENGTH || _config.EquipmentId.Length > MindrayBC60RConstants.MAX_EQUIPMENT_ID_LENGTH)
                {
                    errors.Add($"Код оборудования должен быть от {MindrayBC60RConstants.MIN_EQUIPMENT_ID_LENGTH} до {MindrayBC60RConstants.MAX_EQUIPMENT_ID_LENGTH} символов");
                }
                else if (!IsValidEquipmentId(_config.EquipmentId))
                {
                    errors.Add("Код оборудования содержит недопустимые символы (разрешены: A-Z, a-z, 0-9, -, _)");
                }
            }

            // Errors keeps the messages in the order the checks ran.
            return new ValidationResult
            {
                IsValid = errors.Count == 0,
                Errors = errors
            };
        }

        /// <summary>
        /// Uses explicit ASCII range comparisons, so Cyrillic or other non-ASCII letters fail even
        /// though char.IsLetterOrDigit would accept them. An empty string returns true, but
        /// Validate never passes one here.
        /// </summary>
        private bool IsValidEquipmentId(string id)
        {
            // Разрешённые символы: A-Z, a-z, 0-9, -, _
            foreach (char c in id)
            {
                if (!((c >= 'A' && c <= 'Z') ||
                      (c >= 'a' && c <= 'z') ||
                      (c >= '0' && c <= '9') ||
                      c == '-' || c == '_'))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
