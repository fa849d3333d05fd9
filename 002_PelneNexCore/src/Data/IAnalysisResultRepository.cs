using System.Collections.Generic;
using System.Threading.Tasks;
using PelneNex.Core.Models;

namespace PelneNex.Core.Data
{
    /// <summary>
    /// Интерфейс репозитория для работы с результатами анализа в локальной БД (для отображения в UI)
    /// </summary>
    public interface IAnalysisResultRepository
    {
        /// <summary>
        /// Сохраняет результат анализа в БД
        /// </summary>
        /// <param name="result">Результат анализа</param>
        /// <param name="sendResult">Результат отправки в Adapter</param>
        /// <param name="equipmentId">ID анализатора</param>
        /// <param name="rawData">Исходные данные от анализатора</param>
        /// <param name="hl7Message">HL7 сообщение отправленное в Adapter</param>
        /// <param name="ackResponse">ACK ответ от Adapter</param>
        /// <returns>ID созданной записи</returns>
        Task<int> SaveAnalysisResultAsync(
            AnalysisResult result,
            SendResult sendResult,
            string equipmentId,
            string rawData = null,
            string hl7Message = null,
            string ackResponse = null);

        /// <summary>
        /// Получает результаты анализов с пагинацией
        /// </summary>
        /// <param name="page">Номер страницы (начиная с 1)</param>
        /// <param name="pageSize">Размер страницы</param>
        /// <returns>Список результатов анализов</returns>
        Task<List<AnalysisResultDto>> GetAnalysisResultsAsync(int page, int pageSize);

        /// <summary>
        /// Получает результат анализа по ID
        /// </summary>
        /// <param name="id">ID результата</param>
        /// <returns>Результат анализа или null</returns>
        Task<AnalysisResultDto> GetAnalysisResultByIdAsync(int id);

        /// <summary>
        /// Получает детальные результаты для конкретного анализа
        /// </summary>
        /// <param name="analysisResultId">ID анализа</param>
        /// <returns>Список детальных результатов</returns>
        Task<List<AnalysisResultItemDto>> GetAnalysisResultItemsAsync(int analysisResultId);

        /// <summary>
        /// Получает общее количество записей
        /// </summary>
        /// <returns>Общее количество</returns>
        Task<int> GetTotalCountAsync();
    }
}
