using System.Collections.Generic;
using System.Threading.Tasks;
using PelneNex.PointcareV3.Services;

namespace PelneNex.PointcareV3.Core.Data
{
    /// <summary>
    /// Интерфейс для работы с репозиторием результатов анализа
    /// </summary>
    public interface IAnalysisResultRepository
    {
        /// <summary>
        /// Сохраняет результат анализа в базу данных
        /// </summary>
        /// <param name="result">Результат анализа</param>
        /// <param name="sendResult">Результат отправки на сервер</param>
        /// <param name="equipmentId">ID анализатора</param>
        /// <param name="rawData">Сырые данные, полученные с анализатора</param>
        /// <param name="hl7Message">HL7 сообщение, отправленное на сервер</param>
        /// <param name="ackResponse">ACK ответ от сервера</param>
        /// <returns>Идентификатор сохраненной записи</returns>
        Task<int> SaveAnalysisResultAsync(Models.AnalysisResult result, Models.SendResult sendResult, string equipmentId, string rawData = null, string hl7Message = null, string ackResponse = null);
        
        /// <summary>
        /// Получает список результатов анализа с пагинацией
        /// </summary>
        /// <param name="page">Номер страницы</param>
        /// <param name="pageSize">Размер страницы</param>
        /// <returns>Список результатов анализа</returns>
        Task<List<AnalysisResultDto>> GetAnalysisResultsAsync(int page, int pageSize);
        
        /// <summary>
        /// Получает результат анализа по идентификатору
        /// </summary>
        /// <param name="id">Идентификатор результата анализа</param>
        /// <returns>Результат анализа</returns>
        Task<AnalysisResultDto> GetAnalysisResultByIdAsync(int id);
        
        /// <summary>
        /// Получает элементы результата анализа
        /// </summary>
        /// <param name="analysisResultId">Идентификатор результата анализа</param>
        /// <returns>Список элементов результата анализа</returns>
        Task<List<AnalysisResultItemDto>> GetAnalysisResultItemsAsync(int analysisResultId);
        
        /// <summary>
        /// Получает общее количество записей результатов анализа
        /// </summary>
        /// <returns>Количество записей</returns>
        Task<int> GetTotalCountAsync();
    }
} 
