namespace PelneNex.MindrayBC60R.Core.Models
{
    /// <summary>
    /// Статусы ACK по ASTM E1381 протоколу
    /// </summary>
    public enum AckStatus
    {
        /// <summary>
        /// Неизвестный статус
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Подтверждение приема (ASTM: ACK)
        /// </summary>
        Accept = 1,

        /// <summary>
        /// Ошибка передачи (ASTM: E)
        /// </summary>
        Error = 2,

        /// <summary>
        /// Отклонение (ASTM: R)
        /// </summary>
        Reject = 3
    }
}
