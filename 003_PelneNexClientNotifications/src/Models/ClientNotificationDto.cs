namespace PelneNex.ClientNotifications.Models
{
    /// <summary>
    /// Уведомление сервера, как его отдаёт список ожидающих.
    /// </summary>
    public sealed class ClientNotificationDto
    {
        /// <summary>
        /// Server id: a notice is stored once per id.
        /// </summary>
        public long Id { get; set; }

        public long BatchId { get; set; }

        public string Title { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// "error"/"critical" and "warning" pick the balloon icon; anything else is information.
        /// </summary>
        public string Severity { get; set; }

        public string State { get; set; }

        public string StateDate { get; set; }

        /// <summary>
        /// How long the balloon stays, in seconds; 0 (absent) means the default.
        /// </summary>
        public int DisplayDurationSeconds { get; set; }
    }
}
