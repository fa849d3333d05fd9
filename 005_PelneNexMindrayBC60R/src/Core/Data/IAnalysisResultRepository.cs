using System.Collections.Generic;
using System.Threading.Tasks;
using PelneNex.MindrayBC60R.Constants;
using PelneNex.MindrayBC60R.Core.Models;

namespace PelneNex.MindrayBC60R.Core.Data
{
    /// <summary>
    /// Интерфейс репозитория для работы с результатами анализов
    /// </summary>
    public interface IAnalysisResultRepository
    {
        /// <summary>
        /// Сохраняет результат анализа в БД
        /// </summary>
        /// <param name="result">Результат анализа</param>
        /// <param name="sendResult">Результат отправки</param>
        /// <param name="equipmentId">ID анализатора</param>
        /// <returns>ID сохраненного результата</returns>
        Task<int> SaveAnalysisResultAsync(AnalysisResult result, SendResult sendResult, string equipmentId, string rawData = null, string hl7Message = null, string ackResponse = null);

        /// <summary>
        /// Получает список результатов анализов
        /// </summary>
        /// <param name="page">Номер страницы</param>
        /// <param name="pageSize">Размер страницы</param>
        /// <returns>Список результатов</returns>
        Task<List<AnalysisResultDto>> GetAnalysisResultsAsync(int page, int pageSize);

        /// <summary>
        /// Получает результат анализа по ID
        /// </summary>
        /// <param name="id">ID результата</param>
        /// <returns>Результат анализа</returns>
        Task<AnalysisResultDto> GetAnalysisResultByIdAsync(int id);

        /// <summary>
        /// Получает элементы результата анализа
        /// </summary>
        /// <param name="analysisResultId">ID результата анализа</param>
        /// <returns>Список элементов</returns>
        Task<List<AnalysisResultItemDto>> GetAnalysisResultItemsAsync(int analysisResultId);

        /// <summary>
        /// Получает общее количество записей
        /// </summary>
        Task<int> GetTotalCountAsync();
    }
}
