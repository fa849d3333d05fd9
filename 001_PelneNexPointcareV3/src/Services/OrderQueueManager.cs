/*
 * Keeps an in-memory queue of analyzer orders, keyed by UritId, alongside an optional repository
 * that also keeps their status history. Each write method updates the repository first and then
 * the dictionary under _lock. Repository failures are logged and ignored, except in
 * ResetToNewAsync, which rethrows them. GetNewOrders and FindUritIdByUuid read only from memory.
 * The constructor starts a background load of active orders that skips ids already in memory. An
 * order stays in memory through its status changes and is dropped when RemoveOrderAsync records it
 * as sent to server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PelneNex.MindrayBS240.Models;
using PelneNex.PointcareV3.Data;
using PelneNex.Core.Logging;

namespace PelneNex.PointcareV3.Services
{
    /// <summary>
    /// Менеджер для управления очередью заданий анализатора
    /// </summary>
    public class OrderQueueManager
    {
        /// <summary>
        /// Optional. When it is null, every method works from the dictionary alone, and the
        /// statistics are counted from memory.
        /// </summary>
        private readonly IOrderRepository _orderRepository;
        private readonly ErrorLogger _errorLogger;

        /// <summary>
        /// Memory and repository use the same status texts. GetNewOrders and the statistics match
        /// them by exact, case-sensitive string equality, so a status stored with any other text is
        /// counted in none of the groups.
        /// </summary>
        public static string STATUS_NEW => "new";
        public static string STATUS_SENT => "analyzing";
        public static string STATUS_RESULTS_RECEIVED => "results received";
        public static string STATUS_ACKED => "sent to server";
        public static string STATUS_ERROR => "error";

        /// <summary>
        /// Holds one entry per UritId. Every access is under _lock, because the constructor's
        /// background load fills it from a pool thread while callers may be using it.
        /// </summary>
        private readonly Dictionary<long, OrderItem> _orders = new Dictionary<long, OrderItem>();
        private readonly object _lock = new object();

        public OrderQueueManager(IOrderRepository orderRepository = null, ErrorLogger errorLogger = null)
        {
            _orderRepository = orderRepository;
            _errorLogger = errorLogger;
            
            // Загружаем задания из БД при запуске
            if (_orderRepository != null)
            {
                // The task is discarded, so the constructor returns before loading finishes. Load
                // errors are only logged inside the method.
                _ = Task.Run(() => LoadOrdersFromDatabaseAsync());
            }
        }

        private async Task LoadOrdersFromDatabaseAsync()
        {
            try
            {
                var orders = await _orderRepository.GetActiveQueueOrdersAsync();
                
                lock (_lock)
                {
                    foreach (var order in orders)
                    {
                        // An entry that is already present wins, so an order added by
                        // AddOrderAsync before the load finished keeps its current status. A null
                        // repository status becomes "new".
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
                _errorLogger?.LogError($"Ошибка загрузки заданий из БД: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Добавить задание в очередь
        /// </summary>
        public async Task AddOrderAsync(RequestPost order)
        {
            if (order == null)
                throw new ArgumentNullException(nameof(order));

            // Сохраняем в БД
            if (_orderRepository != null)
            {
                try
                {
                    // A failed save is only logged, and the order is still queued in memory.
                    await _orderRepository.SaveOrderAsync(order);
                }
                catch (Exception ex)
                {
                    _errorLogger?.LogError($"Ошибка сохранения задания в БД: {ex.Message}", ex);
                }
            }

            // Добавляем в память
            lock (_lock)
            {
                // For a duplicate UritId the first entry and its status are kept, although the
                // repository save above has already run for the duplicate.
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

        /// <summary>
        /// Получить новые задания для отправки
        /// </summary>
        public List<RequestPost> GetNewOrders()
        {
            lock (_lock)
            {
                // The list is built inside the lock, so the caller gets a snapshot it can iterate
                // without holding _lock.
                return _orders.Values
                    .Where(o => o.Status == STATUS_NEW)
                    .Select(o => o.Order)
                    .ToList();
            }
        }

        /// <summary>
        /// Обновить статус задания
        /// </summary>
        public async Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null)
        {
            // Обновляем в БД
            if (_orderRepository != null)
            {
                try
                {
                    await _orderRepository.UpdateOrderStatusAsync(uritId, status, errorMessage);
                }
                catch (Exception ex)
                {
                    _errorLogger?.LogError($"Ошибка обновления статуса в БД: {ex.Message}", ex);
                }
            }

            // Обновляем в памяти
            lock (_lock)
            {
                // An id that is not in memory is updated only in the repository. No entry is
                // created for it here.
                if (_orders.ContainsKey(uritId))
                {
                    _orders[uritId].Status = status;
                    _orders[uritId].UpdatedAt = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Сбросить задание на статус new (после ошибки отправки)
        /// </summary>
        public async Task ResetToNewAsync(long uritId)
        {
            // Ids of zero or below are ignored. This matches the 0 that the uuid lookups return
            // for "not found".
            if (uritId <= 0)
                return;

            // Обновляем в БД
            if (_orderRepository != null)
            {
                try
                {
                    await _orderRepository.UpdateOrderStatusAsync(uritId, STATUS_NEW, null);
                }
                catch (Exception ex)
                {
                    _errorLogger?.LogError($"Ошибка сброса статуса в БД: {ex.Message}", ex);
                    // Rethrowing here leaves the in-memory entry unchanged when the repository
                    // update fails.
                    throw;
                }
            }

            // Обновляем в памяти
            lock (_lock)
            {
                if (_orders.ContainsKey(uritId))
                {
                    _orders[uritId].Status = STATUS_NEW;
                    _orders[uritId].UpdatedAt = DateTime.Now;
                    // The repository fetch below runs only for ids that are missing from memory.
                    return;
                }
            }

            // Если задания нет в памяти, загружаем из БД
            if (_orderRepository == null)
                return;

            // An order that has left memory, for example one removed after its ACK, is fetched and
            // queued again as "new", so the next GetNewOrders returns it.
            var order = await _orderRepository.GetOrderByUritIdAsync(uritId);
            if (order == null)
                return;

            order.Status = STATUS_NEW;
            lock (_lock)
            {
                _orders[uritId] = new OrderItem
                {
                    Order = order,
                    Status = STATUS_NEW,
                    AddedAt = DateTime.Now,
                    UpdatedAt = DateTime.Now
                };
            }
        }

        /// <summary>
        /// Найти задание по uuid (синхронный поиск в памяти, для быстрого сопоставления при получении уведомлений).
        /// </summary>
        public long FindUritIdByUuid(string uuid)
        {
            if (string.IsNullOrWhiteSpace(uuid))
                return 0;
            // The match is trimmed and case-insensitive: " AB12 " finds a stored "ab12". The first
            // matching entry is returned, and 0 means no match.
            var key = uuid.Trim();
            lock (_lock)
            {
                foreach (var item in _orders.Values)
                {
                    if (item?.Order != null && !string.IsNullOrEmpty(item.Order.Uuid) &&
                        string.Equals(item.Order.Uuid.Trim(), key, StringComparison.OrdinalIgnoreCase))
                    {
                        return item.Order.UritId;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Найти задание по uuid в очереди или загрузить из БД. Для сопоставления полученного результата с заданием анализатора.
        /// </summary>
        public async Task<long> ResolveUritIdByUuidAsync(string uuid)
        {
            // Memory is checked first. Any repository error is logged and gives 0, the same result
            // as "not found".
            var fromMemory = FindUritIdByUuid(uuid);
            if (fromMemory > 0)
                return fromMemory;
            if (_orderRepository == null || string.IsNullOrWhiteSpace(uuid))
                return 0;
            try
            {
                var order = await _orderRepository.GetOrderByUuidAsync(uuid.Trim());
                return order?.UritId ?? 0;
            }
            catch (Exception ex)
            {
                _errorLogger?.LogError($"Ошибка поиска задания по uuid: {ex.Message}", ex);
                return 0;
            }
        }

        /// <summary>
        /// Удалить задание из очереди (после успешного ACK)
        /// </summary>
        public async Task RemoveOrderAsync(long uritId)
        {
            if (uritId <= 0)
                return;

            // Обновляем статус в БД (не удаляем, храним историю)
            if (_orderRepository != null)
            {
                try
                {
                    // The repository keeps the order with status "sent to server". Memory drops
                    // it, so ContainsOrder returns false and the statistics fallback no longer
                    // counts it.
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

        /// <summary>
        /// Получить статистику очереди
        /// </summary>
        public async Task<OrderQueueStatistics> GetStatisticsAsync()
        {
            // Если есть БД, получаем актуальную статистику из неё (включая историю)
            if (_orderRepository != null)
            {
                try
                {
                    // The repository figures include past orders. If this call fails, the method
                    // falls through to counting memory.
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
                }
            }

            // Если БД недоступна, считаем из памяти
            lock (_lock)
            {
                // Sent counts both "analyzing" and "results received".
                return new OrderQueueStatistics
                {
                    Total = _orders.Count,
                    New = _orders.Values.Count(o => o.Status == STATUS_NEW),
                    Sent = _orders.Values.Count(o => o.Status == STATUS_SENT || o.Status == STATUS_RESULTS_RECEIVED),
                    Acked = _orders.Values.Count(o => o.Status == STATUS_ACKED),
                    Error = _orders.Values.Count(o => o.Status == STATUS_ERROR)
                };
            }
        }

        /// <summary>
        /// Проверить, есть ли задание в очереди
        /// </summary>
        public bool ContainsOrder(long uritId)
        {
            lock (_lock)
            {
                return _orders.ContainsKey(uritId);
            }
        }
    }

    /// <summary>
    /// Элемент очереди заданий
    /// </summary>
    internal class OrderItem
    {
        public RequestPost Order { get; set; }
        /// <summary>
        /// The live status of the queued order. UpdateOrderStatusAsync does not change
        /// Order.Status; ResetToNewAsync sets it only on an order it fetches back from the
        /// repository.
        /// </summary>
        public string Status { get; set; }
        public DateTime AddedAt { get; set; }
        /// <summary>
        /// Stays at its default until the first status change or reset.
        /// </summary>
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// Статистика очереди заданий
    /// </summary>
    public class OrderQueueStatistics
    {
        public int Total { get; set; }
        public int New { get; set; }
        public int Sent { get; set; }
        public int Acked { get; set; }
        public int Error { get; set; }
    }
}
