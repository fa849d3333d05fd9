using System.Data.SQLite;

namespace PelneNex.ClientNotifications.Data
{
    /// <summary>
    /// Таблица уведомлений в базе программы.
    /// </summary>
    public static class ClientNotificationSchema
    {
        /// <summary>
        /// The program prefix ("pointcare", "mindraybs240") keeps each program's notices apart.
        /// </summary>
        internal static string TableName(string prefix)
        {
            return prefix + "_client_notifications";
        }

        /// <summary>
        /// Creates {prefix}_client_notifications if it is missing; running it again changes nothing.
        /// A notice opened here has opened_datetime set; opened_ack_sent becomes 1 once the server
        /// has taken the "opened" acknowledgement.
        /// </summary>
        public static void EnsureTables(SQLiteConnection connection, string prefix)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = $@"
                    CREATE TABLE IF NOT EXISTS {TableName(prefix)} (
                        notification_id INTEGER PRIMARY KEY,
                        title TEXT,
                        body TEXT,
                        severity TEXT,
                        received_datetime DATETIME NOT NULL,
                        opened_datetime DATETIME,
                        opened_ack_sent INTEGER NOT NULL DEFAULT 0
                    );";
                command.ExecuteNonQuery();
            }
        }
    }
}
