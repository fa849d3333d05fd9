using System;

namespace PelneNex.Core.Adapters
{
    /// <summary>
    /// Конфигурация Adapter
    /// </summary>
    public class AdapterConfiguration
    {
        /// <summary>
        /// Базовый URL Adapter
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// Адрес промежуточного сервиса
        /// </summary>
        public string AdapterHost { get; set; }

        /// <summary>
        /// Порт промежуточного сервиса
        /// </summary>
        public int AdapterPort { get; set; }

        /// <summary>
        /// Имя пользователя
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Пароль
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// Идентификатор анализатора
        /// </summary>
        public string EquipmentId { get; set; }
        /// <summary>
        /// Система-отправитель для поля MSH-3 (приложение, которое резюмирует ответы)
        /// </summary>
        public string SendingApplication { get; set; }
        /// <summary>
        /// Версия протокола HL7
        /// </summary>
        public string Version { get; set; } = "1.6";

        /// <summary>
        /// Таймаут операций в миллисекундах
        /// </summary>
        public int TimeoutMs { get; set; } = 30000; // 30 секунд

        /// <summary>
        /// Количество дней хранения логов
        /// </summary>
        public int LogRetentionDays { get; set; } = 90;

        /// <summary>
        /// Скорость выбранного COM-порта
        /// </summary>
        public int BaudRate { get; set; } = 0; // 0 = не выбрана

        /// <summary>
        /// Выбранный COM-порт для подключения
        /// </summary>
        public string ComPort { get; set; }

        /// <summary>
        /// Включить сохранение результатов в локальную БД (для отображения в UI)
        /// </summary>
        public bool EnableDatabaseLogging { get; set; } = true;

        /// <summary>
        /// Путь к SQLite базе данных относительно корня программы
        /// </summary>
        public string DatabasePath { get; set; } = "data/easylyte.db";

        /// <summary>
        /// Количество записей на страницу для пагинации в UI
        /// </summary>
        public int DatabasePageSize { get; set; } = 20;
    }
}
