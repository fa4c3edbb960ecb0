using Warehouse.Data;

namespace Warehouse.Business.Entities
{
    /// <summary>A line of the internal log, read by outside programs (a print server takes its jobs from it).</summary>
    public class InternalLogEntry
    {
        [DbColumn("ID")] long Id { get; set; }
        [DbColumn("Message")] string Message { get; set; } = string.Empty;
        [DbColumn("UserRealTime")] DateTime TimeStamp { get; set; }

        /// <summary>Writes the text with the time now. Nothing is written without a database.</summary>
        public static void AddNew(string message) =>
            BusinessDomain.DataAccessProvider?.SaveEntity("internallog", new InternalLogEntry { Message = message ?? string.Empty, TimeStamp = BusinessDomain.Now });
    }
}
