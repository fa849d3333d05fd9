/*
 * Supplies the SQLite connection used by the notification subsystem.
 */
using System.Data.SQLite;

namespace PelneNex.ClientNotifications.Data
{
    public interface IClientNotificationsDatabase
    {
        SQLiteConnection GetConnection();
    }
}
