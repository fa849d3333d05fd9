using PelneNex.ClientNotifications.Configuration;
using PelneNex.Core.Adapters;
using PelneNex.MindrayBC60R.Constants;

namespace PelneNex.MindrayBC60R.Configuration
{
    /// <summary>
    /// Configuration settings for the MindrayBC60R analyzer
    /// Inherits from AdapterConfiguration with analyzer-specific settings
    /// </summary>
    public class MindrayBC60RConfiguration : AdapterConfiguration, IClientNotificationAppConfiguration
    {
        /// <summary>
        /// Analyzer connection mode: "listen" (server) or "client" (TCP/IP)
        /// Default: "listen"
        /// </summary>
        public string AnalyzerConnectionMode { get; set; } = "listen";

        /// <summary>
        /// Analyzer IP address (required for client mode)
        /// Only applies when AnalyzerConnectionMode = "client"
        /// Default: "" (empty)
        /// </summary>
        public string AnalyzerHost { get; set; } = "";

        /// <summary>
        /// Analyzer TCP/IP port (required for client mode)
        /// Only applies when AnalyzerConnectionMode = "client"
        /// Default: 5100
        /// </summary>
        public int AnalyzerPort { get; set; } = MindrayBC60RConstants.DEFAULT_ANALYZER_PORT;

        /// <summary>
        /// Reconnection retry interval in seconds
        /// Only applies when AnalyzerConnectionMode = "client"
        /// If 0, no reconnection attempts
        /// Default: 5
        /// </summary>
        public int AnalyzerConnectRetrySeconds { get; set; } = MindrayBC60RConstants.DEFAULT_ANALYZER_CONNECT_RETRY_SECONDS;

        /// <summary>
        /// Local listen port for receiving analyzer connections when in server mode.
        /// Only applies when AnalyzerConnectionMode = "listen"
        /// Default: 1080
        /// </summary>
        public int MindrayBC60RListenPort { get; set; } = MindrayBC60RConstants.DEFAULT_MINDRAY_BC60R_LISTEN_PORT;

        /// <summary>
        /// Polling interval in seconds for automatic result checking
        /// 0 = polling disabled (use manual request only)
        /// Default: 0
        /// </summary>
        public int PollingIntervalSeconds { get; set; } = MindrayBC60RConstants.DEFAULT_POLLING_INTERVAL_SECONDS;

        /// <summary>
        /// Base URL of the LIS server (without trailing /api)
        /// 
        /// Default: "http://203.0.113.10:8081"
        /// </summary>
        public string ServerBaseUrl { get; set; } = "http://203.0.113.10:8081";

        /// <summary>
        /// Port of the local HTTP server that receives result pushes from the LIS server.
        /// The LIS server will POST to: http://&lt;client_ip&gt;:&lt;ResultServerPort&gt;/api/results
        /// Must match the port registered on the LIS server for this machine.
        /// Default: 5067
        /// </summary>
        public int ResultServerPort { get; set; } = MindrayBC60RConstants.DEFAULT_RESULT_SERVER_PORT;

        /// <summary>
        /// Analyzer read timeout in milliseconds for client mode
        /// If no data is received within this timeout, log warning but continue attempting to read
        /// Default: 5000 (5 seconds)
        /// </summary>
        public int AnalyzerReadTimeoutMs { get; set; } = MindrayBC60RConstants.DEFAULT_READ_TIMEOUT_MS;

        /// <summary>
        /// Poll the server for client notifications.
        /// Default: true
        /// </summary>
        public bool NotificationsEnabled { get; set; } = true;

        /// <summary>
        /// Notification polling interval in seconds (15-3600).
        /// Default: 60
        /// </summary>
        public int NotificationsPollingIntervalSeconds { get; set; } = 60;

        /// <summary>
        /// The constructor replaces the base default database path, so this analyzer writes to its
        /// own file unless the path is set afterwards.
        /// </summary>
        public MindrayBC60RConfiguration()
        {
            // A relative path, so the database file lands under the working directory, and
            // DatabaseManager creates the "data" folder when it is missing.
            DatabasePath = "data/mindraybc60r_client.db";
        }
    }
}
