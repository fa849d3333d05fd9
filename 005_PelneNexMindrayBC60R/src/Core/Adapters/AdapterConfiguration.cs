namespace PelneNex.MindrayBC60R.Core.Adapters
{
    /// <summary>
    /// Configuration for Universal Equipment Adapter
    /// </summary>
    public class AdapterConfiguration
    {
        /// <summary>
        /// Central server base URL
        /// </summary>
        public string BaseUrl { get; set; }

        /// <summary>
        /// Adapter machine IP address
        /// </summary>
        public string AdapterHost { get; set; }

        /// <summary>
        /// Adapter machine port
        /// </summary>
        public int AdapterPort { get; set; }

        /// <summary>
        /// Username for server authentication
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Password for server authentication
        /// </summary>
        public string Password { get; set; }

        /// <summary>
        /// LIS2-A2 protocol version (1.6 or 2)
        /// </summary>
        public string Version { get; set; } = "1.6";

        /// <summary>
        /// HTTP and TCP timeout in milliseconds
        /// </summary>
        public int TimeoutMs { get; set; } = 30000;

        /// <summary>
        /// Equipment identifier (must correspond to provision ID on central server)
        /// </summary>
        public string EquipmentId { get; set; }

        /// <summary>
        /// Days to keep log files (older files will be deleted)
        /// </summary>
        public int LogRetentionDays { get; set; } = 90;

        /// <summary>
        /// COM port for serial communication (e.g., "COM1", "COM2")
        /// Empty string means serial port is disabled
        /// </summary>
        public string ComPort { get; set; }

        /// <summary>
        /// Baud rate for serial communication (e.g., 9600, 115200)
        /// </summary>
        public int BaudRate { get; set; } = 0;

        /// <summary>
        /// Enable database logging for analysis results
        /// </summary>
        public bool EnableDatabaseLogging { get; set; } = true;

        /// <summary>
        /// Path to SQLite database file
        /// </summary>
        public string DatabasePath { get; set; } = "data/easylyte.db";

        /// <summary>
        /// Number of records per page for database queries
        /// </summary>
        public int DatabasePageSize { get; set; } = 20;
    }
}
