namespace PelneNex.Core.Models
{
    /// <summary>
    /// Статус ACK ответа от Adapter согласно документации.
    /// </summary>
    public enum AckStatus
    {
        /// <summary>
        /// Default value; every transport failure, timeout and unparseable reply maps here with
        /// Success false.
        /// </summary>
        Unknown = 0,
        Accept = 1,  // AA - результат принят
        Error = 2,   // AE - ошибка Adapter
        Reject = 3   // AR - результат отклонён
    }
}
