using System;

namespace PelneNex.ClientNotifications.Logging
{
    /// <summary>Минимальный контракт логирования для подсистемы уведомлений.</summary>
    public interface IClientNotificationLog
    {
        void LogWarning(string message);
        /// <summary>
        /// code is a short identifier that goes along with the error message.
        /// </summary>
        void LogError(string message, Exception ex, string code);
    }
}
