/*
 * Settings for notification polling: an on/off switch and the polling interval in seconds.
 */
namespace PelneNex.ClientNotifications.Configuration
{
    /// <summary>
    /// Настройки опроса уведомлений.
    /// </summary>
    public interface IClientNotificationAppConfiguration
    {
        bool NotificationsEnabled { get; }
        int NotificationsPollingIntervalSeconds { get; }
    }
}
