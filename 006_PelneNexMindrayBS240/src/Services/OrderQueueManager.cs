/*
 * Keeps orders in an in-memory dictionary keyed by numeric ID, guarded by a single lock, and
 * mirrors each change to an optional repository. Each write goes to the repository first, where
 * failures are logged and swallowed, and then to memory, so the in-memory queue keeps working when
 * the database calls fail. Without a repository the queue lives only in memory. Removal sets the
 * stored status to the sent-to-server value but drops the order from memory, so repository
 * statistics still count it while the local fallback count does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelneNex.MindrayBS240.Data;
using PelneNex.PointcareV3.Data;
using PelneNex.Core.Logging;
using PelneNex.MindrayBS240.Models;

namespace PelneNex.MindrayBS240.Services
{
    /// <summary>Менеджер очереди заданий.</summary>
    public class OrderQueueManager
    {
        /// <summary>
        /// Keyed by order ID; every read and write takes _lock, and the first entry for an ID is
        /// kept while later ones are ignored.
        /// </summary>
        private readonly Dictionary<long, OrderItem> _orders = new Dictionary<long, OrderItem>();
        private readonly object _lock = new object();
        private readonly IOrderRepository _orderRepository;
        private readonly ErrorLogger _errorLogger;

        /// <summary>
        /// These strings are written to the repository as statuses and compared by value in memory,
        /// so changing one changes both what is stored and which statistic an order counts toward.
        /// </summary>
        public static string STATUS_NEW => "new";
        public static string STATUS_SENT => "analyzing";  // Отправлено на анализатор -> статус "analyzing"
        public static string STATUS_RESULTS_RECEIVED => "results received";  // Получены результаты -> статус "results received"
        public static string STATUS_ACKED => "sent to server";  // Отправлено на сервер -> статус "sent to server"
        public static string STATUS_ERROR => "error";

        /// <summary>
        /// Both dependencies are optional; with a repository, loading starts in the background and
        /// is not awaited, so the constructor returns before stored orders appear and early lookups
        /// may not find them.
        /// </summary>
        public OrderQueueManager(IOrderRepository orderRepository = null, ErrorLogger errorLogger = null)
        {
            _orderRepository = orderRepository;
            _errorLogger = errorLogger;
            
            // Загружаем задания из БД при инициализации
            if (_orderRepository != null)
            {
                Task.Run(async () => await LoadOrdersFromDatabaseAsync());
            }
        }

        private async Task LoadOrdersFromDatabaseAsync()
        {
            try
            {
                // Loaded orders keep their stored status, or new when it is null, and are skipped
                // if the same ID was added in the meantime.
                var orders = await _orderRepository.GetNewOrdersAsync();
                lock (_lock)
                {
                    foreach (var order in orders)
                    {
                        if (!_orders.ContainsKey(order.UritId))
                        {
                            _orders[order.UritId] = new OrderItem
                            {
                                Order = order,
                                Status = order.Status ?? STATUS_NEW,
                                AddedAt = DateTime.Now
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Load failures are only logged, leaving the queue with whatever was added
                // directly.
                _errorLogger?.LogError($"Ошибка загрузки заданий из БД: {ex.Message}", ex);
            }
        }

        /// <summary>Добавить задание в очередь.</summary>
        public async Task AddOrderAsync(RequestPost order)
        {
            // A null order throws; a failed repository save is logged, and the order is still
            // added to memory.
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // Сначала сохраняем в БД
            if (_orderRepository != null)
            {
                try
                {
                    await _orderRepository.SaveOrderAsync(order);
                }
                catch (Exception ex)
                {
                    _errorLogger?.LogError($"Ошибка сохранения задания в БД: {ex.Message}", ex);
                }
            }

            // Затем добавляем в память
            lock (_lock)
            {
                // An existing ID keeps its current entry and status, although the repository save
                // above still ran for it.
                if (!_orders.ContainsKey(order.UritId))
                {
                    _orders[order.UritId] = new OrderItem
                    {
                        Order = order,
                        Status = STATUS_NEW,
                        AddedAt = DateTime.Now
                    };
                }
            }
        }

        /// <summary>Ищет UritId задания по Uuid (для матчинга ответа от анализатора).</summary>
        public long GetUritIdByUuid(string uuid)
        {
            // Scans linearly, comparing trimmed values case-insensitively; with duplicate UUIDs
            // the first one enumerated wins, and a blank input returns 0 without scanning.
            if (string.IsNullOrWhiteSpace(uuid))
                return 0;
            lock (_lock)
            {
                foreach (var o in _orders.Values)
                {
                    var u = o.Order?.Uuid;
                    if (!string.IsNullOrEmpty(u) && string.Equals(u.Trim(), uuid.Trim(), StringComparison.OrdinalIgnoreCase))
                        return o.Order.UritId;
                }
            }
            return 0;
        }

        /// <summary>Получить задания для отправки.</summary>
        public List<RequestPost> GetNewOrders()
        {
            // Returns a new list, so callers can iterate over it after the lock is released.
            lock (_lock)
            {
                return _orders.Values
                    .Where(o => o.Status == STATUS_NEW)
                    .Select(o => o.Order)
                    .ToList();
            }
        }

        /// <summary>Обновить статус задания.</summary>
        public async Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null)
        {
            // Обновляем статус в БД
            if (_orderRepository != null)
            {
                try
                {
                    // The repository is updated even for an ID that is not held in memory; the
                    // in-memory update below skips unknown IDs.
                    await _orderRepository.UpdateOrderStatusAsync(uritId, status, errorMessage);
                }
                catch (Exception ex)
                {
                    _errorLogger?.LogError($"Ошибка обновления статуса в БД: {ex.Message}", ex);
                }
            }

            // Обновляем статус в памяти
            lock (_lock)
            {
                if (_orders.ContainsKey(uritId))
                {
                    _orders[uritId].Status = status;
                    _orders[uritId].UpdatedAt = DateTime.Now;
                }
            }
        }

        /// <summary>Удалить задание из очереди.</summary>
        public async Task RemoveOrderAsync(long uritId)
        {
            // Обновляем статус в БД
            if (_orderRepository != null)
            {
                try
                {
                    // Only the stored status is updated, to the sent-to-server value, while memory
                    // drops the order entirely; removing an unknown ID changes nothing in memory.
                    await _orderRepository.UpdateOrderStatusAsync(uritId, STATUS_ACKED, null);
                }
                catch (Exception ex)
                {
                    _errorLogger?.LogError($"Ошибка обновления статуса задания в БД: {ex.Message}", ex);
                }
            }

            // Удаляем из памяти
            lock (_lock)
            {
                _orders.Remove(uritId);
            }
        }

        /// <summary>Получить статистику очереди.</summary>
        public async Task<OrderQueueStatistics> GetStatisticsAsync()
        {
            // Repository counts are used first; memory is counted only when that call throws. In
            // memory, analyzing and results received both count as Sent, so statuses new,
            // analyzing, results received and error give Total 4, New 1, Sent 2, Acked 0, Error 1.
            if (_orderRepository != null)
            {
                try
                {
                    var dbStats = await _orderRepository.GetStatisticsAsync();
                    return new OrderQueueStatistics
                    {
                        Total = dbStats.Total,
                        New = dbStats.New,
                        Sent = dbStats.Sent,
                        Acked = dbStats.Acked,
                        Error = dbStats.Error
                    };
                }
                catch (Exception ex)
                {
                    _errorLogger?.LogError($"Ошибка получения статистики из БД: {ex.Message}", ex);
                    // Fallback на локальную статистику
                }
            }

            // Локальная статистика или fallback
            lock (_lock)
            {
                return new OrderQueueStatistics
                {
                    Total = _orders.Count,
                    New = _orders.Values.Count(o => o.Status == STATUS_NEW),
                    // Статусы "analyzing" и "results received" считаются как "Отправлено" (Sent)
                    Sent = _orders.Values.Count(o => o.Status == STATUS_SENT || o.Status == STATUS_RESULTS_RECEIVED),
                    Acked = _orders.Values.Count(o => o.Status == STATUS_ACKED),
                    Error = _orders.Values.Count(o => o.Status == STATUS_ERROR)
                };
            }
        }

        /// <summary>Проверить наличие задания.</summary>
        public bool ContainsOrder(long uritId)
        {
            lock (_lock)
            {
                return _orders.ContainsKey(uritId);
            }
        }
    }

    /// <summary>
    /// Queue entry that pairs an order with its current status; both timestamps use local time.
    /// </summary>
    internal class OrderItem
    {
        public RequestPost Order { get; set; }
        public string Status { get; set; }
        public DateTime AddedAt { get; set; }
        /// <summary>
        /// Stays at its default value until the first status update.
        /// </summary>
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>Статистика очереди заданий.</summary>
    public class OrderQueueStatistics
    {
        public int Total { get; set; }
        public int New { get; set; }
        public int Sent { get; set; }
        public int Acked { get; set; }
        public int Error { get; set; }
    }
}
