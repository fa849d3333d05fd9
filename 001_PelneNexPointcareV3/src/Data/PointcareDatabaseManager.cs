/*
 * Creates the Pointcare analyzer's SQLite schema on top of the shared base schema.
 * InitializeDatabase first lets the base create its tables. It then opens one connection and
 * creates the order, order-test and result-metadata tables with their indexes. Last, on that same
 * connection, it creates the notification table under the "pointcare" prefix. Each CREATE here
 * uses IF NOT EXISTS, so running it against an existing file keeps its rows.
 */
using System.Data.SQLite;
using PelneNex.ClientNotifications.Data;
using PelneNex.Core.Data;

namespace PelneNex.PointcareV3.Data
{
    /// <summary>
    /// Database manager for the Pointcare analyzer: the base result tables plus the program's
    /// pointcare_* tables (orders, their tests, result metadata) and its notification tables.
    /// </summary>
    public class PointcareDatabaseManager : DatabaseManager, IClientNotificationsDatabase
    {
        /// <summary>
        /// The path goes to the base unchanged, and no Pointcare table exists until
        /// InitializeDatabase is called.
        /// </summary>
        public PointcareDatabaseManager(string dbPath) : base(dbPath) { }

        /// <summary>
        /// The base schema comes first, because pointcare_result_metadata refers to analysis_results.
        /// </summary>
        public void InitializeDatabase()
        {
            base.InitializeDatabase();

            using (var connection = GetConnection())
            using (var command = connection.CreateCommand())
            {
                // pointcare_orders is keyed by urit_id, with uuid and status indexed.
                // pointcare_order_tests holds one row per test code of an order, and
                // pointcare_result_metadata holds one row per stored result, keyed by
                // analysis_results.id. The ON DELETE CASCADE clauses act only on connections where
                // SQLite foreign-key enforcement is switched on.
                command.CommandText = @"
                    CREATE TABLE IF NOT EXISTS pointcare_orders (
                        urit_id INTEGER PRIMARY KEY,
                        uuid TEXT NOT NULL,
                        version TEXT,
                        request_date TEXT,
                        name_of_animal TEXT,
                        name_of_owner TEXT,
                        birth_date TEXT,
                        gender TEXT,
                        age TEXT,
                        weight TEXT,
                        status TEXT NOT NULL,
                        hl7_message TEXT,
                        added_at DATETIME NOT NULL,
                        updated_at DATETIME,
                        sent_at DATETIME,
                        acked_at DATETIME,
                        error_message TEXT
                    );
                    CREATE INDEX IF NOT EXISTS idx_pointcare_orders_uuid ON pointcare_orders(uuid);
                    CREATE INDEX IF NOT EXISTS idx_pointcare_orders_status ON pointcare_orders(status);
                    CREATE TABLE IF NOT EXISTS pointcare_order_tests (
                        id INTEGER PRIMARY KEY AUTOINCREMENT,
                        urit_id INTEGER NOT NULL,
                        test_code TEXT NOT NULL,
                        sequence_number INTEGER,
                        FOREIGN KEY (urit_id) REFERENCES pointcare_orders(urit_id) ON DELETE CASCADE
                    );
                    CREATE TABLE IF NOT EXISTS pointcare_result_metadata (
                        analysis_result_id INTEGER PRIMARY KEY,
                        uuid TEXT,
                        urit_id INTEGER,
                        message_control_id TEXT,
                        FOREIGN KEY (analysis_result_id) REFERENCES analysis_results(id) ON DELETE CASCADE
                    );";
                // All the semicolon-separated statements above run in this single call, in the
                // order written, so the tables exist before their indexes are built.
                command.ExecuteNonQuery();

                // TableName appends "_client_notifications" to the prefix, giving
                // pointcare_client_notifications, so this program's notices stay in a table of
                // their own.
                ClientNotificationSchema.EnsureTables(connection, "pointcare");
            }
        }
    }
}
