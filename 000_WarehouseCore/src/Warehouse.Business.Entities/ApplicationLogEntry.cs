using Warehouse.Data;

namespace Warehouse.Business.Entities
{
    /// <summary>A line of the application log: what was done, by whom, when, and where it came from.</summary>
    public class ApplicationLogEntry
    {
        [DbColumn("ID")] long Id { get; set; }
        [DbColumn("Message")] string Message { get; set; } = string.Empty;
        [DbColumn("UserID")] long UserId { get; set; }
        [DbColumn("UserRealTime")] DateTime TimeStamp { get; set; }
        [DbColumn("MessageSource")] string Source { get; set; } = string.Empty;

        /// <summary>Logs the message as done by the signed-in user.</summary>
        public static void AddNew(string message) => AddNew(message, BusinessDomain.LoggedUser?.Id ?? 0, string.Empty);

        /// <summary>Logs the message followed by the user's name, as done by the signed-in user.</summary>
        public static void AddNew(string message, string userName) => AddNew(message + userName, BusinessDomain.LoggedUser?.Id ?? 0, string.Empty);

        /// <summary>Logs the message as done by that user; the source tells what it is about. Nothing is logged without a database.</summary>
        public static void AddNew(string message, long userId, string source)
        {
            BusinessDomain.DataAccessProvider?.SaveEntity("applicationlog", new ApplicationLogEntry
            {
                Message = message ?? string.Empty,
                UserId = userId,
                TimeStamp = BusinessDomain.Now,
                Source = source ?? string.Empty
            });
        }

        /// <summary>Logs a message that gives the details of a change, under the source "detail".</summary>
        public static void AddNewDetailedMessage(string message) => AddNew(message, BusinessDomain.LoggedUser?.Id ?? 0, "detail");
    }
}
