/*
 * Contract for fetching pending notifications and reporting that one was opened. Success, status
 * and message are carried in result objects.
 */
using System.Threading.Tasks;

namespace PelneNex.ClientNotifications.Api
{
    /// <summary>
    /// Транспорт API уведомлений.
    /// </summary>
    public interface IClientNotificationTransport
    {
        Task<NotificationTransportListResult> GetPendingNotificationsAsync();
        Task<NotificationTransportAckResult> PostNotificationOpenedAsync(long notificationId, string clientVersion);
    }
}
