using PelneNex.MindrayBC60R.Constants;
using PelneNex.MindrayBS240.Data;
using PelneNex.MindrayBS240.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PelneNex.MindrayBC60R.Data
{
    /// <summary>
    /// Интерфейс репозитория для работы с заказами
    /// </summary>
    public interface IOrderRepository
    {
        /// <summary>
        /// Сохраняет заказ в БД
        /// </summary>
        Task SaveOrderAsync(RequestPost order);

        /// <summary>
        /// Получает заказ по your_analyzer_mindrayBC60r_id
        /// </summary>
        Task<RequestPost> GetOrderByUritIdAsync(long uritId);

        /// <summary>
        /// Получает заказ по uuid
        /// </summary>
        Task<RequestPost> GetOrderByUuidAsync(string uuid);

        /// <summary>
        /// Получает все заказы со статусом 'new'
        /// </summary>
        Task<List<RequestPost>> GetNewOrdersAsync();

        /// <summary>
        /// Получает все заказы с пагинацией
        /// </summary>
        Task<List<RequestPost>> GetAllOrdersAsync(int page, int pageSize);

        /// <summary>
        /// Получает общее количество заказов
        /// </summary>
        Task<int> GetTotalOrdersCountAsync();

        /// <summary>
        /// Обновляет статус заказа
        /// </summary>
        Task UpdateOrderStatusAsync(long uritId, string status, string errorMessage = null);

        /// <summary>
        /// Удаляет заказ (для API)
        /// </summary>
        Task DeleteOrderAsync(long uritId);

        /// <summary>
        /// Получает статистику по заказам
        /// </summary>
        Task<OrderStatistics> GetStatisticsAsync();
    }
}
