namespace PelneNex.PointcareV3.Core.Models
{
    /// <summary>
    /// Статус обработки HL7 сообщения
    /// </summary>
    public enum AckStatus
    {
        /// <summary>
        /// Неизвестный статус
        /// </summary>
        Unknown,
        
        /// <summary>
        /// Сообщение принято
        /// </summary>
        Accept,
        
        /// <summary>
        /// Ошибка в сообщении
        /// </summary>
        Error,
        
        /// <summary>
        /// Сообщение отклонено
        /// </summary>
        Reject
    }
} 
