namespace PelneNex.ClientNotifications.Tray
{
    /// <summary>
    /// Состояние доступности сервера.
    /// </summary>
    public enum ClientNotificationTrayServerStatus
    {
        /// <summary>
        /// Unknown is the default value, before any server check has produced a result.
        /// </summary>
        Unknown = 0,
        Online = 1,
        Offline = 2
    }
}
