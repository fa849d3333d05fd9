using System.Collections.Generic;
using System.Threading.Tasks;
using PelneNex.MindrayBS240.Data;
using PelneNex.MindrayBS240.Models;

namespace PelneNex.PointcareV3.Data
{
    /// <summary>
    /// Интерфейс для работы с заказами (ордерами) в базе данных
    /// </summary>
    public interface IOrderRepository
    {
        /// <summary>
        /// Сохраняет новый ордер в базу данных
        /// </summary>
        /// <param name="order">Ордер для сохранения</param>
        Task SaveOrderAsync(RequestPost order);

        /// <summary>
        /// Получает ордер по uritID
        /// </summary>
        /// <param name="uritId">ID записи</param>
        /// <returns>Ордер или null, если не найден</returns>
        Task<RequestPost> GetOrderByUritIdAsync(long uritId);

        /// <summary>
        /// Получает ордер по UUID
        /// </summary>
        /// <param name="uuid">UUID ордера</param>
        /// <returns>Ордер или null, если не найден</returns>
        Task<RequestPost> GetOrderByUuidAsync(string uuid);

        /// <summary>
        /// Получает ордера со статусом new (ожидающие анализа)
        /// </summary>
        /// <returns>Список новых ордеров</returns>
        Task<List<RequestPost>> GetNewOrdersAsync();

        /// <summary>
        /// Получает активные ордера в очереди
        /// </summary>
        /// <returns>Список активных ордеров</returns>
        Task<List<RequestPost>> GetActiveQueueOrdersAsync();

        /// <summary>
        /// Получает все ордера с поддержкой пагинации
        /// </summary>
        /// <param name="page">Номер страницы</param>
        /// <param name="pageSize">Размер страницы</param>
        /// <returns>Список ордеров</returns>
        Task<List<RequestPost>> GetAllOrdersAsync(int page, int pageSize);

        /// <summary>
        /// Получает общее количество записей в таблице ордеров
        /// </summary>
        /// <returns>Количество записей</returns>
        Task<int> GetTotalOrdersCountAsync();

        /// <summary>
        /// Обновляет статус ордера
        /// </summary>
        /// <param name="uritId">ID записи</param>
        /// <param name="status">Новый статус</param>
        /// <param name="errorMessage">Сообщение об ошибке (опционально)</param>
        Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null);

        /// <summary>
        /// Удаляет ордер
        /// </summary>
        /// <param name="uritId">ID записи</param>
        Task DeleteOrderAsync(long uritId);

        /// <summary>
        /// Получает статистику по ордерам
        /// </summary>
        /// <returns>Статистика ордеров</returns>
        Task<OrderStatistics> GetStatisticsAsync();
    }
}
