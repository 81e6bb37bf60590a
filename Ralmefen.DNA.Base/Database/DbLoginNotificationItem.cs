using Ralmefen.DNA.Base.Models;
using Newtonsoft.Json;
using SQLite;

namespace Ralmefen.DNA.Base.Database
{
    /// <summary>
    /// Received login request, stored as raw JSON so the notification shape can change without a
    /// schema change.
    /// </summary>
    public class DbLoginNotificationItem 
    {
        /// <summary>
        /// AutoIncrement assigns Id on insert, so new rows should leave it at zero.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }

        /// <summary>
        /// Key value received as response to login push.
        /// </summary>
        public string KeyValue { get; set; }
        /// <summary>
        /// Name of the application
        /// </summary>
        public string AppName { get; set; }
        /// <summary>
        /// Login Notification as Json object.
        /// </summary>
        public string NotificationData { get; set; }
        /// <summary>
        /// Time in UTC when the login notification created by Policy Server.
        /// </summary>
        public long CreatedTimeUTC { get; set; }

        /// <summary>
        /// Soft-delete marker; the row is kept, so readers must filter on it.
        /// </summary>
        public bool IsDeleted { get; set; }
    }
}
