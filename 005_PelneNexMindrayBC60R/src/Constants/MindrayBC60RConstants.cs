namespace PelneNex.MindrayBC60R.Constants
{
    /// <summary>
    /// Константы приложения PelneNex для Mindray BC-60R
    /// </summary>
    public static class MindrayBC60RConstants
    {
        // HTTP настройки
        /// <summary>
        /// Интервал опроса сервера в секундах
        /// </summary>
        public const int DEFAULT_POLLING_INTERVAL_SECONDS = 0;

        /// <summary>
        /// Базовый URL HTTP сервера
        /// </summary>
        public const string DEFAULT_SERVER_BASE_URL = "http://203.0.113.10:8081";
        
        /// <summary>
        /// Порт для отправки результатов
        /// </summary>
        public const int DEFAULT_RESULT_SERVER_PORT = 5067;
        
        /// <summary>
        /// Порт для прослушивания заказов от сервера
        /// </summary>
        public const int DEFAULT_MINDRAY_BC60R_LISTEN_PORT = 1080;

        // TCP/IP настройки Mindray BC-60R
        /// <summary>
        /// TCP порт анализатора Mindray BC-60R по умолчанию
        /// </summary>
        public const int DEFAULT_ANALYZER_PORT = 5100;

        /// <summary>
        /// Режим подключения: анализатор подключается к нам
        /// </summary>
        public const string ANALYZER_CONNECTION_LISTEN = "listen";

        /// <summary>
        /// Режим подключения: мы подключаемся к анализатору
        /// </summary>
        public const string ANALYZER_CONNECTION_CONNECT = "connect";

        /// <summary>
        /// Интервал повторного подключения к анализатору (секунды)
        /// </summary>
        public const int DEFAULT_ANALYZER_CONNECT_RETRY_SECONDS = 5;

        /// <summary>
        /// Таймаут подключения к анализатору (мс)
        /// </summary>
        public const int DEFAULT_CONNECTION_TIMEOUT_MS = 10000;

        /// <summary>
        /// Таймаут чтения данных от анализатора (мс)
        /// </summary>
        public const int DEFAULT_READ_TIMEOUT_MS = 5000;

        // MLLP константы (протокол от Mindray BC-60R)
        /// <summary>
        /// Стартовый символ MLLP (0x0B)
        /// </summary>
        public const byte MLLP_START = 0x0B;

        /// <summary>
        /// Конечный символ MLLP (0x1C)
        /// </summary>
        public const byte MLLP_END = 0x1C;

        /// <summary>
        /// Разделитель сегментов MLLP (0x0D - Carriage Return)
        /// </summary>
        public const byte MLLP_CR = 0x0D;

        // Общие настройки
        /// <summary>
        /// Название анализатора
        /// </summary>
        public const string ANALYZER_NAME = "Mindray BC-60R";

        /// <summary>
        /// Название адаптера
        /// </summary>
        public const string ADAPTER_NAME = "ЕНОТ";

        // Валидация
        /// <summary>
        /// Минимальная длина EquipmentId
        /// </summary>
        public const int MIN_EQUIPMENT_ID_LENGTH = 5;

        /// <summary>
        /// Максимальная длина EquipmentId
        /// </summary>
        public const int MAX_EQUIPMENT_ID_LENGTH = 100;

        // Хранилище
        /// <summary>
        /// Максимальное количество записей в БД
        /// </summary>
        public const int MAX_DATABASE_RECORDS = 100;

        // Статусы заказов
        /// <summary>
        /// Статус заказа: новый
        /// </summary>
        public const string ORDER_STATUS_NEW = "new";

        /// <summary>
        /// Статус заказа: анализируется
        /// </summary>
        public const string ORDER_STATUS_ANALYZING = "analyzing";

        /// <summary>
        /// Статус заказа: получены результаты
        /// </summary>
        public const string ORDER_STATUS_RESULTS_RECEIVED = "results received";

        /// <summary>
        /// Статус заказа: отправлено на сервер
        /// </summary>
        public const string ORDER_STATUS_SENT_TO_SERVER = "sent to server";

        /// <summary>
        /// Статус заказа: ошибка
        /// </summary>
        public const string ORDER_STATUS_ERROR = "error";
    }
}
