/*
 * Passes notification-log warnings and errors unchanged to the two delegates given at
 * construction, calling them synchronously. Both delegates must be set before use, because neither
 * call checks for null.
 */
using System;

namespace PelneNex.ClientNotifications.Logging
{
    /// <summary>
    /// Журнал уведомлений, который передаёт записи делегатам программы.
    /// </summary>
    public sealed class DelegateClientNotificationLog : IClientNotificationLog
    {
        private readonly Action<string> _warning;
        private readonly Action<string, Exception, string> _error;

        public DelegateClientNotificationLog(Action<string> warning, Action<string, Exception, string> error)
        {
            _warning = warning;
            _error = error;
        }

        public void LogWarning(string message)
        {
            _warning(message);
        }

        public void LogError(string message, Exception ex, string code)
        {
            // The message, exception and code reach the delegate in the same order.
            _error(message, ex, code);
        }
    }
}
