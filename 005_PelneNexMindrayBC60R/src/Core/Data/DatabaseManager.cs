using System;
using System.Data.SQLite;
using System.IO;

namespace PelneNex.Core.Data
{
    /// <summary>
    /// Manages SQLite database connections and operations
    /// </summary>
    public class DatabaseManager : IDisposable
    {
        private readonly string _connectionString;
        
        /// <summary>
        /// Gets the database file path for diagnostics
        /// </summary>
        public string DatabasePath { get; }

        /// <summary>
        /// Initializes a new instance of DatabaseManager
        /// </summary>
        /// <param name="dbPath">Path to SQLite database file</param>
        public DatabaseManager(string dbPath)
        {
            if (string.IsNullOrEmpty(dbPath))
                throw new ArgumentException("Database path cannot be null or empty", nameof(dbPath));

            // The path is stored exactly as given. A relative path such as "data/x.db" resolves
            // against the process working directory.
            DatabasePath = dbPath;

            // Ensure directory exists
            var directory = Path.GetDirectoryName(dbPath);
            // Path.GetDirectoryName returns empty for a bare file name, and that case skips
            // directory creation and uses the working directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // BusyTimeout=30000 makes a locked database wait up to 30 seconds before an operation
            // fails.
            _connectionString = $"Data Source={dbPath};Version=3;Journal Mode=WAL;BusyTimeout=30000;";
        }

        /// <summary>
        /// Initializes the database and creates necessary tables if they don't exist
        /// </summary>
        public void InitializeDatabase()
        {
            using (var connection = GetConnection())
            {
                // Set WAL mode for better concurrency
                using (var pragmaCommand = connection.CreateCommand())
                {
                    // WAL mode is recorded in the database file itself, so it stays in effect for
                    // later connections.
                    pragmaCommand.CommandText = "PRAGMA journal_mode=WAL;";
                    pragmaCommand.ExecuteNonQuery();
                }

                // Create tables
                CreateTables(connection);
            }
        }

        /// <summary>
        /// Gets a database connection
        /// </summary>
        /// <returns>An open SQLite connection</returns>
        public SQLiteConnection GetConnection()
        {
            // Every call returns a new, already opened connection, and the caller must dispose it.
            var connection = new SQLiteConnection(_connectionString);
            connection.Open();
            return connection;
        }

        /// <summary>
        /// Creates the initial database tables
        /// </summary>
        /// <param name="connection">The database connection</param>
        private void CreateTables(SQLiteConnection connection)
        {
            string createAnalysisResultsTableSql = @"
                CREATE TABLE IF NOT EXISTS analysis_results (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    specimen_id TEXT,
                    equipment_id TEXT NOT NULL,
                    sample_type TEXT,
                    received_datetime DATETIME NOT NULL,
                    raw_data TEXT,
                    sent_datetime DATETIME,
                    hl7_message TEXT,
                    ack_response TEXT
                );";

            string createIndexOnAnalysisResultsSql = @"
                CREATE INDEX IF NOT EXISTS idx_analysis_results_received_datetime 
                    ON analysis_results(received_datetime DESC);";

            string createIndexOnSpecimenIdSql = @"
                CREATE INDEX IF NOT EXISTS idx_analysis_results_specimen_id 
                    ON analysis_results(specimen_id);";

            string createAnalysisResultItemsTableSql = @"
                CREATE TABLE IF NOT EXISTS analysis_result_items (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    analysis_result_id INTEGER NOT NULL,
                    analyte_code TEXT NOT NULL,
                    analyte_value TEXT NOT NULL,
                    sequence_number INTEGER,
                    FOREIGN KEY (analysis_result_id) REFERENCES analysis_results(id) ON DELETE CASCADE
                );";

            string createIndexOnAnalysisResultItemsSql = @"
                CREATE INDEX IF NOT EXISTS idx_analysis_result_items_analysis_result_id 
                    ON analysis_result_items(analysis_result_id);";

            using (var command = connection.CreateCommand())
            {
                command.CommandText = createAnalysisResultsTableSql;
                // Every statement uses IF NOT EXISTS, so running initialization again on an
                // existing database changes nothing.
                command.ExecuteNonQuery();

                command.CommandText = createIndexOnAnalysisResultsSql;
                command.ExecuteNonQuery();

                command.CommandText = createIndexOnSpecimenIdSql;
                command.ExecuteNonQuery();

                command.CommandText = createAnalysisResultItemsTableSql;
                command.ExecuteNonQuery();

                command.CommandText = createIndexOnAnalysisResultItemsSql;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Disposes the DatabaseManager
        /// </summary>
        public void Dispose()
        {
            // No resources to dispose in this implementation
            // Each connection is disposed after use via GetConnection()
        }
    }
}
