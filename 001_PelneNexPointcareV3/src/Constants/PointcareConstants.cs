namespace PelneNex.PointcareV3.Constants
{
    /// <summary>
    /// Константы для PointcareV3
    /// </summary>
    public static class PointcareConstants
    {
        // Таймауты и интервалы
        public const int DEFAULT_POLLING_INTERVAL_SECONDS = 0; // Мгновенное обнаружение новых пробирок
        
        // 📡 Настройки опроса серверных уведомлений
        public const bool DEFAULT_NOTIFICATIONS_ENABLED = true;        // Включить уведомления по умолчанию
        /// <summary>
        /// Notification polling defaults to 60 seconds; a configured interval is meant to stay
        /// within 15 to 3600 seconds.
        /// </summary>
        public const int DEFAULT_NOTIFICATIONS_POLLING_INTERVAL_SECONDS = 60;      // По умолчанию 1 минута
        public const int MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS = 15;          // Минимум 15 секунд
        public const int MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS = 3600;        // Максимум 1 час
        
        // HTTP настройки
        public const string DEFAULT_SERVER_BASE_URL = "http://203.0.113.10:8081";
        public const int DEFAULT_RESULT_SERVER_PORT = 5067;
        public const int DEFAULT_POINTCARE_LISTEN_PORT = 1080;
        public const int DEFAULT_CONNECTION_TIMEOUT_MS = 10000;
        public const int DEFAULT_READ_TIMEOUT_MS = 5000;
        
        // MLLP константы
        public const byte MLLP_START = 0x0B;   // <VT>
        public const byte MLLP_END = 0x1C;     // <FS>
        public const byte MLLP_CR = 0x0D;      // <CR>
        
        // Анализатор
        public const string ANALYZER_NAME = "MNCHIP Pointcare";
        public const string ADAPTER_NAME = "ЕНОТ";

        // Конфигурация EquipmentId
        public const int MIN_EQUIPMENT_ID_LENGTH = 5;
        public const int MAX_EQUIPMENT_ID_LENGTH = 100;
        
        // Константы для базы данных и очистки
        public const int MAX_DATABASE_RECORDS = 100; // Максимальное количество записей в таблице bot_requestpost
        
        // Статусы ордеров
        public const string ORDER_STATUS_NEW = "new";
        public const string ORDER_STATUS_ANALYZING = "analyzing";
        public const string ORDER_STATUS_RESULTS_RECEIVED = "results received";
        public const string ORDER_STATUS_SENT_TO_SERVER = "sent to server";
        public const string ORDER_STATUS_ERROR = "error";
    }
} 
