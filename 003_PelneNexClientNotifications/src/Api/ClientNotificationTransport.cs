/*
 * Implements IClientNotificationTransport by holding one HttpClient and a normalized base URL.
 * Each call is delegated to ClientNotificationHttp.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace PelneNex.ClientNotifications.Api
{
    /// <inheritdoc/>
    public sealed class ClientNotificationTransport : IClientNotificationTransport
    {
        private readonly HttpClient _httpClient;
        private readonly string _baseUrl;

        public ClientNotificationTransport(HttpClient httpClient, string baseUrl)
        {
            // The client is supplied by the caller, and this class never disposes it.
            _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
            // All trailing slashes are trimmed because the appended paths begin with '/'. A null
            // URL becomes empty, leaving bare paths.
            _baseUrl = (baseUrl ?? "").TrimEnd('/');
        }

        public Task<NotificationTransportListResult> GetPendingNotificationsAsync()
        {
            return ClientNotificationHttp.GetPendingAsync(_httpClient, _baseUrl);
        }

        public Task<NotificationTransportAckResult> PostNotificationOpenedAsync(long notificationId, string clientVersion)
        {
            return ClientNotificationHttp.PostOpenedAsync(_httpClient, _baseUrl, notificationId, clientVersion);
        }
    }
}
