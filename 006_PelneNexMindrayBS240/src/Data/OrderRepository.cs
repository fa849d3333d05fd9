/*
 * Keeps analyzer orders and their requested tests in two SQLite tables whose names come from a
 * fixed prefix chosen by the public constructor. SaveOrderAsync upserts an order and rewrites its
 * test list in one transaction. UpdateOrderStatusAsync changes the status and stamps times along
 * the way. Every read goes through QueryOrdersAsync, which loads the order rows, then each order's
 * tests in saved order, then fills gaps from the stored HL7 text. Each method opens its own
 * connection from the database manager and runs the blocking ADO.NET calls on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Threading.Tasks;
using PelneNex.Core.Data;
using PelneNex.MindrayBS240.Hl7;
using PelneNex.MindrayBS240.Models;
using PelneNex.PointcareV3.Data;

namespace PelneNex.MindrayBS240.Data
{
    /// <summary>
    /// Репозиторий заданий в таблицах программы ({prefix}_orders и {prefix}_order_tests).
    /// </summary>
    public class OrderRepository : IOrderRepository
    {
        /// <summary>
        /// This column order fixes the reader indexes in QueryOrdersAsync and the VALUES order in
        /// SaveOrderAsync, so changing one means changing the others.
        /// </summary>
        private const string OrderColumns = "urit_id, uuid, version, request_date, name_of_animal, name_of_owner, birth_date, gender, age, weight, status, hl7_message";

        private readonly DatabaseManager _databaseManager;
        private readonly string _orders;
        private readonly string _orderTests;

        /// <summary>
        /// Each public constructor fixes the prefix, so the table names interpolated into SQL only
        /// ever come from the literals "mindraybs240" and "pointcare".
        /// </summary>
        public OrderRepository(MindrayBS240DatabaseManager databaseManager) : this(databaseManager, "mindraybs240") { }

        public OrderRepository(PointcareDatabaseManager databaseManager) : this(databaseManager, "pointcare") { }

        private OrderRepository(DatabaseManager databaseManager, string tablePrefix)
        {
            _databaseManager = databaseManager ?? throw new ArgumentNullException(nameof(databaseManager));
            _orders = tablePrefix + "_orders";
            _orderTests = tablePrefix + "_order_tests";
        }

        /// <summary>
        /// Новое задание сохраняется со статусом "new"; для уже известного обновляются данные, статус остаётся.
        /// </summary>
        public async Task SaveOrderAsync(RequestPost order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            using (var connection = _databaseManager.GetConnection())
            using (var transaction = connection.BeginTransaction())
            {
                // ON CONFLICT(urit_id) needs a unique key on urit_id. The update leaves out status
                // and added_at, so re-saving an order already at "analyzing" keeps that status and
                // its place in added_at order, while updated_at is refreshed.
                using (var command = new SQLiteCommand($@"
                    INSERT INTO {_orders} ({OrderColumns}, added_at)
                    VALUES (@urit_id, @uuid, @version, @request_date, @name_of_animal, @name_of_owner, @birth_date, @gender, @age, @weight, @status, @hl7_message, @now)
                    ON CONFLICT(urit_id) DO UPDATE SET
                        uuid = excluded.uuid, version = excluded.version, request_date = excluded.request_date,
                        name_of_animal = excluded.name_of_animal, name_of_owner = excluded.name_of_owner,
                        birth_date = excluded.birth_date, gender = excluded.gender, age = excluded.age,
                        weight = excluded.weight, hl7_message = excluded.hl7_message, updated_at = @now;", connection, transaction))
                {
                    command.Parameters.AddWithValue("@urit_id", order.UritId);
                    // A null uuid is stored as "" because QueryOrdersAsync reads this column with
                    // GetString, which needs a non-null value.
                    command.Parameters.AddWithValue("@uuid", order.Uuid ?? "");
                    command.Parameters.AddWithValue("@version", (object)order.Version ?? DBNull.Value);
                    command.Parameters.AddWithValue("@request_date", (object)order.RequestDate ?? DBNull.Value);
                    command.Parameters.AddWithValue("@name_of_animal", (object)order.NameOfAnimal ?? DBNull.Value);
                    command.Parameters.AddWithValue("@name_of_owner", (object)order.NameOfOwner ?? DBNull.Value);
                    command.Parameters.AddWithValue("@birth_date", (object)order.BirthDate ?? DBNull.Value);
                    command.Parameters.AddWithValue("@gender", (object)order.Gender ?? DBNull.Value);
                    command.Parameters.AddWithValue("@age", (object)order.Age ?? DBNull.Value);
                    command.Parameters.AddWithValue("@weight", (object)order.Weight ?? DBNull.Value);
                    // The "new" default only takes effect on insert, since the conflict update
                    // does not touch status.
                    command.Parameters.AddWithValue("@status", order.Status ?? "new");
                    command.Parameters.AddWithValue("@hl7_message", (object)order.Hl7Message ?? DBNull.Value);
                    command.Parameters.AddWithValue("@now", DateTime.Now);
                    await Task.Run(() => command.ExecuteNonQuery());
                }

                // Old tests are deleted first, so a re-saved order with fewer tests keeps none of
                // the previous ones.
                using (var deleteTests = new SQLiteCommand($"DELETE FROM {_orderTests} WHERE urit_id = @urit_id;", connection, transaction))
                {
                    deleteTests.Parameters.AddWithValue("@urit_id", order.UritId);
                    await Task.Run(() => deleteTests.ExecuteNonQuery());
                }

                // Sequence numbers follow list order from 1, so tests [A, B] are stored as 1 and
                // 2, and readers sort by them to restore that order.
                int sequence = 1;
                foreach (var testCode in order.ResearchRequest ?? new List<string>())
                {
                    using (var insertTest = new SQLiteCommand($"INSERT INTO {_orderTests} (urit_id, test_code, sequence_number) VALUES (@urit_id, @test_code, @sequence);", connection, transaction))
                    {
                        insertTest.Parameters.AddWithValue("@urit_id", order.UritId);
                        insertTest.Parameters.AddWithValue("@test_code", testCode);
                        insertTest.Parameters.AddWithValue("@sequence", sequence++);
                        await Task.Run(() => insertTest.ExecuteNonQuery());
                    }
                }

                // Nothing is visible to other connections until this point. An exception before it
                // disposes the transaction without a commit, so the order and its tests stay as
                // they were.
                transaction.Commit();
            }
        }

        public async Task<RequestPost> GetOrderByUritIdAsync(long uritId)
        {
            // urit_id is the upsert's conflict key, so at most one row matches.
            var orders = await QueryOrdersAsync("WHERE urit_id = @value", uritId);
            return orders.Count > 0 ? orders[0] : null;
        }

        public async Task<RequestPost> GetOrderByUuidAsync(string uuid)
        {
            // uuid is not the upsert key, so several rows may share it; the most recently added
            // one is returned.
            var orders = await QueryOrdersAsync("WHERE uuid = @value ORDER BY added_at DESC LIMIT 1", uuid);
            return orders.Count > 0 ? orders[0] : null;
        }

        public Task<List<RequestPost>> GetNewOrdersAsync()
        {
            // Oldest first, so orders come back in the order they arrived.
            return QueryOrdersAsync("WHERE status = @value ORDER BY added_at", "new");
        }

        /// <summary>Задания, ещё не дошедшие до сервера и не ушедшие в ошибку: new, analyzing, results received.</summary>
        public Task<List<RequestPost>> GetActiveQueueOrdersAsync()
        {
            // This condition does not use @value, so null is passed.
            return QueryOrdersAsync("WHERE status NOT IN ('sent to server', 'error') ORDER BY added_at", null);
        }

        public Task<List<RequestPost>> GetAllOrdersAsync(int page, int pageSize)
        {
            // page is 1-based: page 3 with pageSize 50 gives OFFSET 100 LIMIT 50, newest first.
            return QueryOrdersAsync("ORDER BY added_at DESC LIMIT @limit OFFSET @value", (page - 1) * pageSize, pageSize);
        }

        public async Task<int> GetTotalOrdersCountAsync()
        {
            using (var connection = _databaseManager.GetConnection())
            using (var command = new SQLiteCommand($"SELECT COUNT(*) FROM {_orders};", connection))
            {
                return await Task.Run(() => Convert.ToInt32(command.ExecuteScalar()));
            }
        }

        /// <summary>Статус "analyzing" ставит sent_at, "sent to server" — acked_at.</summary>
        public async Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null)
        {
            // Both timestamps use CASE so that other statuses keep the earlier value, while
            // setting "analyzing" again moves sent_at forward. error_message is always
            // overwritten, so a call without one clears an earlier error.
            using (var connection = _databaseManager.GetConnection())
            using (var command = new SQLiteCommand($@"
                UPDATE {_orders} SET status = @status, error_message = @error_message, updated_at = @now,
                    sent_at = CASE WHEN @status = 'analyzing' THEN @now ELSE sent_at END,
                    acked_at = CASE WHEN @status = 'sent to server' THEN @now ELSE acked_at END
                WHERE urit_id = @urit_id;", connection))
            {
                command.Parameters.AddWithValue("@status", status);
                command.Parameters.AddWithValue("@error_message", (object)errorMessage ?? DBNull.Value);
                command.Parameters.AddWithValue("@now", DateTime.Now);
                command.Parameters.AddWithValue("@urit_id", uritId);
                await Task.Run(() => command.ExecuteNonQuery());
            }
        }

        public async Task DeleteOrderAsync(long uritId)
        {
            using (var connection = _databaseManager.GetConnection())
            using (var command = new SQLiteCommand($"DELETE FROM {_orderTests} WHERE urit_id = @urit_id; DELETE FROM {_orders} WHERE urit_id = @urit_id;", connection))
            {
                // Both DELETE statements run in one command, tests before the order; a uritId with
                // no rows changes nothing.
                command.Parameters.AddWithValue("@urit_id", uritId);
                await Task.Run(() => command.ExecuteNonQuery());
            }
        }

        /// <summary>"analyzing" и "results received" считаются отправленными (Sent), "sent to server" — подтверждёнными (Acked).</summary>
        public async Task<OrderStatistics> GetStatisticsAsync()
        {
            // In SQLite a comparison yields 0 or 1, so SUM counts the matching rows. On an empty
            // table SUM gives NULL, which COALESCE turns into 0, and COUNT(*) already gives 0.
            // Statuses new, analyzing and error give Total 3, New 1, Sent 1, Acked 0, Error 1.
            using (var connection = _databaseManager.GetConnection())
            using (var command = new SQLiteCommand($@"
                SELECT COUNT(*),
                       COALESCE(SUM(status = 'new'), 0),
                       COALESCE(SUM(status IN ('analyzing', 'results received')), 0),
                       COALESCE(SUM(status = 'sent to server'), 0),
                       COALESCE(SUM(status = 'error'), 0)
                FROM {_orders};", connection))
            using (var reader = await Task.Run(() => command.ExecuteReader()))
            {
                // An aggregate without GROUP BY returns exactly one row, so Read needs no check.
                reader.Read();
                return new OrderStatistics
                {
                    Total = Convert.ToInt32(reader.GetValue(0)),
                    New = Convert.ToInt32(reader.GetValue(1)),
                    Sent = Convert.ToInt32(reader.GetValue(2)),
                    Acked = Convert.ToInt32(reader.GetValue(3)),
                    Error = Convert.ToInt32(reader.GetValue(4))
                };
            }
        }

        /// <summary>
        /// Читает задания с их тестами; данные, которых нет в строке (кличка, хозяин, тесты, дата),
        /// достраиваются из сохранённого HL7 сообщения задания.
        /// </summary>
        private async Task<List<RequestPost>> QueryOrdersAsync(string whereAndOrder, object value, int? limit = null)
        {
            var orders = new List<RequestPost>();
            using (var connection = _databaseManager.GetConnection())
            {
                using (var command = new SQLiteCommand($"SELECT {OrderColumns} FROM {_orders} {whereAndOrder};", connection))
                {
                    // Both parameters are added on every call, and the whereAndOrder text decides
                    // which ones it uses; only GetAllOrdersAsync passes a limit.
                    command.Parameters.AddWithValue("@value", value);
                    command.Parameters.AddWithValue("@limit", limit);
                    using (var reader = await Task.Run(() => command.ExecuteReader()))
                    {
                        while (await reader.ReadAsync())
                        {
                            // ResearchRequest starts empty and is filled in the second pass below,
                            // once this reader is closed.
                            orders.Add(new RequestPost
                            {
                                UritId = reader.GetInt64(0),
                                Uuid = reader.GetString(1),
                                Version = reader.IsDBNull(2) ? null : reader.GetString(2),
                                RequestDate = reader.IsDBNull(3) ? null : reader.GetString(3),
                                NameOfAnimal = reader.IsDBNull(4) ? null : reader.GetString(4),
                                NameOfOwner = reader.IsDBNull(5) ? null : reader.GetString(5),
                                BirthDate = reader.IsDBNull(6) ? null : reader.GetString(6),
                                Gender = reader.IsDBNull(7) ? null : reader.GetString(7),
                                Age = reader.IsDBNull(8) ? null : reader.GetString(8),
                                Weight = reader.IsDBNull(9) ? null : reader.GetString(9),
                                Status = reader.GetString(10),
                                Hl7Message = reader.IsDBNull(11) ? null : reader.GetString(11),
                                ResearchRequest = new List<string>()
                            });
                        }
                    }
                }

                // Tests are read per order after the first reader is disposed, on the same
                // connection, so n orders take n + 1 queries.
                foreach (var order in orders)
                {
                    using (var command = new SQLiteCommand($"SELECT test_code FROM {_orderTests} WHERE urit_id = @urit_id ORDER BY sequence_number;", connection))
                    {
                        command.Parameters.AddWithValue("@urit_id", order.UritId);
                        using (var reader = await Task.Run(() => command.ExecuteReader()))
                        {
                            while (await reader.ReadAsync())
                                order.ResearchRequest.Add(reader.GetString(0));
                        }
                    }
                    // Runs after the tests are loaded, so it sees the stored test list as well as
                    // the row's fields.
                    OmlDsrParser.EnrichFromHl7Message(order);
                }
            }
            return orders;
        }
    }
}
