using System;
using System.Collections.Generic;
using System.Data.SQLite;
using PelneNex.ClientNotifications.Models;

namespace PelneNex.ClientNotifications.Data
{
    /// <summary>
    /// Хранилище уведомлений программы (таблица {prefix}_client_notifications).
    /// </summary>
    public class ClientNotificationRepository
    {
        private readonly IClientNotificationsDatabase _database;
        private readonly string _table;

        public ClientNotificationRepository(IClientNotificationsDatabase database, string prefix)
        {
            _database = database;
            _table = ClientNotificationSchema.TableName(prefix);
        }

        /// <summary>
        /// Stored notices the user has not opened yet.
        /// </summary>
        public int CountPendingVisualUnread()
        {
            return Run($"SELECT COUNT(*) FROM {_table} WHERE opened_datetime IS NULL",
                command => Convert.ToInt32(command.ExecuteScalar()));
        }

        /// <summary>
        /// Stores a notice unless its server id is already stored; true when it is new.
        /// </summary>
        public bool SaveIfNew(ClientNotificationDto notice)
        {
            return Run($@"INSERT OR IGNORE INTO {_table} (notification_id, title, body, severity, received_datetime)
                          VALUES (@p0, @p1, @p2, @p3, @p4)",
                command => command.ExecuteNonQuery() == 1,
                notice.Id, notice.Title, notice.Body, notice.Severity, DateTime.Now);
        }

        /// <summary>
        /// Marks a notice read; true only the first time, when its "opened" acknowledgement is due.
        /// </summary>
        public bool MarkOpened(long notificationId)
        {
            return Run($"UPDATE {_table} SET opened_datetime = @p0 WHERE notification_id = @p1 AND opened_datetime IS NULL",
                command => command.ExecuteNonQuery() == 1,
                DateTime.Now, notificationId);
        }

        /// <summary>
        /// Ids of opened notices whose "opened" acknowledgement the server has not taken yet.
        /// </summary>
        public List<long> GetUnsentOpenedAcks()
        {
            return Run($"SELECT notification_id FROM {_table} WHERE opened_datetime IS NOT NULL AND opened_ack_sent = 0",
                command =>
                {
                    var ids = new List<long>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                            ids.Add(reader.GetInt64(0));
                    }
                    return ids;
                });
        }

        public void MarkOpenedAckSent(long notificationId)
        {
            Run($"UPDATE {_table} SET opened_ack_sent = 1 WHERE notification_id = @p0",
                command => command.ExecuteNonQuery(),
                notificationId);
        }

        /// <summary>
        /// Every stored notice, newest first, with the time it arrived and whether it was opened.
        /// </summary>
        public List<(ClientNotificationDto Notice, DateTime ReceivedAt, bool IsRead)> GetHistory()
        {
            return Run($@"SELECT notification_id, title, body, severity, received_datetime, opened_datetime IS NOT NULL
                          FROM {_table} ORDER BY received_datetime DESC, notification_id DESC",
                command =>
                {
                    var history = new List<(ClientNotificationDto, DateTime, bool)>();
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var notice = new ClientNotificationDto
                            {
                                Id = reader.GetInt64(0),
                                Title = reader.IsDBNull(1) ? null : reader.GetString(1),
                                Body = reader.IsDBNull(2) ? null : reader.GetString(2),
                                Severity = reader.IsDBNull(3) ? null : reader.GetString(3)
                            };
                            history.Add((notice, reader.GetDateTime(4), reader.GetInt64(5) != 0));
                        }
                    }
                    return history;
                });
        }

        /// <summary>
        /// Runs one statement on its own connection; values bind to @p0, @p1, ... in order.
        /// </summary>
        private T Run<T>(string sql, Func<SQLiteCommand, T> action, params object[] values)
        {
            using (var connection = _database.GetConnection())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
                return action(command);
            }
        }
    }
}
