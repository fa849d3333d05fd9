/*
 * Result shapes returned by the notification transport. StatusCode is 0 when an exception
 * occurred, and Message comes from the server's "message" field or the reason phrase.
 */
using System.Collections.Generic;
using PelneNex.ClientNotifications.Models;

namespace PelneNex.ClientNotifications.Api
{
    public sealed class NotificationTransportListResult
    {
        /// <summary>
        /// Filled by GetPendingAsync with an empty, never null, list on failure.
        /// </summary>
        public List<ClientNotificationDto> Data { get; set; }

        public bool IsSuccess { get; set; }

        public int StatusCode { get; set; }

        public string Message { get; set; }
    }

    public sealed class NotificationTransportAckResult
    {
        public bool IsSuccess { get; set; }

        public int StatusCode { get; set; }

        public string Message { get; set; }
    }
}
