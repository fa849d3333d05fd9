/*
 * Sets up the SQLite schema for the Mindray BS-240 program on top of the shared base schema.
 * InitializeDatabase runs the base setup, then opens one connection that is used first to rename
 * any c10_* tables to mindraybs240_* names, and then to create the orders, order-tests and
 * result-metadata tables, their indexes, and the client-notification tables under the
 * "mindraybs240" prefix. Every create statement uses IF NOT EXISTS, so calling it again on an
 * existing database leaves data in place.
 */
using System.Data.SQLite;
using PelneNex.ClientNotifications.Data;
using PelneNex.Core.Data;

namespace PelneNex.MindrayBS240.Data
{
    /// <summary>
    /// Database manager for Mindray BS-240 analyzer.
    /// Extends base DatabaseManager with BS-240-specific tables and schema.
    /// </summary>
    public class MindrayBS240DatabaseManager : DatabaseManager, IClientNotificationsDatabase
    {
        public MindrayBS240DatabaseManager(string dbPath) : base(dbPath) { }

        /// <summary>
        /// Initializes the base database schema, then adds Mindray BS-240 tables.
        /// Migrates from c10_* tables if present (one-time).
        /// </summary>
        public void InitializeDatabase()
        {
            base.InitializeDatabase();

            // Migration and table creation share this one connection, which is disposed once both
            // finish.
            using (var connection = GetConnection())
            {
                // Must run before table creation: CREATE TABLE IF NOT EXISTS would make an empty
                // mindraybs240_orders, and the check below would then see it and skip the rename,
                // leaving the c10_* data unused.
                MigrateFromC10IfNeeded(connection);
                CreateMindrayBS240Tables(connection);
            }
        }

        /// <summary>
        /// Migrates per-instance tables from c10_* to mindraybs240_* if old names exist and new do not.
        /// </summary>
        private void MigrateFromC10IfNeeded(SQLiteConnection connection)
        {
            using (var checkC10Command = new SQLiteCommand(
                "SELECT name FROM sqlite_master WHERE type='table' AND name='c10_orders'",
                connection))
            {
                // ExecuteScalar returns null when the query yields no row, i.e. no c10_orders
                // table exists.
                if (checkC10Command.ExecuteScalar() == null)
                    return; // Nothing to migrate
            }

            using (var checkBS240Command = new SQLiteCommand(
                "SELECT name FROM sqlite_master WHERE type='table' AND name='mindraybs240_orders'",
                connection))
            {
                // If both the old and new tables exist, nothing is renamed, so the new tables keep
                // their data.
                if (checkBS240Command.ExecuteScalar() != null)
                    return; // Already migrated
            }

            // Only c10_orders was checked, so each rename assumes its c10_* table exists; any
            // exception is swallowed and initialization goes on, and renames that already ran stay
            // applied because each runs as a separate statement.
            try
            {
                using (var command = new SQLiteCommand("ALTER TABLE c10_orders RENAME TO mindraybs240_orders", connection))
                    command.ExecuteNonQuery();
                using (var command = new SQLiteCommand("ALTER TABLE c10_order_tests RENAME TO mindraybs240_order_tests", connection))
                    command.ExecuteNonQuery();
                using (var command = new SQLiteCommand("ALTER TABLE c10_result_metadata RENAME TO mindraybs240_result_metadata", connection))
                    command.ExecuteNonQuery();
            }
            catch
            {
                // Leave c10_* tables in place on failure; app will use mindraybs240_* (empty)
            }
        }

        /// <summary>
        /// Creates Mindray BS-240-specific tables (per-instance only, no analyzer_guid).
        /// </summary>
        private void CreateMindrayBS240Tables(SQLiteConnection connection)
        {
            // urit_id is declared INTEGER PRIMARY KEY, which in SQLite makes it the rowid, so it
            // is unique per order; uuid is NOT NULL but not unique.
            string createMindrayBS240OrdersTable = @"
                CREATE TABLE IF NOT EXISTS mindraybs240_orders (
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
                );";

            string createMindrayBS240OrdersUuidIndex = @"
                CREATE INDEX IF NOT EXISTS idx_mindraybs240_orders_uuid 
                    ON mindraybs240_orders(uuid);";

            string createMindrayBS240OrdersStatusIndex = @"
                CREATE INDEX IF NOT EXISTS idx_mindraybs240_orders_status 
                    ON mindraybs240_orders(status);";

            // Descending index on added_at, kept alongside the uuid and status lookup indexes.
            string createMindrayBS240OrdersAddedAtIndex = @"
                CREATE INDEX IF NOT EXISTS idx_mindraybs240_orders_added_at 
                    ON mindraybs240_orders(added_at DESC);";

            // The cascade from orders to their tests takes effect only when the connection has
            // SQLite foreign-key enforcement turned on.
            string createMindrayBS240OrderTestsTable = @"
                CREATE TABLE IF NOT EXISTS mindraybs240_order_tests (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    urit_id INTEGER NOT NULL,
                    test_code TEXT NOT NULL,
                    sequence_number INTEGER,
                    FOREIGN KEY (urit_id) REFERENCES mindraybs240_orders(urit_id) ON DELETE CASCADE
                );";

            // analysis_result_id is the primary key, so there is at most one metadata row per
            // analysis_results row.
            string createMindrayBS240ResultMetadataTable = @"
                CREATE TABLE IF NOT EXISTS mindraybs240_result_metadata (
                    analysis_result_id INTEGER PRIMARY KEY,
                    uuid TEXT,
                    urit_id INTEGER,
                    message_control_id TEXT,
                    FOREIGN KEY (analysis_result_id) REFERENCES analysis_results(id) ON DELETE CASCADE
                );";

            // One command object is reused; the orders table is created before its indexes, since
            // an index needs its table to exist.
            using (var command = connection.CreateCommand())
            {
                command.CommandText = createMindrayBS240OrdersTable;
                command.ExecuteNonQuery();

                command.CommandText = createMindrayBS240OrdersUuidIndex;
                command.ExecuteNonQuery();

                command.CommandText = createMindrayBS240OrdersStatusIndex;
                command.ExecuteNonQuery();

                command.CommandText = createMindrayBS240OrdersAddedAtIndex;
                command.ExecuteNonQuery();

                command.CommandText = createMindrayBS240OrderTestsTable;
                command.ExecuteNonQuery();

                command.CommandText = createMindrayBS240ResultMetadataTable;
                command.ExecuteNonQuery();

                ClientNotificationSchema.EnsureTables(connection, "mindraybs240");
            }
        }
    }
}
