using Warehouse.Data;

namespace Warehouse.Business.Entities
{
    /// <summary>A named blob of settings: by category, profile, key and sub key, for everyone (user -1) or one user.</summary>
    public class CustomConfig
    {
        [DbColumn("ID")] public long Id { get; set; }
        [DbColumn("Category")] public string Category { get; set; } = string.Empty;
        [DbColumn("Profile")] public string Profile { get; set; } = string.Empty;
        [DbColumn("Key")] public string Key { get; set; } = string.Empty;
        [DbColumn("SubKey")] public string SubKey { get; set; } = string.Empty;
        [DbColumn("Format")] public string Format { get; set; } = string.Empty;
        [DbColumn("UserID")] public long UserId { get; set; } = -1;
        [DbColumn("Data")] public byte[] Data { get; set; }

        public void CommitChanges() => BusinessDomain.DataAccessProvider.SaveEntity("customconfig", this);

        public void Delete() => BusinessDomain.DataAccessProvider.DeleteById("customconfig", Id);

        public static IEnumerable<CustomConfig> Get(string category, string profile, string key) => Get(category, profile, key, null);

        /// <summary>
        /// The entries of the category and profile, of that key and sub key when they are given (null
        /// leaves them out), of that user when one is given, newest first. With <paramref name="includeGlobal"/>,
        /// the entries for everyone (user -1) come too.
        /// </summary>
        public static IEnumerable<CustomConfig> Get(string category, string profile, string key, string subKey, long? userId = null, bool includeGlobal = true)
        {
            var sql = "SELECT * FROM customconfig WHERE Category = @category AND Profile = @profile";
            var parameters = new List<DbParam> { new DbParam("category", category ?? string.Empty), new DbParam("profile", profile ?? string.Empty) };
            if (key != null)
            {
                sql += " AND `Key` = @key";
                parameters.Add(new DbParam("key", key));
            }
            if (subKey != null)
            {
                sql += " AND SubKey = @subKey";
                parameters.Add(new DbParam("subKey", subKey));
            }
            if (userId.HasValue)
            {
                sql += includeGlobal ? " AND (UserID = @userId OR UserID = -1)" : " AND UserID = @userId";
                parameters.Add(new DbParam("userId", userId.Value));
            }
            return BusinessDomain.DataAccessProvider.ExecuteList<CustomConfig>(sql + " ORDER BY ID DESC", parameters.ToArray());
        }
    }
}
