namespace PelneNex.Core.Models
{
    /// <summary>
    /// Результат отправки результата анализа и разбора ACK ответа.
    /// </summary>
    public class SendResult
    {
        /// <summary>
        /// Результат принят (AA/CA)
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Статус ACK
        /// </summary>
        public AckStatus Status { get; set; }

        /// <summary>
        /// Описание результата отправки
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// ACK ответ как он пришёл
        /// </summary>
        public string RawAck { get; set; }

        /// <summary>
        /// MSA-2 из ACK ответа
        /// </summary>
        public string AckControlId { get; set; }
    }
}
